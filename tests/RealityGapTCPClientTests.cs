/*
 * Tests that act as the server for a RealityGapTCPClient over loopback TCP. Serve links a client
 * to a one-use listener and returns the server end. The tests write frames of an 8-byte big-endian
 * length plus ASCII text, and read back what the client sends.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RealityGapUnity3DTCPClient;
using Xunit;

namespace Tests
{
    public class RealityGapTCPClientTests
    {
        // the test plays the server: listen on a free port, connect the client and accept it
        private static NetworkStream Serve(RealityGapTCPClient client)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Assert.Equal("Connection success", client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            NetworkStream server = listener.AcceptTcpClient().GetStream();
            // Stopping after one accept leaves nothing listening on the port, which
            // ConnectReportsSuccessThenInactiveServer relies on.
            listener.Stop();
            // A read that gets no data throws after 5000 ms instead of blocking the test run.
            server.ReadTimeout = 5000;
            return server;
        }

        private static byte[] Header(long length)
        {
            byte[] header = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(header, length);
            return header;
        }

        private static string Poll(RealityGapTCPClient client)
        {
            string message = string.Empty;
            // Up to 100 tries of 50 ms each is about 5 s in all, and the result is empty if
            // nothing arrived.
            for (int i = 0; i < 100 && message == string.Empty; i++)
            {
                Thread.Sleep(50);
                message = client.GetLatestMessage();
            }
            return message;
        }

        [Fact]
        public void ConnectReportsSuccessThenInactiveServer()
        {
            NetworkStream server = Serve(new RealityGapTCPClient());
            int port = ((IPEndPoint)server.Socket.LocalEndPoint).Port; // nothing listens there any more
            Assert.StartsWith("Server is not active.", new RealityGapTCPClient().Connect("127.0.0.1", port));
        }

        [Fact]
        public void ReceivesFramedMessagesAlsoInPieces()
        {
            var client = new RealityGapTCPClient();
            NetworkStream server = Serve(client);
            // Turning off Nagle sends each small write at once, so the split header arrives in
            // pieces.
            server.Socket.NoDelay = true;
            byte[] header = Header(5);
            server.Write(header);
            server.Write(Encoding.ASCII.GetBytes("hello"));
            Assert.Equal("hello", Poll(client));
            // A second call returns empty, so each message is handed out once.
            Assert.Equal(string.Empty, client.GetLatestMessage());

            server.Write(header, 0, 3);
            Thread.Sleep(100); // let the first piece arrive alone
            server.Write(header, 3, 5);
            server.Write(Encoding.ASCII.GetBytes("world"));
            Assert.Equal("world", Poll(client));

            server.Socket.Close(0); // a reset must not crash the reading thread
            Thread.Sleep(200);
        }

        [Fact]
        public void OversizeHeaderClosesConnection()
        {
            NetworkStream server = Serve(new RealityGapTCPClient());
            server.Write(Header(1025));
            // A return of 0 means the client closed the link after being sent a length of 1025.
            Assert.Equal(0, server.Read(new byte[1], 0, 1));
        }

        [Fact]
        public void SendDataWritesLengthThenAscii()
        {
            var client = new RealityGapTCPClient();
            NetworkStream server = Serve(client);
            client.SendData("ping");
            byte[] received = new byte[8];
            server.ReadExactly(received);
            // The client writes a 4-byte length, not the 8 it reads, so 4 length bytes plus 4
            // ASCII bytes fill the buffer.
            Assert.Equal(new byte[] { 0, 0, 0, 4, (byte)'p', (byte)'i', (byte)'n', (byte)'g' }, received);
        }
    }
}
