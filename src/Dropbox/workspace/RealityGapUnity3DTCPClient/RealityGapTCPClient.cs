/*
 * Keeps a TCP connection that exchanges length-prefixed ASCII messages. Connect starts an
 * asynchronous read loop in which StartRead sets the byte count for the current phase,
 * BeginReading requests the missing bytes, and EndReading accumulates them, switching between an
 * 8-byte size header and the body. The newest complete message waits in a shared field until
 * GetLatestMessage takes it. SendData writes a 4-byte size header, then the text.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace RealityGapUnity3DTCPClient
{
    public class RealityGapTCPClient
    {
        #region Fields (11) 

        private const int SERVER_PORT = 4321;
        private const int MAX_MESSAGE_SIZE = 1024;
        /// <summary>
        /// Shared by header and body reads; the header is copied out before the body read
        /// overwrites it from offset 0.
        /// </summary>
        private byte[] mBufferMsg = new byte[MAX_MESSAGE_SIZE];
        private byte[] mBufferMsgSize = new byte[8];
        private string mReceivedMessage = String.Empty;
        private const string SERVER_IP = "203.0.113.10";

        /// <summary>
        /// True while the next expected bytes are the size header; EndReading flips it after each
        /// phase.
        /// </summary>
        private bool mReadSize = true;
        TcpClient mTcpClient;

        int mMessageReadlength, mBytesReadNeeded, mBytesRead;
        #endregion Fields 

        #region Constructors (1) 

        public RealityGapTCPClient() { }

        #endregion Constructors 

        #region Methods (6) 

        // Public Methods (6) 

        public string Connect(string serverIp, int port)
        {
            string return_message = null;
            try
            {
                // Any connection or read-start failure is caught below and returned as text, so
                // Connect does not throw.
                mTcpClient = new TcpClient(serverIp, port);
                StartRead();
                return_message = "Connection success";
            }
            catch (Exception e)
            {
                return_message = "Server is not active.  Please start server and try again.      " + e;
            }
          
            return return_message;
        }

        public void StartRead()
        {
            if (mReadSize)
                mBytesReadNeeded = 8; // first read message size
            else
                mBytesReadNeeded = mMessageReadlength; // read the whole message from server

            mBytesRead = 0;

            // keep reading until we have read entire message
            BeginReading(); 
        }

        public void BeginReading()
        {
            // Asks only for the bytes still missing, placed after those already received, because
            // one read may return fewer than requested.
            mTcpClient.GetStream().BeginRead(mBufferMsg, mBytesRead, mBytesReadNeeded - mBytesRead, EndReading, mTcpClient.GetStream());
        }

        public void EndReading(IAsyncResult ar)
        {
            // how many bytes did the server send?
            int bytesRead;
            // A failed or zero-byte read ends the loop: no further read is issued and nothing is
            // stored.
            try
            {
                bytesRead = mTcpClient.GetStream().EndRead(ar);
            }
            catch (Exception)
            {
                return; // connection lost
            }
            if (bytesRead == 0)
            {
                return; // connection lost
            }
		
            mBytesRead += bytesRead;

            if (mReadSize && mBytesRead == 8)
            {
                // the first 8 bytes are the message size sent by the server. Convert to an integer to see how long message is

                for (int i = 0; i < 8; ++i)
                {
                    mBufferMsgSize[i] = mBufferMsg[i];
                }

                // Example: header 00 00 00 00 00 00 00 05 reverses to 05 00 00 00 ..., and ToInt32
                // reads its first four bytes as 5, so the header's last four bytes give the
                // length, big-endian.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(mBufferMsgSize);
             
                mMessageReadlength = BitConverter.ToInt32(mBufferMsgSize, 0);

                // The body reuses the 1024-byte buffer, so a length outside that range closes the
                // connection.
                if (mMessageReadlength < 0 || mMessageReadlength > MAX_MESSAGE_SIZE)
                {
                    mTcpClient.Close();
                    return; // message size does not fit the receive buffer
                }
                

                mReadSize = false;
                StartRead(); // start the next read, which will read the actual message
            }
            else if (mBytesRead == mBytesReadNeeded)
            {
                // Replaces any message GetLatestMessage has not collected yet.
                mReceivedMessage = Encoding.ASCII.GetString(mBufferMsg, 0, mMessageReadlength);
               
                mReadSize = true;

                // start next read to get the "message size" header
                StartRead();
            }
            else
            {
                BeginReading(); // carry on reading
            }
        }

        public string GetLatestMessage()
        {
            string retStr = mReceivedMessage;
            // A second call before a new message arrives returns an empty string.
            mReceivedMessage = string.Empty;
            return retStr;
        }
   
        public void SendData(string message)
        {
            byte[] sendBufferMsg = Encoding.ASCII.GetBytes(message);
            byte[] sendBufferMsgSize = new byte[4];
            // Big-endian character count; ASCII gives one byte per character, so "hi" sends 00 00
            // 00 02.
            sendBufferMsgSize[0] = (byte)(message.Length >> 24);
            sendBufferMsgSize[1] = (byte)(message.Length >> 16);
            sendBufferMsgSize[2] = (byte)(message.Length >> 8);
            sendBufferMsgSize[3] = (byte)message.Length;
            mTcpClient.GetStream().Write(sendBufferMsgSize, 0, 4);
            mTcpClient.GetStream().Write(sendBufferMsg, 0, sendBufferMsg.Length);
        }
        #endregion Methods 
    }
}
