/*
 * Serves files from the current directory on the loopback address, one request per connection,
 * answering with the file or a 404 and then closing the socket.
 */
#:project ../WebServ/WebServ.csproj
#:project ../DatAutoUpdate/DatAutoUpdate.csproj
using System.Net;
using System.Net.Sockets;
using WebServ;

DatAutoUpdate.ErrorCallback onError = sError => Console.Error.WriteLine(sError);
int iPort = args.Length > 0 ? int.Parse(args[0]) : 8080;
TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
listener.Start();
Console.WriteLine("Serving " + Directory.GetCurrentDirectory() + " on 127.0.0.1:" + iPort);

while (true) {
    Socket mySocket = listener.AcceptSocket();
    WebServer.ResultCode result = WebServer.readHeader(mySocket, out HeaderDecode header);
    if (result != WebServer.ResultCode.Success) {
        onError("Request not read: " + result);
    } else if (File.Exists("." + header.sURL)) {
        byte[] bFile = File.ReadAllBytes("." + header.sURL);
        WebServer.SendHeader(header.sHttpVersion, WebServer.GetMimeType(header.sURL), (ulong)bFile.Length, " 200 OK", null, ref mySocket);
        WebServer.SendToBrowser(bFile, ref mySocket);
    } else {
        // The message supplies the rest of the head and the body; its length 9 matches "Not
        // Found".
        WebServer.SendHeaderWithData(header.sHttpVersion, "", " 404 Not Found", "Content-Length: 9\r\n\r\nNot Found", ref mySocket);
    }
    mySocket.Close();
}
