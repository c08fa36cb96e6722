/*
 * Keeps the sign-in settings, user name, stored password and the remember-credentials and
 * auto-sign-in flags, as strings in one dictionary and stores them in a binary-serialized file
 * under the local application data folder. LoadGlobalSettings has to run before any property is
 * read, since each getter indexes the dictionary directly and a missing key throws
 * KeyNotFoundException. Loading swaps in the deserialized dictionary, with a binder that admits
 * only the dictionary's own types, and falls back to defaults when the file is absent or fails to
 * deserialize. Saving writes the whole dictionary back; both methods share one stream field,
 * closed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;

namespace JumpWinClient.Utility
{
    /// <summary>
    /// Class to store/and read application settings from secure storage
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class GlobalSettings
    {
        private const string c_configFile = "Profile Settings";
        private const string c_rememberCredentials = "Remember Credentials";
        private const string c_autoSignIn = "Auto SignIn";

        private const string c_userName = "UserName";
        private const string c_password = "Password";
        /// <summary>
        /// Ends in a backslash, so appending c_configFile gives the file path inside the Jump
        /// Desktop folder directly.
        /// </summary>
        private string c_pathOfConfigFile = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Jump Desktop\\";
        /// <summary>
        /// Every value is a string; the two flags are held as "True" or "False", and an empty
        /// string reads as false.
        /// </summary>
        private Dictionary<string, string> m_globalParameters;
        /// <summary>
        /// Shared by load and save, which each open a new FileStream into it and close it in their
        /// finally block.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2006:UseSafeHandleToEncapsulateNativeResources")]
        private Stream m_stream;

        /// <summary>
        /// Constructor
        /// </summary>
        public GlobalSettings()
        {
            m_globalParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Stored password
        /// </summary>
        public String ProtectedPassword
        {
            get
            {
                // Throws KeyNotFoundException if the key is absent, for example when
                // LoadGlobalSettings has not run or the loaded file lacked this entry.
                return m_globalParameters[c_password];
            }
            set
            {
                m_globalParameters[c_password] = value;
            }
        }

        /// <summary>
        /// Username
        /// </summary>
        public string UserName
        {
            get
            {
                return m_globalParameters[c_userName];
            }
            set
            {
                m_globalParameters[c_userName] = value;
            }
        }

        /// <summary>
        /// Whether the credentials are remembered
        /// </summary>
        public bool RememberCredentials
        {
            get
            {
                // String.Equals is ordinal and case-sensitive: "True" gives true, while "true",
                // "False" or the empty default give false.
                if (m_globalParameters[c_rememberCredentials].Equals("True"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                // Writes exactly "True" or "False", the spellings the getter checks for.
                if (value == true)
                {
                    m_globalParameters[c_rememberCredentials] = "True";
                }
                else
                {
                    m_globalParameters[c_rememberCredentials] = "False";
                }
            }
        }

        /// <summary>
        /// Whether to sign in automatically
        /// </summary>
        public bool AutoSignIn
        {
            get
            {
                if (m_globalParameters[c_autoSignIn].Equals("True"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                if (value == true)
                {
                    m_globalParameters[c_autoSignIn] = "True";
                }
                else
                {
                    m_globalParameters[c_autoSignIn] = "False";
                }
            }
        }

        /// <summary>
        /// Load Global Settings
        /// </summary>
        public void LoadGlobalSettings()
        {
            try
            {
                // SaveGlobalSettings does not create this folder, so it depends on this step;
                // without it the save logs a DirectoryNotFoundException instead of writing.
                if (!Directory.Exists(c_pathOfConfigFile))
                {
                    System.IO.Directory.CreateDirectory(c_pathOfConfigFile);
                }

                if (System.IO.File.Exists(c_pathOfConfigFile + c_configFile))
                {
                    Logging.Log("Reading Global Settings File: Profile Settings." , "LoadGlobalSettings()");

                    IFormatter formatter = new BinaryFormatter();
                    // Set before Deserialize so a stream naming any type outside SettingsBinder's
                    // list raises SerializationException, which lands in the catch below that
                    // restores defaults.
                    formatter.Binder = new SettingsBinder();
                    // FileShare.None denies any other open of the file until the finally block
                    // closes this stream.
                    m_stream = new FileStream(c_pathOfConfigFile + c_configFile, FileMode.Open, FileAccess.Read, FileShare.None);

                    // Deserialize it
                    m_globalParameters = formatter.Deserialize(m_stream) as Dictionary<string, string>;
                    Logging.Log("Successfully Read Global Settings File: Profile Settings." , "LoadGlobalSettings()");
                }
                else
                {
                    // Set Default Values
                    m_globalParameters.Add(c_password, "");
                    m_globalParameters.Add(c_userName, "");
                    m_globalParameters.Add(c_rememberCredentials, "");
                    m_globalParameters.Add(c_autoSignIn, "False");

                    Logging.Log("Global Setting File: Profile Settings does not exist." , "LoadGlobalSettings()");
                }
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Logging.Log("Cannot Read from Global Settings File. Directory Not Found Exception: " + dnfe.Message , "LoadGlobalSettings()");
            }
            catch (SerializationException se)
            {
                Logging.Log("Cannot Read from Global Settings File. Serialization Exception: " + se.Message , "LoadGlobalSettings()");

                // A file that does not read back gets the default values, as if it did not exist.
                m_globalParameters[c_password] = "";
                m_globalParameters[c_userName] = "";
                m_globalParameters[c_rememberCredentials] = "";
                m_globalParameters[c_autoSignIn] = "False";
            }
            catch (ArgumentNullException nae)
            {
                // Here, as for a missing directory, the dictionary is left as it was, with no
                // defaults added.
                Logging.Log("Cannot Read from Global Settings File. Null Argument Exception: " + nae.Message , "LoadGlobalSettings()");
            }
            finally
            {
                // Close the file
                if (m_stream != null)
                {
                    // Closing here releases the exclusive share whether or not reading succeeded;
                    // a stream left open would make the FileMode.Create open in SaveGlobalSettings
                    // fail.
                    m_stream.Close();
                }

                Logging.Log("Closing file stream." , "LoadGlobalSettings()");
            }
        }

        /// <summary>
        /// Save the Global Settings
        /// </summary>
        public void SaveGlobalSettings()
        {
            // Only DirectoryNotFoundException and ArgumentException are caught; other failures
            // while opening or serializing reach the caller after the stream is closed.
            try
            {
                Logging.Log("Writing Global Settings to File: Profile Settings." , "SaveGlobalSettings()");


                    // Open the file to write to
                IFormatter formatter = new BinaryFormatter();
                // FileMode.Create makes the file or truncates an existing one to zero length as
                // soon as it opens, before anything is serialized.
                m_stream = new FileStream(c_pathOfConfigFile + c_configFile, FileMode.Create, FileAccess.Write, FileShare.None);

                // if the remember credential check box is not checked, do not save username and password
                if(!this.RememberCredentials)
                {
                    // The blanking is done on the in-memory dictionary, so UserName and
                    // ProtectedPassword also return empty strings for the rest of the session.
                    m_globalParameters[c_userName] = "";
                    m_globalParameters[c_password] = "";
                }

                // Serialize it
                formatter.Serialize(m_stream, m_globalParameters);

                Logging.Log("Global Settings successfully written to File: Profile Settings." , "SaveGlobalSettings()");
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Logging.Log("Cannot write to Global Settings File. Directory Not Found Exception: " + dnfe.Message , "SaveGlobalSettings()");
            }
            catch (ArgumentException ae)
            {
                Logging.Log("Cannot write to Global Settings File. Duplicate values inserted into the Dictionary Exception: " + ae.Message , "SaveGlobalSettings()");
            }
            finally
            {
                if (m_stream != null)
                {
                    m_stream.Close();
                }

                Logging.Log("Stream closed for writing into User File." , "SaveContactstoFile()");
            }
        }

        /// <summary>
        /// Restricts deserialization to the types of the settings dictionary
        /// </summary>
        private sealed class SettingsBinder : SerializationBinder
        {
            /// <summary>
            /// A Dictionary&lt;string, string&gt; serializes its entries as a KeyValuePair array
            /// together with its comparer, so these are the types a saved settings stream names.
            /// </summary>
            private static readonly Type[] s_allowedTypes =
            {
                typeof(Dictionary<string, string>),
                typeof(KeyValuePair<string, string>),
                typeof(KeyValuePair<string, string>[]),
                EqualityComparer<string>.Default.GetType()
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unresolvable name yields null instead of throwing,
                // and null falls through to the SerializationException below.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                // Array.IndexOf compares by Type equality, so only the exact listed types pass; a
                // derived or other generic type is refused.
                if (type != null && Array.IndexOf(s_allowedTypes, type) >= 0)
                {
                    return type;
                }

                throw new SerializationException("Unexpected type in settings file: " + typeName);
            }
        }
    }
}
