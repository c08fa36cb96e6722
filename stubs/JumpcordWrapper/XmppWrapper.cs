// Stand-in for the XMPP client library (JumpcordWrapper) and the XMPP server behind it. The
// server's accounts and computers come from the settings file that XMPP_STANDIN_SETTINGS names,
// one tab-separated line each:
//   account   USER  PASSWORD
//   computer  USER  JID  NAME  TUNNEL (rdp or vnc.tls)  HOST:PORT  [CERT-SHA1, uppercase hex]
// While signed in, each computer of the account is online while HOST:PORT accepts connections,
// checked every 3 seconds; presence is raised for the online ones at sign-in and on each change.
// A tunnel listens on the given address at a free port and pipes each connection both ways to
// the computer's HOST:PORT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace JumpcordWrapper
{
    public class XmppWrapper
    {
        public struct CreateTunnelInfo
        {
            public uint tunnelHandle;
            public uint port;
        }

        public delegate void PresenceChangedHandler(string jid, Dictionary<string, string> info, bool isOnline);

        /// <summary>
        /// Raised on a background thread.
        /// </summary>
        public event PresenceChangedHandler PresenceChanged;

        class Computer
        {
            public string[] Fields;
            public bool Online;
        }

        class Tunnel
        {
            public TcpListener Listener;
            public List<TcpClient> Connections = new List<TcpClient>();
        }

        List<Computer> m_computers = new List<Computer>();
        Dictionary<uint, Tunnel> m_tunnels = new Dictionary<uint, Tunnel>();
        uint m_lastHandle;
        Thread m_presence;
        volatile bool m_signedIn;

        static IEnumerable<string[]> Settings(string kind)
        {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("XMPP_STANDIN_SETTINGS"))
                .Select(line => line.Split('\t'))
                .Where(fields => fields[0] == kind);
        }

        /// <summary>
        /// False when the account or its password is unknown.
        /// </summary>
        public bool SignIn(string user, string password)
        {
            if (!Settings("account").Any(fields => fields[1] == user && fields[2] == password))
                return false;
            m_computers = Settings("computer").Where(fields => fields[1] == user).Select(fields => new Computer { Fields = fields }).ToList();
            m_signedIn = true;
            m_presence = new Thread(WatchPresence) { IsBackground = true };
            m_presence.Start();
            return true;
        }

        public void SignOut()
        {
            m_signedIn = false;
        }

        static bool Answers(string target)
        {
            string[] hostPort = target.Split(':');
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(hostPort[0], int.Parse(hostPort[1])).Wait(1000) && client.Connected;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        void WatchPresence()
        {
            bool first = true;
            while (m_signedIn)
            {
                foreach (Computer computer in m_computers)
                {
                    bool online = Answers(computer.Fields[5]);
                    if ((first && online) || (!first && online != computer.Online))
                    {
                        Dictionary<string, string> info = new Dictionary<string, string>();
                        info["NAME"] = computer.Fields[3];
                        info["TUNNEL_NAME"] = computer.Fields[4];
                        if (computer.Fields.Length > 6)
                            info["CERT-SHA1"] = computer.Fields[6];
                        if (m_signedIn && PresenceChanged != null)
                            PresenceChanged(computer.Fields[2], info, online);
                    }
                    computer.Online = online;
                }
                first = false;
                Thread.Sleep(3000);
            }
        }

        public CreateTunnelInfo CreateTunnel(IPAddress address, string jid, string tunnelName)
        {
            Computer computer = m_computers.FirstOrDefault(c => c.Fields[2] == jid && c.Fields[4] == tunnelName);
            if (computer == null)
                return new CreateTunnelInfo();
            string[] hostPort = computer.Fields[5].Split(':');

            Tunnel tunnel = new Tunnel { Listener = new TcpListener(address, 0) };
            tunnel.Listener.Start();
            CreateTunnelInfo info = new CreateTunnelInfo();
            lock (m_tunnels)
            {
                info.tunnelHandle = ++m_lastHandle;
                m_tunnels[info.tunnelHandle] = tunnel;
            }
            info.port = (uint)((IPEndPoint)tunnel.Listener.LocalEndpoint).Port;

            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient local = tunnel.Listener.AcceptTcpClient();
                        TcpClient remote = new TcpClient(hostPort[0], int.Parse(hostPort[1]));
                        lock (tunnel.Connections)
                        {
                            tunnel.Connections.Add(local);
                            tunnel.Connections.Add(remote);
                        }
                        Pipe(local, remote);
                        Pipe(remote, local);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return info;
        }

        static void Pipe(TcpClient from, TcpClient to)
        {
            new Thread(() =>
            {
                try
                {
                    from.GetStream().CopyTo(to.GetStream());
                }
                catch (Exception)
                {
                }
                from.Close();
                to.Close();
            }) { IsBackground = true }.Start();
        }

        public void DestroyTunnel(int tunnelHandle)
        {
            Tunnel tunnel;
            lock (m_tunnels)
            {
                if (!m_tunnels.TryGetValue((uint)tunnelHandle, out tunnel))
                    return;
                m_tunnels.Remove((uint)tunnelHandle);
            }
            tunnel.Listener.Stop();
            lock (tunnel.Connections)
            {
                foreach (TcpClient connection in tunnel.Connections)
                    connection.Close();
            }
        }
    }
}
