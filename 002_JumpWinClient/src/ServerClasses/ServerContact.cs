using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace JumpWinClient.ServerClasses
{
    /// <summary>
    /// Contact Info for the Server
    /// </summary>
    [Serializable()]
    public class ServerContact: ISerializable
    {
        #region Data Members

        /// <summary>
        /// Constant for convenience of accessing the dictionary item that corresponds with A-device Service Discovery Jabber ID, defined in the service disocvery xml notification.
        /// </summary>
        private const string c_jid = "JID";

        /// <summary>
        /// Constant for convenience of accessing the dictionary item that corresponds with A-device Host Name, defined in the service disocvery xml notification.
        /// </summary>
        private const string c_host = "NAME";

        /// <summary>
        /// Constant for convenience of accessing the dictionary item that corresponds with A-device Tunnel ID, defined in the service disocvery xml notification.
        /// </summary>
        private const string c_tunnelId = "TUNNEL_NAME";

        /// <summary>
        /// Constant for convenience of accessing the dictionary item that corresponds with A-device certificate SHA, defined in the service disocvery xml notification.
        /// </summary>
        private const string c_certSha1 = "CERT-SHA1";	

        /// <summary>
        /// Host name of the A-device; Defined and parsed from service discovery XML notification.
        /// </summary>
        private String m_hostName;

        /// <summary>
        /// Tunnel ID of the A-device; Defined and parsed from service discovery XML notification.
        /// </summary>
        private TunnelID m_tunnelId;

        /// <summary>
        /// Jabber ID of the Client; Defined and parsed from service discovery XML notification.
        /// </summary>
        private string m_jid;

        /// <summary>
        /// Defines if the device is online or offline.
        /// </summary>
        private bool m_isOnline;
        
        /// <summary>
        /// Certificate SHA for the client; Defined and parsed from service discovery XML notification.
        /// </summary>
        private string m_certSha1;
        #endregion

        #region Contact Properties

        /// <summary>
        /// Sets or Gets the host name contact property.
        /// </summary>
        public string HostName
        {
            set { m_hostName = value; }
            get { return m_hostName; }
        }

        /// <summary>
        /// Sets or Gets the tunnel ID contact property.
        /// </summary>
        public TunnelID TunnelId
        {
            set { m_tunnelId = value; }
            get { return m_tunnelId; }
        }

        /// <summary>
        /// Sets or Gets the Jabber ID contact property.
        /// </summary>
        public string Jid
        {
            set { m_jid = value; }
            get { return m_jid; }
        }

        /// <summary>
        /// Sets or Gets the certificate SHA contact property.
        /// </summary>
        public string CertSha1
        {
            set { m_certSha1 = value; }
            get { return m_certSha1; }
        }

        /// <summary>
        /// Sets or Gets the isOnline contact property, which signifies if the device is on- or offline.
        /// </summary>
        public bool IsOnline
        {
            get { return m_isOnline; }
            set { m_isOnline = value; }
        }
        #endregion

        /// <summary>
        /// Gets the string value for the given tunnel ID.
        /// </summary>
        /// <param name="id">Value for the tunnel with respect to position in the enumeration</param>
        /// <returns>Returns a string value for the respective tunnel.</returns>
        public static string GetTunnelIdValue(TunnelID id)
        {
            // The inverse of SetTunnelIdValue and ReturnTunnelId; all three must list the same
            // strings. ERROR maps to an empty string, which reads back as ERROR.
            if (id == TunnelID.RDP)
            {
                return "rdp";
            }
            else if (id == TunnelID.VNC)
            {
                return "vnc";
            }
            else if (id == TunnelID.VNC_TLS)
            {
                return "vnc.tls";
            }

            // Tunnel type not found
            return String.Empty;
        }

        /// <summary>
        /// Sets the return numerical value.
        /// </summary>
        /// <param name="id">Tunnel value as a latter representation.</param>
        public void SetTunnelIdValue(string id)
        {
            // The match is exact and case-sensitive, so "RDP" becomes ERROR. A null id throws
            // NullReferenceException.
            if (id.Equals("rdp"))
            {
                TunnelId = TunnelID.RDP;
            }
            else if(id.Equals("vnc"))
            {
                TunnelId = TunnelID.VNC;
            }
            else if (id.Equals("vnc.tls"))
            {
                TunnelId = TunnelID.VNC_TLS;
            }
            else
            {
                TunnelId = TunnelID.ERROR;
            }
        }

        /// <summary>
        /// Sets the tunnel ID to the enumerations return values based on tunnel value inputted.
        /// </summary>
        /// <param name="id">Tunnel value as a latter representation i.e. Tunnel letter value as a string.</param>
        /// <returns>Returns the tunnel ID as an enumeration value.</returns>
        public static TunnelID ReturnTunnelId(string id)
        {
            // The same mapping as SetTunnelIdValue, returned instead of stored.
            if (id.Equals("rdp"))
            {
                return TunnelID.RDP;
            }
            else if (id.Equals("vnc"))
            {
                return TunnelID.VNC;
            }
            else if (id.Equals("vnc.tls"))
            {
                return TunnelID.VNC_TLS;
            }

            return TunnelID.ERROR;
        }

        /// <summary>
        /// Serialization method to get the object data and add it to the serialized dataset.
        /// </summary>
        /// <param name="info">SerializationInfo object which contains all information used to serialize, add the object to the serialiation.</param>
        /// <param name="ctxt">Streaming context that is passed to the serialization method as a parameter.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            // Only the JID, the tunnel string and the host name are saved. IsOnline and CertSha1
            // are not, so a restored contact has IsOnline false and CertSha1 null.
            info.AddValue(c_jid, Jid);
            // The tunnel is stored as its string ("rdp", "vnc", "vnc.tls"), not the enum number.
            info.AddValue(c_tunnelId, GetTunnelIdValue(TunnelId));
            info.AddValue(c_host, HostName);
        }

        /// <summary>
        /// Default Constructor. Defines the Server Contact.
        /// </summary>
        public ServerContact()
        {
        }

        /// <summary>
        /// Contructor to implement a new Serialized Server Contact given an existing seriaization format.
        /// </summary>
        /// <param name="info">SerializationInfo object which contains all information used to serialize, add the object to the serialiation.</param>
        /// <param name="context">StreamingContext that is passed to the serialization method as a parameter.</param>
        private ServerContact(SerializationInfo info, StreamingContext context)
        {
            Jid = (string)info.GetValue(c_jid, typeof(string));
            // Unknown or empty tunnel strings in the file become TunnelID.ERROR.
            SetTunnelIdValue((string)info.GetValue(c_tunnelId, typeof(string)));
            HostName = (string)info.GetValue(c_host, typeof(string));
        }

        /// <summary>
        /// Method to create a new Server contact based off information provided.
        /// </summary>
        /// <param name="jid">Jabber ID of the device.</param>
        /// <param name="info">Dictionary containing PUBSUB parsed xml for the device.</param>
        /// <param name="isOnline">Online Status of the Device.</param>
        /// <returns>Initialized ServerContact.</returns>
        public static ServerContact InitalizeServerContact(string jid, Dictionary<string, string> info, bool isOnline)
        {
            ServerContact contact = new ServerContact();

            foreach (string key in info.Keys)
            {
                // Keys are upper-cased before comparison, so "name" and "Name" both match; the
                // constants must stay uppercase. Keys that match none of the constants are
                // ignored, and fields with no key stay null.
                if (key.ToUpper().Equals(c_host))
                {
                    contact.HostName = info[key];
                }
                else if (key.ToUpper().Equals(c_tunnelId))
                {
                    contact.SetTunnelIdValue(info[key]);
                }
                else if (key.ToUpper().Equals(c_certSha1))
                {
                    contact.CertSha1 = info[key];
                }
            }

            //Save to global record
            contact.Jid = jid;
            contact.IsOnline = isOnline;

            return contact;
        }
    }
}
