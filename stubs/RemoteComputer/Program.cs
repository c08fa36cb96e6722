// Stand-in for a remote computer that offers RDP and VNC over TLS:
//   RemoteComputer.exe NAME RDP-PORT VNC-TLS-PORT PFX PFX-PASSWORD
// Each connection is greeted with one line naming the computer and the service ("NAME: rdp",
// "NAME: vnc.tls"), the vnc.tls one inside TLS with the PFX's certificate, and then held open
// until the far side closes it.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace RemoteComputer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string name = args[0];
            X509Certificate2 certificate = new X509Certificate2(args[3], args[4]);
            Listen(int.Parse(args[1]), stream => Greet(stream, name + ": rdp"));
            Listen(int.Parse(args[2]), stream =>
            {
                using (SslStream tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(certificate);
                    Greet(tls, name + ": vnc.tls");
                }
            });
            Thread.Sleep(Timeout.Infinite);
        }

        static void Listen(int port, Action<Stream> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try
                        {
                            using (client)
                            {
                                serve(client.GetStream());
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Greet(Stream stream, string line)
        {
            byte[] greeting = Encoding.ASCII.GetBytes(line + "\n");
            stream.Write(greeting, 0, greeting.Length);
            stream.Flush();
            while (stream.Read(new byte[256], 0, 256) > 0)
            {
            }
        }
    }
}
