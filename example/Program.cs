using System;
using System.Threading;
using RealityGapUnity3DTCPClient;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var client = new RealityGapTCPClient();
            string status = client.Connect("127.0.0.1", 4321);
            Console.WriteLine(status);
            // Only this exact status text means success; any other text ends the program with exit
            // code 1.
            if (status != "Connection success")
                return 1;

            foreach (string text in args)
            {
                client.SendData(text);

                // poll for the reply, as a Unity script would in Update()
                string reply;
                // GetLatestMessage gives an empty string until a reply arrives, so this waits
                // without limit if the server never answers.
                while ((reply = client.GetLatestMessage()) == string.Empty)
                    Thread.Sleep(10);
                Console.WriteLine(reply);
            }
            return 0;
        }
    }
}
