/*
 * Reads an HTTP request from a connected socket and writes responses back to it. readHeader pulls
 * the request in until the blank line that ends the header. It hands that text to a HeaderDecode
 * for header and URL parsing, plus body parsing when Content-Length is positive, and reports the
 * outcome as a ResultCode. SendHeader and SendHeaderWithData build ASCII response headers and pass
 * them to SendToBrowser, which sends only while the socket reports connected. GetMimeType maps a
 * file extension to the Content-Type string those methods take.
 */
namespace WebServ {
    using System;
    using System.Net.Sockets;

    using System.IO;

    public class WebServer {
        /// <summary>
        /// Outcome of readHeader; NotConnected is the only case that leaves the out header null.
        /// </summary>
        public enum ResultCode{
            Success,
            NotConnected,
            EmptyHeader,
            HeaderError
        }

        /// <summary>
        /// The HeaderDecode is created before any read, so EmptyHeader and HeaderError still return
        /// one that carries only the remote endpoint.
        /// </summary>
        public static ResultCode readHeader(Socket mySocket, out HeaderDecode header) {
            int iRecv = 0;
            header = null;

            if (!mySocket.Connected) {
                return ResultCode.NotConnected;
            }

            header = new HeaderDecode();
            header.sRemoteEndPoint = mySocket.RemoteEndPoint.ToString();
            Console.WriteLine("CLient IP " + header.sRemoteEndPoint);


            // ReadHeader
            byte[] bReceiveData = new byte[1024 * 100];

            int iTotBytes = 0;

            // Receives one byte per call so nothing past the header terminator is consumed. The
            // loop stops when Receive returns 0 or the last four bytes are 13, 10, 13, 10 (CR LF
            // CR LF), and the iTotBytes <= 3 test keeps those indexes from going negative.
            do {
                // The buffer holds 102400 bytes; a header that fills it with no terminator returns
                // HeaderError before a read past the end is attempted.
                if (iTotBytes >= bReceiveData.Length) {
                    Console.WriteLine("Header too large..");
                    return ResultCode.HeaderError;
                }
                iRecv = mySocket.Receive(bReceiveData, iTotBytes, 1, SocketFlags.None);
                iTotBytes += iRecv;
            } while ((iRecv != 0) 
                && ((iTotBytes <= 3)|| (bReceiveData[iTotBytes - 4] != 13)
                || (bReceiveData[iTotBytes - 3] != 10)
                || (bReceiveData[iTotBytes - 2] != 13)
                || (bReceiveData[iTotBytes - 1] != 10)));

            // Reached only when the peer closed before sending a single byte.
            if (iTotBytes == 0) {
                Console.WriteLine("Got Empty header..");
                return ResultCode.EmptyHeader;
            }

            string sReceivedHeader = System.Text.Encoding.ASCII.GetString(bReceiveData, 0, iTotBytes);

            Console.WriteLine(sReceivedHeader);

            header.ProcessHeader(sReceivedHeader);

            header.ProcessURLVar();

            int iContentLen = 0;

            // A missing or non-numeric Content-Length leaves iContentLen at 0, so no body is read.
            int.TryParse(header.GetHeaderVar("Content-Length"),out iContentLen);

           if (iContentLen > 0) {
                using (MemoryStream postData = new MemoryStream()) {
                    int dataReadLen=0;
                    // Reuses the header buffer, reading at most 102400 bytes per call;
                    // Content-Length 150000 takes at least two reads, 102400 then 47600. A closed
                    // connection ends the loop early and the partial body is still parsed.
                    while (dataReadLen != iContentLen){
                        int readCount = mySocket.Receive(bReceiveData, 0, Math.Min(bReceiveData.Length, iContentLen - dataReadLen),SocketFlags.None);
                        if (readCount == 0) {
                            break;
                        }
                        postData.Write(bReceiveData, 0, readCount);
                        dataReadLen += readCount;
                    }
                    // GetBuffer can be longer than what was written, so only postData.Length bytes
                    // are decoded.
                    string body = System.Text.Encoding.ASCII.GetString(postData.GetBuffer(), 0, (int)postData.Length);
                    header.ProcessPostVar(body);
                }
            }

            return ResultCode.Success;
        }

