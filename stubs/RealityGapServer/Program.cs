// Stand-in for the RealityGap server, which this repository does not hold.
// It prints each message that a RealityGapTCPClient sends and sends the same text back.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace RealityGapServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4321; // SERVER_PORT of RealityGapTCPClient
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] size = new byte[4];
                try
                {
                    // read a 4-byte big-endian length, then the ASCII text
                    while (stream.ReadAtLeast(size, 4, false) == 4)
                    {
                        byte[] message = new byte[BinaryPrimitives.ReadInt32BigEndian(size)];
                        stream.ReadExactly(message);
                        Console.WriteLine(Encoding.ASCII.GetString(message));

                        // send it back after an 8-byte big-endian length
                        byte[] header = new byte[8];
                        BinaryPrimitives.WriteInt64BigEndian(header, message.Length);
                        stream.Write(header);
                        stream.Write(message);
                    }
                }
                catch (IOException)
                {
                    // the client left
                }
            }
        }
    }
}
