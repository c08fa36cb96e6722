/*
 * Runs the client's one window per user. A file lock decides whether this process shows the
 * window. The sign-in view checks the credentials through the XMPP wrapper and saves them in the
 * global settings, and the contacts view then lists the account's computers. Presence changes go
 * from the XMPP wrapper into the contact DB, and its events and those of the connection DB rewrite
 * the matching list item with its online and connected state. The connect button reads the
 * selected item's text to tell whether a session is open. Closing the window asks about open
 * sessions, signs out and exits the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JumpcordWrapper;
using LidorSystems.IntegralUI;
using JumpWinClient.ConnectionClasses;
using JumpWinClient.CustomControls;
using JumpWinClient.DataProtectionClasses;
using JumpWinClient.ServerClasses;
using JumpWinClient.Utility;

namespace JumpWinClient
{
    /// <summary>
    /// The client's window: the sign-in view, then the account's computers, each of which can be
    /// connected to. Events from other threads reach the controls through BeginInvoke.
    /// </summary>
    public class StartupWindow : Form
    {
        /// <summary>
        /// Added to an item's text while its computer has a running session. UpdateConnectButton
        /// tests for this suffix, so the two must stay in step.
        /// </summary>
        const string c_connectedMark = " - connected";

        GlobalSettings m_settings = new GlobalSettings();
        XmppWrapper m_xmpp = new XmppWrapper();
        ServerContactDB m_contactDB = new ServerContactDB();
        ConnectionInstanceDB m_connectionDB;
        /// <summary>
        /// Stays open as long as the window lives, so the lock taken in ShouldRunThisInstance is
        /// held. Closing this stream would release the lock.
        /// </summary>
        FileStream m_instanceLock;
        // The signed-in user, also the name of the user's contacts file; null when signed out.
        string m_userName;

        TransparentPanel m_signInPanel;
        TextBox m_userBox;
        TextBox m_passwordBox;
        CheckBox m_rememberBox;
        CheckBox m_autoSignInBox;
        RoundedButton m_signInButton;
        TransparentPanel m_contactsPanel;
        LidorSystems.IntegralUI.Lists.ListBox m_contactList;
        RoundedButton m_connectButton;
        ImageButton m_deleteButton;
        TransparentLink m_signOutLink;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        public StartupWindow()
        {
            InitializeComponent();

            // A field initializer can't read m_xmpp, so the connection DB is built here, after
            // m_xmpp exists.
            m_connectionDB = new ConnectionInstanceDB(m_xmpp);
            m_xmpp.PresenceChanged += delegate(string jid, Dictionary<string, string> info, bool isOnline)
            {
                BeginInvoke(new MethodInvoker(delegate { m_contactDB.ProcessContactStatusChange(jid, info, isOnline); }));
            };
            m_contactDB.OnDBInitialized += OnDBInitialized;
            // This handler calls UpdateContactItem without BeginInvoke, so the event must be
            // raised on the UI thread.
            m_contactDB.OnContactStatusChanged += delegate(ServerContact contact)
            {
                UpdateContactItem(contact, FindSession(contact) != null);
            };
            m_connectionDB.UpdateUIOnConnectionStatusChange += delegate(ServerContact contact, bool isRunning)
            {
                BeginInvoke(new MethodInvoker(delegate { UpdateContactItem(contact, isRunning); }));
            };

            // The password is kept protected and is unprotected only to fill the box. The check
            // boxes show the saved flags even when no credentials are filled in.
            m_settings.LoadGlobalSettings();
            if (m_settings.RememberCredentials)
            {
                m_userBox.Text = m_settings.UserName;
                m_passwordBox.Text = DataProtection.Unprotect(m_settings.ProtectedPassword);
            }
            m_rememberBox.Checked = m_settings.RememberCredentials;
            m_autoSignInBox.Checked = m_settings.AutoSignIn;
        }

        /// <summary>
        /// One instance per user: the first shows the window and returns true, any later one
        /// returns false. The lock on a file in the user's folder holds across processes, where
        /// Mono's named mutexes do not.
        /// </summary>
        public bool ShouldRunThisInstance()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Jump Desktop\\";
            // FileShare.ReadWrite lets every instance open the file. It is the byte-range Lock
            // below, not the open, that fails for a second instance.
            m_instanceLock = new FileStream(folder + "Instance.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                m_instanceLock.Lock(0, 1);
            }
            catch (IOException)
            {
                return false;
            }

            Show();
            // Auto sign-in also needs the remembered credentials, because SignIn reads the boxes
            // that the constructor filled from them.
            if (m_settings.AutoSignIn && m_settings.RememberCredentials)
            {
                SignIn();
            }
            return true;
        }

        void SignIn()
        {
            if (m_userBox.Text.Length == 0 || m_passwordBox.Text.Length == 0)
            {
                MessageBox.Show(this, "Please enter your user name and password.", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Nothing is saved, and the view stays on sign-in, unless the XMPP sign-in succeeds.
            if (!m_xmpp.SignIn(m_userBox.Text, m_passwordBox.Text))
            {
                MessageBox.Show(this, "Sign in failed: the user name or the password is wrong.", Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            m_settings.UserName = m_userBox.Text;
            m_settings.ProtectedPassword = DataProtection.Protect(m_passwordBox.Text);
            m_settings.RememberCredentials = m_rememberBox.Checked;
            m_settings.AutoSignIn = m_autoSignInBox.Checked;
            m_settings.SaveGlobalSettings();

            // m_userName is set before the contacts are loaded because it names the user's
            // contacts file. SignOut saves to the same name.
            m_userName = m_userBox.Text;
            m_signInPanel.Visible = false;
            m_contactsPanel.Visible = true;
            m_contactDB.InitializeOfflineContacts(m_userName);
        }

        void SignOut()
        {
            // The contacts are saved under m_userName before it is cleared. The list is emptied so
            // that a later sign-in refills it through OnDBInitialized.
            m_connectionDB.RemoveAllConnections();
            m_contactDB.SaveContactstoFile(m_userName);
            m_contactDB.ClearServerDB();
            m_xmpp.SignOut();
            m_userName = null;
            m_contactList.Items.Clear();
            m_contactsPanel.Visible = false;
            m_signInPanel.Visible = true;
        }

        void OnDBInitialized()
        {
            // Rebuilds the list from scratch with every contact marked as not connected; later
            // connection events mark the ones that have sessions.
            m_contactList.Items.Clear();
            for (int i = 0; i < m_contactDB.GetServerContactsCount(); ++i)
            {
                UpdateContactItem(m_contactDB.GetServerContactAtIndex(i), false);
            }
        }

        ConnectionInstance FindSession(ServerContact contact)
        {
            // A session matches on the contact's Jid, host name and tunnel id value, so contacts
            // that differ only in tunnel id get separate sessions.
            return m_connectionDB.FindConnectedContact(contact.Jid, contact.HostName, ServerContact.GetTunnelIdValue(contact.TunnelId));
        }

        /// <summary>
        /// Adds or updates the contact's item, keeping the list in CustomItemComparer's order.
        /// </summary>
        void UpdateContactItem(ServerContact contact, bool isConnected)
        {
            ListBoxItem item = null;
            // Items match by reference on Tag, so only the same ServerContact object updates an
            // existing item, and any other object adds a new one. The loop runs to the end, so the
            // last match wins.
            foreach (ListBoxItem listed in m_contactList.Items)
            {
                if (listed.Tag == contact)
                {
                    item = listed;
                }
            }
            if (item == null)
            {
                item = new ListBoxItem();
                item.Tag = contact;
                m_contactList.Items.Add(item);
            }

            // For host pc1, tunnel id value 2, online and connected, the text reads "pc1 (2) -
            // online - connected". The connected mark must stay last for UpdateConnectButton.
            item.Text = String.Format("{0} ({1}) - {2}{3}", contact.HostName, ServerContact.GetTunnelIdValue(contact.TunnelId),
                contact.IsOnline ? "online" : "offline", isConnected ? c_connectedMark : "");
            // Sorting after every change keeps the order set by the list's ItemComparer. The
            // button is refreshed because the selected item's text may have changed.
            m_contactList.SortItems();
            UpdateConnectButton();
        }

        void UpdateConnectButton()
        {
            ListBoxItem item = m_contactList.SelectedItem as ListBoxItem;
            // The connected state is read back from the item's text, not from the connection DB.
            // With no selection the button reads Connect.
            m_connectButton.Text = (item != null && item.Text.EndsWith(c_connectedMark)) ? "Connected" : "Connect";
        }

        /// <summary>
        /// Starts a session with an online contact, or brings its running session to the front.
        /// </summary>
        void m_connectButton_Click(object sender, EventArgs e)
        {
            ListBoxItem item = m_contactList.SelectedItem as ListBoxItem;
            if (item == null)
            {
                return;
            }

            ServerContact contact = (ServerContact)item.Tag;
            // An open session comes before the online check, so its window is raised even if the
            // contact has gone offline. An offline contact with no session gets nothing.
            ConnectionInstance session = FindSession(contact);
            if (session != null)
            {
                // A zero handle leaves the focus where it is.
                IntPtr window = session.ReturnProcessHandle();
                if (window != IntPtr.Zero)
                {
                    SetForegroundWindow(window);
                }
            }
            else if (contact.IsOnline)
            {
                m_connectionDB.StartConnection(contact);
            }
        }

        void m_deleteButton_Click(object sender, EventArgs e)
        {
            ListBoxItem item = m_contactList.SelectedItem as ListBoxItem;
            if (item != null)
            {
                m_contactDB.RemoveContact((ServerContact)item.Tag);
                m_contactList.Items.Remove(item);
            }
        }

        /// <summary>
        /// Asks first while sessions are open; then ends them and signs out.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // With no open sessions the window closes without asking. A No answer cancels the
            // close and leaves everything running.
            if (m_connectionDB.ActiveConnectionsCount > 0
                && MessageBox.Show(this, "Close the open sessions and quit?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // SignOut runs only when signed in, because it saves the contacts under m_userName.
            if (m_userName != null)
            {
                SignOut();
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // This also ends the message loop, so closing this window ends the client.
            Application.Exit();
        }

        /// <summary>
        /// Both panels fill the form and lie on top of each other. Only their Visible flags, which
        /// SignIn and SignOut switch, decide which view shows. The contacts panel starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            m_signInPanel = new TransparentPanel();
            m_userBox = new TextBox();
            m_passwordBox = new TextBox();
            m_rememberBox = new CheckBox();
            m_autoSignInBox = new CheckBox();
            m_signInButton = new RoundedButton();
            m_contactsPanel = new TransparentPanel();
            m_contactList = new LidorSystems.IntegralUI.Lists.ListBox();
            m_connectButton = new RoundedButton();
            m_deleteButton = new ImageButton();
            m_signOutLink = new TransparentLink();

            m_signInPanel.Dock = DockStyle.Fill;
            m_signInPanel.Controls.Add(new TransparentLabel { Text = "User name:", Location = new Point(20, 20), AutoSize = true });
            m_userBox.Name = "m_userBox";
            m_userBox.SetBounds(20, 40, 250, 20);
            m_signInPanel.Controls.Add(m_userBox);
            m_signInPanel.Controls.Add(new TransparentLabel { Text = "Password:", Location = new Point(20, 72), AutoSize = true });
            m_passwordBox.Name = "m_passwordBox";
            m_passwordBox.SetBounds(20, 92, 250, 20);
            m_passwordBox.UseSystemPasswordChar = true;
            m_signInPanel.Controls.Add(m_passwordBox);
            m_rememberBox.Name = "m_rememberBox";
            m_rememberBox.Text = "Remember me";
            m_rememberBox.SetBounds(20, 124, 250, 20);
            m_signInPanel.Controls.Add(m_rememberBox);
            m_autoSignInBox.Name = "m_autoSignInBox";
            m_autoSignInBox.Text = "Sign in automatically";
            m_autoSignInBox.SetBounds(20, 148, 250, 20);
            m_signInPanel.Controls.Add(m_autoSignInBox);
            m_signInButton.Name = "m_signInButton";
            m_signInButton.Text = "Sign in";
            m_signInButton.SetBounds(20, 184, 90, 28);
            m_signInButton.TextXPosition = 22;
            m_signInButton.TextYPosition = 7;
            m_signInButton.Click += delegate { SignIn(); };
            m_signInPanel.Controls.Add(m_signInButton);

            m_contactsPanel.Dock = DockStyle.Fill;
            m_contactsPanel.Visible = false;
            m_contactList.Name = "m_contactList";
            m_contactList.SetBounds(10, 10, 280, 300);
            m_contactList.ItemComparer = new CustomItemComparer();
            m_contactList.SelectedIndexChanged += delegate { UpdateConnectButton(); };
            m_contactsPanel.Controls.Add(m_contactList);
            m_connectButton.Name = "m_connectButton";
            m_connectButton.Text = "Connect";
            m_connectButton.SetBounds(10, 320, 90, 28);
            m_connectButton.TextXPosition = 18;
            m_connectButton.TextYPosition = 7;
            m_connectButton.Click += m_connectButton_Click;
            m_contactsPanel.Controls.Add(m_connectButton);
            m_deleteButton.Name = "m_deleteButton";
            m_deleteButton.SetBounds(110, 320, 28, 28);
            m_deleteButton.Click += m_deleteButton_Click;
            m_contactsPanel.Controls.Add(m_deleteButton);
            m_signOutLink.Name = "m_signOutLink";
            m_signOutLink.Text = "Sign out";
            m_signOutLink.SetBounds(230, 327, 60, 20);
            m_signOutLink.LinkClicked += delegate { SignOut(); };
            m_contactsPanel.Controls.Add(m_signOutLink);

            ClientSize = new Size(300, 360);
            Controls.Add(m_contactsPanel);
            Controls.Add(m_signInPanel);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "StartupWindow";
            Text = "Remote Desktop";
        }
    }
}