        /// <summary>
        /// sHttpVersion and sStatusCode are joined directly, so the caller supplies the separating
        /// space. iTotBytes is only announced as Content-Length; the body is sent separately
        /// afterwards.
        /// </summary>
        public static void SendHeader(string sHttpVersion, string sMIMEHeader, ulong iTotBytes, string sStatusCode, string filename,
            ref Socket mySocket) {
            String sBuffer = "";

            // if Mime type is not provided set default to text/html
            if (String.IsNullOrWhiteSpace(sMIMEHeader)) {
                sMIMEHeader = "text/html";
            }

            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";
            sBuffer = sBuffer + "Server: FCServer\r\n";
            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";
            if (!string.IsNullOrWhiteSpace(filename)) {
                sBuffer = sBuffer + "Content-Disposition: " + "filename=" + filename + "\r\n";
            }
            sBuffer = sBuffer + "Accept-Ranges: none\r\n";
            sBuffer = sBuffer + "Content-Length: " + iTotBytes.ToString() + "\r\n\r\n";

            byte[] bSendData = System.Text.Encoding.ASCII.GetBytes(sBuffer);

            SendToBrowser(bSendData, ref mySocket, 0);
        }

        /// <summary>
        /// Unlike SendHeader, no Content-Length or terminating blank line is added; message must
        /// carry any further header lines, the blank line and the body.
        /// </summary>
        public static void SendHeaderWithData(string sHttpVersion, string sMIMEHeader, string sStatusCode, string message,
            ref Socket mySocket) {
            String sBuffer = "";

            // if Mime type is not provided set default to text/html
            if (String.IsNullOrWhiteSpace(sMIMEHeader)) {
                sMIMEHeader = "text/html";
            }

            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";
            sBuffer = sBuffer + "Server: FCServer\r\n";
            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";
            sBuffer = sBuffer + message;

            byte[] bSendData = System.Text.Encoding.ASCII.GetBytes(sBuffer);

            SendToBrowser(bSendData, ref mySocket, 0);
        }

        public static void SendToBrowser(String sData, ref Socket mySocket) {
            SendToBrowser(System.Text.Encoding.ASCII.GetBytes(sData), ref mySocket, 0);
        }

        /// <summary>
        /// A bufferSend of 0 sends the whole array, otherwise only its first bufferSend bytes.
        /// Exceptions from Send are discarded and nothing is sent when disconnected, so callers get
        /// no signal either way.
        /// </summary>
        public static void SendToBrowser(Byte[] bSendData, ref Socket mySocket, int bufferSend = 0) {
            try {
                if (mySocket.Connected) {
                    int iSendLen = bufferSend == 0 ? bSendData.Length : bufferSend;
                    mySocket.Send(bSendData, iSendLen, SocketFlags.None);

                }
            } catch (Exception) {
            }
        }
        /// <summary>
        /// Matching ignores case, so ".PNG" gives image/png; an unlisted or empty extension falls
        /// back to text/html.
        /// </summary>
        public static string GetMimeType(string filename) {

            string ext =Path.GetExtension(filename);
            switch (ext.ToLower()) {
                case ".html":
                    return ("text/html");
                                
                case ".htm":
                    return ("text/html");
                case ".css":
                    return ("text/css");
                case ".bmp":
                    return ("image/bmp");
                case ".png":
                    return ("image/png");
                case ".jpg":
                    return ("image/jpg");
                case ".zip":
                    return ("application/zip");
                case ".bin":
                    return ("application/octet-stream");
                case ".ico":
                    return ("image/x-icon");
                default:
                    return ("text/html");
            }

        }

    }
}
