/*
 * Exercises the client's single-instance start, sign-in, saved settings, contact database, list
 * ordering and remote sessions. Most tests create its windows and classes in this test process and
 * read back the files they leave in DataFolder. The session tests sign in through XmppWrapper and
 * start a connection. They then wait on the log file the launched viewer writes and check the
 * tunnel port it names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using JumpcordWrapper;
using JumpCommon;
using JumpWinClient;
using JumpWinClient.ConnectionClasses;
using JumpWinClient.CustomControls;
using JumpWinClient.DataProtectionClasses;
using JumpWinClient.ServerClasses;
using JumpWinClient.Utility;
using LidorSystems.IntegralUI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel; JumpCommonTests carries the same name,
    /// so the two classes run one after the other.
    /// </summary>
    [Collection("registry")]
    public class ClientTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// The jid the XMPP settings written by StandIns give office-pc; presence, lookups and
        /// FindConnectedContact key on it together with host and tunnel.
        /// </summary>
        const string Jid = "office-pc@standin";
        readonly StandIns m_standIns;

        public ClientTests(StandIns standIns)
        {
            m_standIns = standIns;
            // xUnit builds a new ClientTests for every test but passes the same StandIns;
            // StartRemoteComputer returns early once its process exists, so the remote computer
            // and its certificate are made once for the class.
            m_standIns.StartRemoteComputer();
        }

        static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jump Desktop"); }
        }

        static string ReadIfThere(string path)
        {
            // An empty string for a missing file lets WaitFor polls and Contains checks run before
            // the file is written instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        static Dictionary<string, string> Info(string host, string tunnel, string certSha1 = null)
        {
            // CERT-SHA1 is added only when a hash is given, so Info("office-pc", "rdp") holds just
            // name and TUNNEL_NAME.
            Dictionary<string, string> info = new Dictionary<string, string> { { "name", host }, { "TUNNEL_NAME", tunnel } };
            if (certSha1 != null)
                info["CERT-SHA1"] = certSha1;
            return info;
        }

        static ServerContactDB LoadContacts(string fileName, Action initialized)
        {
            ServerContactDB contacts = new ServerContactDB();
            // Subscribed before InitializeOfflineContacts, so an OnDBInitialized raised during
            // that call reaches the callback; tests check their flag right after this returns.
            contacts.OnDBInitialized += delegate { initialized(); };
            contacts.InitializeOfflineContacts(fileName);
            return contacts;
        }

        static void Press(Control window, string button)
        {
            Ui.Find<Button>(window, button).PerformClick();
        }

        [Fact]
        public void SecondStartEndsAtOnceAndTheUpdaterRuns()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string runs = Path.Combine(folder, "updater-runs.txt");
            string data = Path.Combine(m_standIns.State, "other-user");
            // The test expects one "/silent" line here per start of the client; deleting the file
            // first keeps earlier runs out of the count.
            File.Delete(runs);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(folder, "JumpWinClient.exe")) { UseShellExecute = false };
            // A data folder of its own, so the instance lock and settings of these processes are
            // apart from those of the in-process tests.
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            using (Process first = Process.Start(start))
            {
                try
                {
                    // The first instance holds the lock once it has shown its window.
                    string instanceLock = Path.Combine(data, "Jump Desktop", "Instance.lock");
                    // Ready when the lock file exists and locking its first byte fails; if the
                    // lock succeeds nobody holds it yet, so it is released at once and the wait
                    // goes on.
                    Ui.WaitFor(() =>
                    {
                        if (!File.Exists(instanceLock))
                            return false;
                        try
                        {
                            using (FileStream lockFile = File.Open(instanceLock, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                            {
                                lockFile.Lock(0, 1);
                                lockFile.Unlock(0, 1);
                                return false;
                            }
                        }
                        catch (IOException)
                        {
                            return true;
                        }
                    }, 30);
                    using (Process second = Process.Start(start))
                    {
                        // The second start must quit by itself within 10 seconds; it is killed on
                        // timeout so a hanging copy doesn't outlive the failed assertion.
                        bool ended = second.WaitForExit(10000);
                        if (!ended)
                            second.Kill();
                        Assert.True(ended);
                    }
                    Assert.False(first.HasExited);
                    // Both starts, the one that quit included, must have run the updater with
                    // /silent.
                    Assert.Equal(new[] { "/silent", "/silent" }, File.ReadAllLines(runs));
                }
                finally
                {
                    if (!first.HasExited)
                        first.Kill();
                }
            }
        }

        [Fact]
        public void SignInRefusesEmptyAndWrongThenRemembersAndSignsInByItself()
        {
            File.Delete(Path.Combine(DataFolder, "Profile Settings"));
            using (Ui ui = new Ui())
            {
                StartupWindow window = new StartupWindow();
                Assert.True(window.ShouldRunThisInstance());
                Press(window, "m_signInButton");
                Ui.Find<TextBox>(window, "m_userBox").Text = "demo";
                Ui.Find<TextBox>(window, "m_passwordBox").Text = "wrong";
                Press(window, "m_signInButton");
                // The empty and the wrong attempt must each have shown a message, and different
                // ones, as only distinct messages are counted; neither may open the contact list.
                Assert.Equal(2, ui.Messages.Distinct().Count());
                Assert.False(Ui.Find<Control>(window, "m_contactList").Visible);

                Ui.Find<TextBox>(window, "m_passwordBox").Text = "demo-password";
                Ui.Find<CheckBox>(window, "m_rememberBox").Checked = true;
                Ui.Find<CheckBox>(window, "m_autoSignInBox").Checked = true;
                Press(window, "m_signInButton");
                Assert.True(Ui.Find<Control>(window, "m_contactList").Visible);
                window.Hide();
            }

            // Read after the Ui scope ends: the saved password must differ from the plain text,
            // yet a new window must put it back in the box and sign in by itself on
            // ShouldRunThisInstance.
            GlobalSettings settings = new GlobalSettings();
            settings.LoadGlobalSettings();
            Assert.NotEqual("demo-password", settings.ProtectedPassword);
            StartupWindow next = new StartupWindow();
            Assert.Equal("demo-password", Ui.Find<TextBox>(next, "m_passwordBox").Text);
            Assert.True(next.ShouldRunThisInstance());
            Assert.True(Ui.Find<Control>(next, "m_contactList").Visible);
            next.Hide();
        }

        [Fact]
        public void RefusedSignInIsNotSavedAndAutoSignInNeedsRememberedCredentials()
        {
            File.Delete(Path.Combine(DataFolder, "Profile Settings"));
            using (Ui ui = new Ui())
            {
                StartupWindow window = new StartupWindow();
                Assert.True(window.ShouldRunThisInstance());
                Ui.Find<TextBox>(window, "m_userBox").Text = "demo";
                Ui.Find<TextBox>(window, "m_passwordBox").Text = "wrong";
                Ui.Find<CheckBox>(window, "m_rememberBox").Checked = true;
                Ui.Find<CheckBox>(window, "m_autoSignInBox").Checked = true;
                Press(window, "m_signInButton");
                // A refused sign-in must not write the settings file, even with both boxes
                // checked.
                Assert.False(File.Exists(Path.Combine(DataFolder, "Profile Settings")));

                Ui.Find<TextBox>(window, "m_passwordBox").Text = "demo-password";
                // Remember is cleared while auto sign-in stays checked, so the next window has
                // nothing to sign in with and must not show the contact list.
                Ui.Find<CheckBox>(window, "m_rememberBox").Checked = false;
                Press(window, "m_signInButton");
                Assert.True(Ui.Find<Control>(window, "m_contactList").Visible);
                window.Hide();

                StartupWindow next = new StartupWindow();
                Assert.True(next.ShouldRunThisInstance());
                Assert.False(Ui.Find<Control>(next, "m_contactList").Visible);
                // Only the wrong attempt showed a message; the good sign-in and the next start
                // showed none.
                Assert.Single(ui.Messages);
                next.Hide();
            }
        }

        [Fact]
        public void CredentialsAreKeptOnlyWhenRemembered()
        {
            File.Delete(Path.Combine(DataFolder, "Profile Settings"));
            GlobalSettings settings = new GlobalSettings();
            settings.LoadGlobalSettings();
            // With the file gone RememberCredentials loads as false, so the name and password set
            // below must not come back after saving.
            Assert.False(settings.RememberCredentials);
            settings.UserName = "demo";
            settings.ProtectedPassword = DataProtection.Protect("demo-password");
            settings.SaveGlobalSettings();

            GlobalSettings loaded = new GlobalSettings();
            loaded.LoadGlobalSettings();
            Assert.Equal("", loaded.UserName);
            Assert.Equal("", DataProtection.Unprotect(loaded.ProtectedPassword));

            // A truncated file reads as the defaults.
            byte[] saved = File.ReadAllBytes(Path.Combine(DataFolder, "Profile Settings"));
            // Keeps the first half of the bytes, e.g. 200 of 400; loading must still succeed with
            // auto sign-in off and an empty user.
            File.WriteAllBytes(Path.Combine(DataFolder, "Profile Settings"), saved.Take(saved.Length / 2).ToArray());
            GlobalSettings truncated = new GlobalSettings();
            truncated.LoadGlobalSettings();
            Assert.False(truncated.AutoSignIn);
            Assert.Equal("", truncated.UserName);
        }

        [Fact]
        public void ContactsFollowPresenceAndComeBackOfflineFromTheFile()
        {
            ServerContactDB contacts = LoadContacts("presence", delegate { });
            List<ServerContact> changes = new List<ServerContact>();
            contacts.OnContactStatusChanged += changes.Add;
            // Three announcements for one jid and host: the repeated rdp one updates the first
            // entry, so only rdp and vnc.tls are counted, and the vnc.tls entry keeps the hash
            // from its info.
            contacts.ProcessContactStatusChange(Jid, Info("office-pc", "rdp"), true);
            contacts.ProcessContactStatusChange(Jid, Info("office-pc", "vnc.tls", "AB12"), true);
            contacts.ProcessContactStatusChange(Jid, Info("office-pc", "rdp"), true);
            Assert.Equal(2, contacts.GetServerContactsCount());
            Assert.Equal("AB12", contacts.FindContact(Jid, "office-pc", TunnelID.VNC_TLS).CertSha1);

            changes.Clear();
            // Null info with offline status concerns the whole jid and must raise two change
            // events, all with IsOnline false.
            contacts.ProcessContactStatusChange(Jid, null, false);
            Assert.Equal(2, changes.Count);
            Assert.All(changes, contact => Assert.False(contact.IsOnline));

            contacts.ProcessContactStatusChange(Jid, Info("office-pc", "rdp"), true);
            // Saved with rdp online and vnc.tls offline; after reloading, the initialized event
            // has fired, both contacts are back but offline, and the hash was not restored.
            contacts.SaveContactstoFile("presence");
            bool initialized = false;
            ServerContactDB restored = LoadContacts("presence", () => initialized = true);
            Assert.True(initialized);
            Assert.Equal(2, restored.GetServerContactsCount());
            Assert.False(restored.FindContact(Jid, "office-pc", TunnelID.RDP).IsOnline);
            Assert.Null(restored.FindContact(Jid, "office-pc", TunnelID.VNC_TLS).CertSha1);
        }

        [Fact]
        public void ContactsFileOfOtherTypesIsRefused()
        {
            LoadContacts("other", delegate { });
            // File.Create needs the User Contacts folder; the file name is loaded once first, then
            // the file is overwritten with a serialized list of strings, a type the database must
            // refuse without raising OnDBInitialized.
            using (FileStream file = File.Create(Path.Combine(DataFolder, "User Contacts", "other")))
            {
                new BinaryFormatter().Serialize(file, new List<string> { Jid });
            }
            bool initialized = false;
            ServerContactDB contacts = LoadContacts("other", () => initialized = true);
            Assert.False(initialized);
            Assert.Equal(0, contacts.GetServerContactsCount());
            Assert.Contains("Unexpected type in User File", ReadIfThere(Path.Combine(DataFolder, "Log.txt")));
        }

        [Fact]
        public void DeletedContactStaysGone()
        {
            ServerContactDB contacts = LoadContacts("delete", delegate { });
            contacts.OnContactStatusChanged += delegate { };
            contacts.ProcessContactStatusChange(Jid, Info("office-pc", "rdp"), true);
            contacts.ProcessContactStatusChange("lab-pc@standin", Info("lab-pc", "rdp"), true);
            // lab-pc is removed before saving, so the reload finds one contact, office-pc, at
            // index 0.
            contacts.RemoveContact(contacts.FindContact("lab-pc@standin", "lab-pc", TunnelID.RDP));
            contacts.SaveContactstoFile("delete");

            ServerContactDB restored = LoadContacts("delete", delegate { });
            Assert.Equal(1, restored.GetServerContactsCount());
            Assert.Equal("office-pc", restored.GetServerContactAtIndex(0).HostName);
        }

        [Fact]
        public void ItemsAreOrderedByHostThenTunnelInBothOrders()
        {
            Func<string, TunnelID, ListBoxItem> item = (host, tunnel) => new ListBoxItem { Tag = new ServerContact { HostName = host, TunnelId = tunnel } };
            ListBoxItem[] items = { item("office-pc", TunnelID.VNC_TLS), item("lab-pc", TunnelID.RDP), item("office-pc", TunnelID.RDP) };
            Func<string> order = () => string.Join(",", items.Select(listed => ((ServerContact)listed.Tag).HostName + " " + ((ServerContact)listed.Tag).TunnelId));

            // Ascending orders by host, then tunnel: lab-pc first, and office-pc RDP before
            // office-pc VNC_TLS; Descending reverses both keys.
            Array.Sort(items, new CustomItemComparer());
            Assert.Equal("lab-pc RDP,office-pc RDP,office-pc VNC_TLS", order());
            Array.Sort(items, new CustomItemComparer(SortOrder.Descending));
            Assert.Equal("office-pc VNC_TLS,office-pc RDP,lab-pc RDP", order());
        }

        /// <summary>
        /// A session as StartupWindow starts one; what the viewer showed is in the log beside it.
        /// </summary>
        ConnectionInstanceDB StartSession(ServerContact contact, List<string> status, string viewerLog)
        {
            XmppWrapper xmpp = new XmppWrapper();
            // Uses the account from the XMPP settings StandIns writes; the connection database is
            // built on this signed-in wrapper.
            Assert.True(xmpp.SignIn("demo", "demo-password"));
            ConnectionInstanceDB sessions = new ConnectionInstanceDB(xmpp);
            // Each status change is recorded as host and running flag, e.g. "office-pc True";
            // additions lock the list so calls from other threads don't interleave.
            sessions.UpdateUIOnConnectionStatusChange += (changed, isRunning) => { lock (status) status.Add(changed.HostName + " " + isRunning); };
            // Deleting the log first makes the wait see only this session's viewer, which counts
            // as started once a full line ending in a newline is in the file.
            File.Delete(viewerLog);
            sessions.StartConnection(contact);
            Assert.Equal(1, sessions.ActiveConnectionsCount);
            Ui.WaitFor(() => ReadIfThere(viewerLog).Contains("\n"), 30);
            return sessions;
        }

        static int ViewerPort(string viewerLog)
        {
            return int.Parse(File.ReadAllText(viewerLog).Split(' ')[1].Split(':')[1]);
        }

        [Fact]
        public void RdpSessionRunsThroughATunnelAndEndsWithItsViewer()
        {
            List<string> status = new List<string>();
            // The rdp viewer's log is read from System32, where StartRemoteComputer copies a
            // viewer executable.
            string viewerLog = Path.Combine(m_standIns.System32, "viewer-log.txt");
            ServerContact contact = ServerContact.InitalizeServerContact(Jid, Info("office-pc", "rdp"), true);
            ConnectionInstanceDB sessions = StartSession(contact, status, viewerLog);
            try
            {
                Assert.EndsWith(" office-pc: rdp\n", File.ReadAllText(viewerLog));

                // Ending the viewer process must end the connection: the count falls to 0 and the
                // status goes True, then False.
                sessions.FindConnectedContact(Jid, "office-pc", "rdp").ProcessInstance.Kill();
                Ui.WaitFor(() => sessions.ActiveConnectionsCount == 0, 30);
                Assert.Equal(new[] { "office-pc True", "office-pc False" }, status);
                int tunnelPort = ViewerPort(viewerLog);
                // GetFreeTcpPort(port, 1) returns the port itself only when it is free, so this
                // checks the tunnel's listener was closed.
                Assert.Equal(tunnelPort, Win32API.GetFreeTcpPort(tunnelPort, 1));
            }
            finally
            {
                sessions.RemoveAllConnections();
            }
        }

        [Fact]
        public void VncSessionGoesThroughTlsAndSignOutEndsIt()
        {
            List<string> status = new List<string>();
            // This viewer writes its log in the test output folder, next to the viewer executable
            // StartRemoteComputer copies there.
            string viewerLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer-log.txt");
            ServerContact contact = ServerContact.InitalizeServerContact(Jid, Info("office-pc", "vnc.tls", m_standIns.CertSha1), true);
            ConnectionInstanceDB sessions = StartSession(contact, status, viewerLog);
            try
            {
                Assert.EndsWith(" office-pc: vnc.tls\n", File.ReadAllText(viewerLog));
                Assert.Equal(new[] { "office-pc True" }, status);
            }
            catch (Exception)
            {
                // On a failed check the connections are removed before rethrowing; on success that
                // happens below as part of the test.
                sessions.RemoveAllConnections();
                throw;
            }

            // The process id is taken before RemoveAllConnections, as the connection is gone
            // afterwards.
            int viewer = sessions.FindConnectedContact(Jid, "office-pc", "vnc.tls").ProcessInstance.Id;
            sessions.RemoveAllConnections();
            // RemoveAllConnections must also end the viewer process; the wait ends when no process
            // with its id is left.
            Ui.WaitFor(() => !Process.GetProcesses().Any(process => process.Id == viewer), 10);
            Assert.Equal(0, sessions.ActiveConnectionsCount);
            int tlsPort = ViewerPort(viewerLog);
            Assert.Equal(tlsPort, Win32API.GetFreeTcpPort(tlsPort, 1));
        }

        [Fact]
        public void TlsTunnelRefusesAnotherCertificate()
        {
            // Aims a TLS tunnel at the remote computer's VNC port with an expected certificate
            // hash other than the fixture's CertSha1.
            SslTunnelClient tunnel = new SslTunnelClient(m_standIns.VncPort, new string('0', 40));
            int port = tunnel.Start();
            int read;
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = 10000;
                try
                {
                    // A read of 0 bytes, or an IOException from a reset or the 10-second timeout,
                    // both count as the tunnel closing the connection.
                    read = client.GetStream().Read(new byte[64], 0, 64);
                }
                catch (IOException)
                {
                    read = 0;
                }
            }
            tunnel.Stop();
            Assert.Equal(0, read);
            // The log line ties the closed connection to the failed TLS authentication.
            Assert.Contains("Ssl authentication failed", ReadIfThere(Path.Combine(DataFolder, "Log.txt")));
        }
    }
}
