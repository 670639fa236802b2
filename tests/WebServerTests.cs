/*
 * Checks WebServer's request reading and response writing over real loopback socket pairs. Connect
 * builds a connected pair, and Received closes the server side so the client can read all that was
 * sent.
 */
namespace WebServ.Tests {
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using Xunit;

    public class WebServerTests {
        private static Socket Connect(out Socket client) {
            // Port 0 lets the system pick a free port; stopping the listener afterwards leaves the
            // accepted connection open.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            client.Connect(listener.LocalEndpoint);
            Socket server = listener.AcceptSocket();
            listener.Stop();
            return server;
        }

        private static string Received(Socket server, Socket client) {
            server.Close();
            // Passing true makes the stream own the client socket; ReadToEnd returns once the
            // server's close ends the stream.
            return new StreamReader(new NetworkStream(client, true)).ReadToEnd();
        }

        [Fact]
        public void ReadHeaderDecodesPostRequest() {
            Socket server = Connect(out Socket client);
            // The body is 11 bytes, matching content-length; "+" in the query and "%20" in the
            // body both decode to a space.
            client.Send(Encoding.ASCII.GetBytes("POST /save?id=7&q=a+b HTTP/1.1\r\nHost: here\r\ncontent-length: 11\r\n\r\na=1&b=x%20y"));

            Assert.Equal(WebServer.ResultCode.Success, WebServer.readHeader(server, out HeaderDecode header));
            Assert.Equal(client.LocalEndPoint.ToString(), header.sRemoteEndPoint);
            Assert.Equal("/save", header.sURL);
            Assert.Equal("HTTP/1.1", header.sHttpVersion);
            Assert.Equal("a b", header.GetURLVar("q"));
            Assert.Equal("x y", header.GetPostVar("b"));
            // Header names ignore case, and a header never sent gives null.
            Assert.Equal("here", header.GetHeaderVar("HOST"));
            Assert.Null(header.GetHeaderVar("Cookie"));
        }

        [Fact]
        public void ReadHeaderReportsErrors() {
            Socket unconnected = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Assert.Equal(WebServer.ResultCode.NotConnected, WebServer.readHeader(unconnected, out HeaderDecode header));
            // On failure the out parameter is left null.
            Assert.Null(header);

            Socket server = Connect(out Socket client);
            client.Close();
            // A client that closes without sending anything must yield EmptyHeader.
            Assert.Equal(WebServer.ResultCode.EmptyHeader, WebServer.readHeader(server, out header));

            server = Connect(out client);
            // 100 KiB of zero bytes, not awaited, so readHeader runs while the data is still
            // arriving and must report HeaderError.
            client.SendAsync(new byte[1024 * 100]);
            Assert.Equal(WebServer.ResultCode.HeaderError, WebServer.readHeader(server, out header));
        }

        [Fact]
        public void SendHeaderWritesHeaderLines() {
            Socket server = Connect(out Socket client);
            WebServer.SendHeader("HTTP/1.1", "", 5, " 200 OK", null, ref server);
            WebServer.SendHeader("HTTP/1.0", "application/zip", 7, " 200 OK", "a.zip", ref server);

            // Both heads arrive back to back; the empty content type falls back to text/html, and
            // the file name adds a Content-Disposition line.
            Assert.Equal("HTTP/1.1 200 OK\r\nServer: FCServer\r\nContent-Type: text/html\r\nAccept-Ranges: none\r\nContent-Length: 5\r\n\r\n"
                + "HTTP/1.0 200 OK\r\nServer: FCServer\r\nContent-Type: application/zip\r\nContent-Disposition: filename=a.zip\r\n"
                + "Accept-Ranges: none\r\nContent-Length: 7\r\n\r\n", Received(server, client));
        }

        [Fact]
        public void SendHeaderWithDataAppendsMessage() {
            Socket server = Connect(out Socket client);
            WebServer.SendHeaderWithData("HTTP/1.1", "text/plain", " 404 Not Found", "Content-Length: 2\r\n\r\nno", ref server);

            // Unlike SendHeader, no Accept-Ranges or Content-Length line is written; the message
            // follows Content-Type as given.
            Assert.Equal("HTTP/1.1 404 Not Found\r\nServer: FCServer\r\nContent-Type: text/plain\r\nContent-Length: 2\r\n\r\nno", Received(server, client));
        }

        [Fact]
        public void SendToBrowserSendsAllOrBufferSendBytes() {
            Socket server = Connect(out Socket client);
            WebServer.SendToBrowser("abc", ref server);
            // Only the first 2 bytes of "defgh" are sent, so the client sees "abcde".
            WebServer.SendToBrowser(Encoding.ASCII.GetBytes("defgh"), ref server, 2);

            Assert.Equal("abcde", Received(server, client));
        }

        [Fact]
        public void GetMimeTypeMatchesExtension() {
            // Extensions match regardless of case, and a ".txt" name gives text/html.
            Assert.Equal("image/png", WebServer.GetMimeType("LOGO.PNG"));
            Assert.Equal("text/html", WebServer.GetMimeType("notes.txt"));
        }
    }
}
