using System;
using System.Collections.Generic;
using System.Net;
using JumpWinClient.ServerClasses;
using JumpcordWrapper;

namespace JumpWinClient.ConnectionClasses
{
    /// <summary>
    /// Keeps one ConnectionInstance per open session; the list is locked while it is changed.
    /// </summary>
    class ConnectionInstanceDB
    {
        public int ActiveConnectionsCount
        {
            get { return m_instanceList.Count; }
        }

        public event ConnectButtonTextChangeEventHandler UpdateUIOnConnectionStatusChange;
        /// <summary>
        /// Tunnels are bound to the local loopback address, and the viewer process connects to the
        /// local port the tunnel returns.
        /// </summary>
        const string c_ipAddress = "127.0.0.1";
        List<ConnectionInstance> m_instanceList = new List<ConnectionInstance>();
        XmppWrapper m_xmpp;

        // Constructor
        public ConnectionInstanceDB(XmppWrapper xmpp)
        {
            m_xmpp = xmpp;
        }

        // Starts the process for specific contact
        public void StartConnection(ServerContact contact)
        {
            ConnectionInstance currentInstance = null;
            // The session class depends on the tunnel type: RDP or VNC over TLS.
            if (contact.TunnelId ==  TunnelID.RDP)
            {
                currentInstance = new RDPConnection();
            }
            else if (contact.TunnelId == TunnelID.VNC_TLS)
            {
                currentInstance = new VNCConnection();
            }
            lock (m_instanceList)
            {
                // Added before the tunnel is created, so ActiveConnectionsCount already counts the
                // session while it is being set up.
                m_instanceList.Add(currentInstance);
            }

            XmppWrapper.CreateTunnelInfo tunnelInfo = m_xmpp.CreateTunnel(IPAddress.Parse(c_ipAddress), contact.Jid, ServerContact.GetTunnelIdValue(contact.TunnelId));

            currentInstance.Contact = contact;
            currentInstance.TunnnelHandle = tunnelInfo.tunnelHandle;
            // Both handlers are attached before StartProcess, so close and connect notifications
            // from the process reach this list.
            currentInstance.OnCloseConnection += delegate(ConnectionInstance instance) { CleanUpConnection(instance); };
            currentInstance.UpdateUIOnConnectEventHandler += delegate(ServerContact contactInst) { CallUpdateUIOnConnect(contactInst); };

            // Start a new process
            currentInstance.StartProcess(c_ipAddress, tunnelInfo.port);
        }

        private void CleanUpConnection(ConnectionInstance instance)
        {
            // The handle is cast to int; in the default unchecked context, handles
            // above int.MaxValue become negative, e.g. 0x80000000 gives -2147483648.
            m_xmpp.DestroyTunnel((int)instance.TunnnelHandle);

            // Call function to change button to "Connect"
            UpdateUIOnConnectionStatusChange(instance.Contact, false);

            // Uses the same lock as StartConnection and RemoveAllConnections.
            lock (m_instanceList)
            {
                // Instance is closed
                m_instanceList.Remove(instance);
            } 
        }

        public void RemoveAllConnections()
        {
            lock (m_instanceList)
            {
                // Close all active connections when the app is closed
                for (int i = m_instanceList.Count - 1; i >= 0; --i)
                {
                    // Walking backwards means each removal cannot shift an item that has not been
                    // visited yet.
                    ConnectionInstance currentInstance = m_instanceList[i];
                    // This path raises no UI status event; the process and tunnel are closed
                    // directly.
                    currentInstance.CloseProcessOnApplicationExit();
                    m_xmpp.DestroyTunnel((int)currentInstance.TunnnelHandle);
                    m_instanceList.Remove(currentInstance);
                }
            }
        }

        // Finds specific contact from list 
        public ConnectionInstance FindConnectedContact(string jid, string hostName, string tunnelId)
        {
            // Jid, tunnel type and host name must all match; the tunnelId text is converted with
            // ReturnTunnelId before comparing.
            lock (m_instanceList)
            {
                for (int i = 0; i < m_instanceList.Count; ++i)
                {
                    // If contact is in the list, return the instance
                    if (m_instanceList[i].Contact.Jid == jid
                        && m_instanceList[i].Contact.TunnelId == ServerContact.ReturnTunnelId(tunnelId)
                        && m_instanceList[i].Contact.HostName == hostName)
                    {
                        return m_instanceList[i];
                    }
                }
            }
            // Else return nothing
            return null;
        }

        // Call function to Update UI on Connect Event
        public void CallUpdateUIOnConnect(ServerContact contact)
        {
            UpdateUIOnConnectionStatusChange(contact, true);
        }

        /// <summary>
        /// Delegate for Updating UI on the Main Window
        /// </summary>
        public delegate void ConnectButtonTextChangeEventHandler(ServerContact contact, bool isRunning);
    }
}
