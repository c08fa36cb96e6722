using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using JumpWinClient.Utility;

namespace JumpWinClient.ServerClasses
{
    /// <summary>
    /// Class to implement a contact database that extends XMPP contacts with additional information.
    /// </summary>
    public class ServerContactDB
    {
        #region Contact Listings

        /// <summary>
        /// List of Server Contacts Found.
        /// </summary>
        private List<ServerContact> m_serverContactsList;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Delegate need for Network List to UI Contact List Bridge event driven model
        /// </summary>
        public delegate void DBInitialized();

        /// <summary>
        /// Event that is raised when the offline file is loaded.
        /// </summary>
        public event DBInitialized OnDBInitialized;

        /// <summary>
        /// Delegate need for Network List to UI Contact List Bridge event driven model
        /// </summary>
        public delegate void ContactStatusChanged(ServerContact contact);

        /// <summary>
        /// Delegate need for contact status for offline status updates purposes.
        /// </summary>
        public event ContactStatusChanged OnContactStatusChanged;

        #endregion
        #region Constructors/Destructors

        /// <summary>
        /// Path of the user's folder.
        /// </summary>
        private string c_pathOfUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Jump Desktop\User Contacts\";

        /// <summary>
        /// Session Constructor for initializing the contact database.
        /// </summary>
        public ServerContactDB()
        {
            m_serverContactsList = new List<ServerContact>();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// A Method that will change the XMPP Contact status between offline and online states.
        /// </summary>
        /// <param name="jid">Jabber ID of the A-device.</param>
        /// <param name="info">Dictionary containing PUBSUB parsed xml for the device.</param>
        /// <param name="isOnline">Online Status of the A-device.</param>
        public void ProcessContactStatusChange(string jid, Dictionary<string, string> info, bool isOnline)
        {
            //Update Contact List
            if (isOnline)
            {
                //Contact could be new or to a currently existing one that needs a status update
                ServerContact contact = UpdateContactList(jid, info, isOnline);

                //Send to Contact List Bridge to Contact List UI for UI Update
                if (contact != null)
                {
                    OnContactStatusChanged(contact);
                }
            }
            else
            {
                // Going offline updates every entry with this JID, one per host name and tunnel
                // pair. An unknown JID changes nothing and raises no event.
                foreach (ServerContact sc in m_serverContactsList)
                {
                    if (sc.Jid.Equals(jid))
                    {
                        // A handler must be attached first; the online path raises nothing when
                        // UpdateContactList caught an exception.
                        sc.IsOnline = isOnline;

                        //Send to Contact List Bridge to Contact List UI for UI Update
                        OnContactStatusChanged(sc);
                    }
                }
            }
        }

        /// <summary>
        /// A method to remove a contact from the Contact Database.
        /// </summary>
        /// <param name="contact">ServerContact to remove.</param>
        public void RemoveContact(ServerContact contact)
        {
            m_serverContactsList.Remove(contact);
        }

        /// <summary>
        /// Method to return the Server Contact one given an index.
        /// </summary>
        /// <param name="i">Index of choice in the list from the List UI.</param>
        /// <returns>A ServerContact as the current one requested by the respective index.</returns>
        public ServerContact GetServerContactAtIndex(int i)
        {
            return m_serverContactsList[i];
        }

        /// <summary>
        /// A method to return the current number of contacctsfound in this session.
        /// </summary>
        /// <returns>Returns an integer as a count of the number of contacts in the Contact Database.</returns>
        public int GetServerContactsCount()
        {
            return m_serverContactsList.Count;
        }

        /// <summary>
        /// Method to initalize default contacts from the offline user file.
        /// </summary>
        /// <param name="fileName">The file name as a string.</param>
        public void InitializeOfflineContacts(string fileName)
        {
            Stream defaultContacts = null;

            // OnDBInitialized is raised whether or not the file exists, but not when one of the
            // caught exceptions occurs.
            try
            {
                //If the path for the user file does not exist, create the directory
                if (!Directory.Exists(c_pathOfUserFolder))
                {
                    // The folder is created only here; SaveContactstoFile does not create it and
                    // logs DirectoryNotFoundException if it is missing.
                    Directory.CreateDirectory(c_pathOfUserFolder);
                }

                //Check to see we have a user file to read from
                if (File.Exists(c_pathOfUserFolder + fileName))
                {
                    //Instrument Log
                    Logging.Log("Reading from User File: " + fileName + ".", "InitializeOfflineContacts()");

                    System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // Limits deserialization to the contact list types; any other type in the file
                    // raises SerializationException.
                    formatter.Binder = new ContactListBinder();
                    defaultContacts = new FileStream(c_pathOfUserFolder + fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                    // Replaces the whole list, so contacts added before this call are dropped.
                    // Restored contacts start offline with no CertSha1.
                    m_serverContactsList = (List<ServerContact>)formatter.Deserialize(defaultContacts);

                    //Instrument Log
                    Logging.Log("Contacts successfully initialized from the User File.", "InitializeOfflineContacts()");
                }
                else
                {
                    Logging.Log("User File: " + fileName + " does not exist.", "InitializeOfflineContacts()");
                }

                //Raise Event to notify event listeners
                OnDBInitialized();
            }

            #region Exceptions
            //Exceptions
            catch (DirectoryNotFoundException ex)
            {
                Logging.Log("Directory for User Contacts Not Found Exception: " + ex.Message, "InitializeOfflineContacts()");
            }

            catch (SerializationException ex)
            {
                // Also reached when ContactListBinder rejects a type. Assignment happens after
                // Deserialize returns, so the list is then left unchanged.
                Logging.Log("User Contacts File is Empty Exception: " + ex.Message, "InitializeOfflineContacts()");
            }

            catch (ArgumentNullException ex)
            {
                Logging.Log("Exception: " + ex.Message, "InitializeOfflineContacts()");
            }
            #endregion

            finally
            {
                //Clean Up Resources
                if (defaultContacts != null)
                {
                    defaultContacts.Close();
                }

                //Instrument Log
                Logging.Log("Stream closed for reading into User File.", "InitializeOfflineContacts()");
            }
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Method to update or add a new instance a Server Contact.
        /// </summary>
        /// <param name="jid">Jabber ID of the A-device.</param>
        /// <param name="info">Dictionary containing PUBSUB parsed xml for the device.</param>
        /// <param name="isOnline">Online Status of the A-device.</param>
        /// <returns>An exisiting or new ServerContact for the Contact List.</returns>
        private ServerContact UpdateContactList(string jid, Dictionary<string, string> info, bool isOnline)
        {
            ServerContact newServerContact;

            //The contact status from offline to online
            try
            {
                Logging.Log("Checking Server List to Add New Contact.", "AddContact()");

                //Returns a new Server Contact
                newServerContact = ServerContact.InitalizeServerContact(jid, info, isOnline);

                //Check Server Contacts List for Existance
                foreach (ServerContact sc in m_serverContactsList)
                {
                    // A contact is keyed by host name, JID and tunnel ID, the same key FindContact
                    // uses. On a match the freshly built contact is discarded.
                    if (sc.HostName.Equals(newServerContact.HostName) && sc.Jid.Equals(newServerContact.Jid) && newServerContact.TunnelId == sc.TunnelId)
                    {
                        //Change Status
                        sc.IsOnline = isOnline;
                        // CertSha1 is not written to the user file, so a contact restored from it
                        // gets its fingerprint only through this refresh.
                        if (newServerContact.TunnelId == TunnelID.VNC_TLS)
                        {
                            //Update CertSha1
                            sc.CertSha1 = newServerContact.CertSha1;
                        }

                        return sc;
                    }
                }

                //Add New Server Contact to the Server List
                m_serverContactsList.Add(newServerContact);

                //Instrument Log
                Logging.Log("New Contact Added.", "AddContact()");

                return newServerContact;
            }

            catch (Exception e)
            {
                Logging.Log("UnExpected exception occured: " + e.Message, "AddContact()");
            }

            // Reached only when an exception was caught above.
            return null;
        }

        /// <summary>
        /// Method to save the current Server Contact Load to the User file for update and use offline.
        /// </summary>
        /// <param name="filename">File name as a string.</param>
        public void SaveContactstoFile(string filename)
        {
            Stream userFile = null;

            try
            {
                System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                //Write to User File
                if (this.GetServerContactsCount() > 0)
                {
                    //Instrument Log
                    Logging.Log("Saving contacts to User File: " + filename + ".", "SaveContactstoFile()");

                    //Serialize and Write to File
                    userFile = new FileStream(c_pathOfUserFolder + filename, FileMode.Create, FileAccess.Write, FileShare.None);
                    // Each element goes through ServerContact.GetObjectData, so only three fields
                    // per contact are written.
                    formatter.Serialize(userFile, m_serverContactsList);

                    //Instrument Log
                    Logging.Log("Contacts successfully written to User File: " + filename + ".", "SaveContactstoFile()");
                }
                else
                {
                    //if user list count is zero, then delete the userfile if exists
                    if (File.Exists(c_pathOfUserFolder + filename))
                    {
                        File.Delete(c_pathOfUserFolder + filename);
                    }

                    //Instrument Log
                    Logging.Log("No contacts to save to User File.", "SaveContactstoFile()");
                }
            }
            #region Exceptions
            //Exception Handling
            catch (DirectoryNotFoundException ex)
            {
                Logging.Log("Cannot write to user file. Directory Not Found Exception: " + ex.Message, "SaveContactstoFile()");
            }

            catch (ArgumentException ex)
            {
                Logging.Log("Cannot write to user file. Duplicate values inserted into the Dictionary Exception: " + ex.Message, "SaveContactstoFile()");
            }
            #endregion

            finally
            {
                //Clean Up Resources
                if (userFile != null)
                {
                    userFile.Close();
                }

                //Instrument Log
                Logging.Log("Stream closed for writing into User File.", "SaveContactstoFile()");
            }
        }
        #endregion
        #region Get Methods

        /// <summary>
        /// Find the Server Contact by key comprised of JID, Host Name, and Tunnel ID.
        /// </summary>
        /// <param name="jid">Jabber ID of the A-device.</param>
        /// <param name="hostName">Host name of the A-device; Defined and parsed from service discovery XML notification.</param>
        /// <param name="tunnelId">Tunnel ID of the A-device; Defined and parsed from service discovery XML notification.</param>
        /// <returns>ServerContact with the relevant information.</returns>
        public ServerContact FindContact(string jid, string hostName, TunnelID tunnelId)
        {
            foreach (ServerContact sc in m_serverContactsList)
            {
                // Exact, case-sensitive match on all three parts; returns null when nothing
                // matches.
                if (sc.HostName.Equals(hostName) && sc.Jid.Equals(jid) && sc.TunnelId.Equals(tunnelId))
                {
                    return sc;
                }
            }

            // contact not found
            return null;
        }
        #endregion
        #region Clear Methods

        /// <summary>
        /// Method to clear all contacts in this session by erasing the list.
        /// </summary>
        public void ClearServerDB()
        {
            m_serverContactsList.Clear();
        }
        #endregion

        /// <summary>
        /// Restricts reading of the user file to the contact list types.
        /// </summary>
        private sealed class ContactListBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unresolvable name gives null, which fails the checks
                // below and is rejected.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                // ServerContact[] must be allowed because List<T> serializes its contents as an
                // internal array of T.
                if (type == typeof(List<ServerContact>) || type == typeof(ServerContact) || type == typeof(ServerContact[]))
                {
                    return type;
                }
                throw new SerializationException("Unexpected type in User File: " + typeName);
            }
        }
    }
}
