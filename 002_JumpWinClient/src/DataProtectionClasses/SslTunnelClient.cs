using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using JumpWinClient.Utility;

namespace JumpWinClient.DataProtectionClasses
{
    /// <summary>
    /// This is the Ssl Tunnel Client that
    /// handles setting up the SSL tunnel between the 
    /// local application (example: VNC) and the 
    /// extension proxy.
    /// </summary>
    public class SslTunnelClient
    {
        /// <summary>
        /// Final TCP port used to forward traffic to the points of 
        /// service. This will be encrypted prior to being transmitted 
        /// over the network.
        /// </summary>
        private int m_forwardingPort;

        /// <summary>
        /// The effective TCP port number that the TcpListener is listening
        /// on.
        /// </summary>
        private int m_actualListeningPort;

        /// <summary>
        /// Server's certificate used for SSL connection.
        /// </summary>
        private string m_serverCertificate;

        /// <summary>
        /// Null until Start() runs; Stop() checks for this.
        /// </summary>
        TcpListener m_tcpListenser; // net socket object

        /// <summary>
        /// Constructor for SSL Tunnel Client.
        /// </summary>
        /// <param name="fPort">Port used to forward our command traffic to the points of servie.</param>
        /// <param name="serverCert">Server's certificate used to initiate SSL connection.</param>
        public SslTunnelClient(int fPort, string serverCert)
        {
            m_forwardingPort = fPort;
            m_serverCertificate = serverCert;
        }

        /// <summary>
        /// Certificate validation for SSL connection.  Should verify that the certificate sent between the extension
        /// and the local server match.  The sha1 string is found in the server list XMPP response.
        /// </summary>
        /// <param name="sender">Object making the call back.</param>
        /// <param name="certificate">Certificate used to connect.</param>
        /// <param name="chain">Certificate chain used to connect for verification.</param>
        /// <param name="sslPolicyErrors">Possible policies that are or are not verified.</param>
        /// <returns>True if certificate is validated, else false.</returns>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate,
                X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Acceptance rests only on this string match; the chain and sslPolicyErrors are not
            // consulted. GetCertHashString gives the SHA-1 as uppercase hex with no separators (20
            // bytes, 40 characters), and == is case-sensitive, so the expected fingerprint must be
            // in exactly that form.
            if (certificate.GetCertHashString() == m_serverCertificate)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Initiate the starting of encapsulation between the local process (VNC) and the 
        /// final TCP i.e. proxy port.  This should validate the server certificate
        /// and begin passing traffic between the local process and the proxy extension.
        /// </summary>
        /// <param name="client">Client that is initiating the SSL connection.</param>
        protected void HandleClient(TcpClient client)
        {
            bool close = true;

            Logging.Log("Tls: Starting new TLS instance", "HandleClient()");

            // tunnel client stream to final port
            try
            {
                TcpClient fwdClient = new TcpClient();
                // Throws SocketException if nothing listens on the loopback forwarding port; that
                // is caught below and the local client is dropped.
                fwdClient.Connect(new IPEndPoint(IPAddress.Loopback, m_forwardingPort));

                // With leaveInnerStreamOpen false, closing the SslStream also closes fwdClient's
                // network stream, so the tunnel can shut down both sockets by closing the streams.
                SslStream fwdStream = new SslStream(
                    fwdClient.GetStream(),
                    false,
                    new RemoteCertificateValidationCallback(ValidateServerCertificate),
                    null
                );

                // must complete auth before closing server socket
                fwdStream.AuthenticateAsClient(IPAddress.Loopback.ToString());
                    
                // start tunneling traffic between fwdStream and local client socket
                (new StreamTunnel(fwdStream, client.GetStream())).Start();

                // Disables Nagle batching on both sockets so small VNC messages are sent at once.
                client.NoDelay = true;
                fwdClient.NoDelay = true;

                // From here the StreamTunnel owns the client socket and closes it itself.
                close = false;
            }
            catch (AuthenticationException e)
            {
                Logging.Log("Ssl authentication failed: " + e.Message, "HandleClient()");
            }
            catch (SocketException e)
            {
                Logging.Log("Unable to connect to SSL server on port " + m_forwardingPort, "HandleClient()");
                Logging.Log("Socket Error: " + e.Message, "HandleClient()");
            }
            catch (IOException ioe)
            {
                Logging.Log("Could not read from SSL client socket: " + ioe.Message, "HandleClient()");
            }

            // Runs only when one of the caught exceptions left the tunnel unstarted, so the local
            // VNC side sees an immediate disconnect.
            if (close)
            {
                try
                {
                    client.Close();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Start the TCP server listening on a port other applications may connect to.
        /// </summary>
        protected void StartListener()
        {
            try 
            {
                while(true)
                {
                    // Blocks until a local connection arrives. Stop() makes this throw, which is
                    // the only way out of the loop.
                    TcpClient clientSocket = m_tcpListenser.AcceptTcpClient();

                    // clientSocket is declared inside the loop, so each lambda captures its own
                    // connection rather than the latest one.
                    System.Threading.Thread th = new System.Threading.Thread(()=>{HandleClient(clientSocket);});
                    th.Start();
                }
            }
            catch (System.InvalidOperationException e)
            {
                Logging.Log(e.Message, "StartListenser()");
            }
            catch (SocketException e)
            {
                Logging.Log(e.Message, "StartListenser()");
            }
        }

        /// <summary>
        /// Start listening on a port other local applications, such as VNC,
        /// to connect to.
        /// </summary>
        /// <returns>TCP port being used for listening on.</returns>
        public int Start()
        {
            // start listening for client on a random port, get port we're actually
            // listening on
            m_tcpListenser = new TcpListener(IPAddress.Loopback, 0);
            // Start must come before reading LocalEndPoint, because the socket is bound only now.
            // Port 0 lets the OS pick a free port, and loopback binding means only local processes
            // can connect.
            m_tcpListenser.Start();
            
            m_actualListeningPort = ((IPEndPoint) m_tcpListenser.Server.LocalEndPoint).Port;
            
            Logging.Log("Tls: Initialized", "Start()");

            // start server thread, accept client connections
            System.Threading.Thread th = new System.Threading.Thread(()=>{StartListener();});
            // A new Thread is foreground by default, so the process stays alive until Stop() ends
            // the accept loop.
            th.Start();

            // The caller points the VNC viewer at this port.
            return m_actualListeningPort;
        }

        /// <summary>
        /// Stops listening for connections.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (m_tcpListenser != null)
                {
                    // Only stops accepting; tunnels already running keep their own threads and
                    // streams.
                    m_tcpListenser.Stop();
                }
            }
            catch (SocketException) { }
        }
    }
}
