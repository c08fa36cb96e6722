using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace JumpCommon
{
    public static class VncTools
    {
        /// <summary>
        /// VNC's DES: each key byte is used with its bits reversed, and the data is encrypted
        /// block by block (ECB).
        /// </summary>
        public static byte[] VncDesCrypt(byte[] key, byte[] data)
        {
            byte[] vncKey = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                byte b = key[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    vncKey[i] |= (byte)(((b >> bit) & 1) << (7 - bit));
                }
            }

            // .NET refuses weak keys such as the all-zero one, so BouncyCastle does the DES.
            DesEngine des = new DesEngine();
            des.Init(true, new KeyParameter(vncKey));
            byte[] result = new byte[data.Length];
            for (int offset = 0; offset + 8 <= data.Length; offset += 8)
            {
                des.ProcessBlock(data, offset, result, offset);
            }
            return result;
        }

        /// <summary>
        /// Connects to the loopback port until a VNC server greets with "RFB ", for some seconds
        /// at most.
        /// </summary>
        public static bool BlockingIsVncServerListening(int port)
        {
            if (port < 1)
                return false;

            DateTime giveUp = DateTime.Now.AddSeconds(10);
            do
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        if (client.ConnectAsync("127.0.0.1", port).Wait(2000))
                        {
                            client.ReceiveTimeout = 2000;
                            byte[] greeting = new byte[4];
                            int read = 0;
                            int count;
                            while (read < 4 && (count = client.GetStream().Read(greeting, read, 4 - read)) > 0)
                            {
                                read += count;
                            }
                            if (Encoding.ASCII.GetString(greeting, 0, read) == "RFB ")
                                return true;
                        }
                    }
                }
                catch (Exception)
                {
                }
                Thread.Sleep(500);
            } while (DateTime.Now < giveUp);

            return false;
        }
    }
}
