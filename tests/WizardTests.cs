/*
 * Exercises the setup wizard end to end through its real form. Each test builds a WizardForm,
 * presses its buttons by name and waits with Ui.WaitFor for the visible page to change. It then
 * checks resource texts, registry values, the shared config and files under the StandIns folders.
 * StandIns is one fixture shared by the whole class, and tests that need a clean machine call
 * Uninstall first. Tests that break files, change the meta or pause the download server restore
 * them in finally blocks, so later tests start from the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using JumpCommon;
using JumpWizard.Pages;
using Microsoft.Win32;
using Wizard.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in the "registry" collection do not run in parallel with each other, because they read
    /// and write the same registry keys and StandIns state.
    /// </summary>
    [Collection("registry")]
    public class WizardTests : IClassFixture<StandIns>
    {
        readonly StandIns m_standIns;

        public WizardTests(StandIns standIns)
        {
            m_standIns = standIns;
            // xUnit builds a new instance for each test, so this runs before every test while the
            // fixture itself stays shared.
            m_standIns.StartDownloadServer();
        }

        static string Text(string name)
        {
            // Looks up texts by resource name in the wizard's assembly, so the assertions follow
            // the resources instead of fixed strings.
            return new ResourceManager("JumpWizard.Properties.Resources", typeof(VncSetupPage).Assembly).GetString(name);
        }

        static WizardPage Shown(WizardForm wizard)
        {
            // Returns null when no page is visible, and throws if more than one is.
            return wizard.Controls.OfType<WizardPage>().SingleOrDefault(page => page.Visible);
        }

        static void WaitForPage<T>(WizardForm wizard, int seconds = 60)
        {
            Ui.WaitFor(() => Shown(wizard) is T, seconds);
        }

        static void Press(WizardForm wizard, string button)
        {
            Ui.Find<Button>(wizard, button).PerformClick();
        }

        static void EnterPassword(WizardForm wizard, string password, string confirmation)
        {
            Ui.Find<TextBox>(wizard, "passwordBox").Text = password;
            Ui.Find<TextBox>(wizard, "confirmBox").Text = confirmation;
        }

        /// <summary>
        /// Starts the wizard as Program.Main does and waits until the setup page has scanned.
        /// </summary>
        static WizardForm StartWizard()
        {
            WizardForm wizard = new WizardForm();
            wizard.Pages.Add(new VncSetupPage());
            wizard.Show();
            // Scanning is done once Next is enabled, or once the wizard has left the setup page on
            // its own, as it does when it finds an installed server.
            Ui.WaitFor(() => Ui.Find<Button>(wizard, "nextButton").Enabled || !(Shown(wizard) is VncSetupPage));
            return wizard;
        }

        /// <summary>
        /// Takes the automatic path to the download page with the password "secret".
        /// </summary>
        static WizardForm StartAutomaticInstall()
        {
            WizardForm wizard = StartWizard();
            Press(wizard, "nextButton");
            WaitForPage<VncPasswordPage>(wizard);
            EnterPassword(wizard, "secret", "secret");
            Press(wizard, "nextButton");
            WaitForPage<VncDownloadPage>(wizard);
            return wizard;
        }

        /// <summary>
        /// Closes the form as its title bar's close box does, through WM_CLOSE.
        /// </summary>
        static void PressCloseBox(Form form)
        {
            Message close = Message.Create(form.Handle, 0x10, IntPtr.Zero, IntPtr.Zero);
            // WndProc is protected, so it is invoked through reflection, and the message takes the
            // same close path as the title bar, including the page's cancel query.
            typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { close });
        }

        static string StoredPassword()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\TightVNC\Server"))
            {
                // BitConverter writes bytes as "25-CA-..."; removing the dashes gives the plain
                // hex that the tests compare against.
                return BitConverter.ToString((byte[])key.GetValue("Password")).Replace("-", "");
            }
        }

        static Jumpcord.SharedConfig Config()
        {
            return Jumpcord.ServicesHost.GetServiceHost(false).GetConfig();
        }

        [Fact]
        public void WizardFormMovesBetweenPages()
        {
            WizardForm wizard = new WizardForm();
            WizardPage a = new WizardPage { Name = "a" }, b = new WizardPage { Name = "b" }, c = new WizardPage { Name = "c" };
            bool skipB = false;
            int asked = 0;
            // When skipB is set, page a names c as the next page, so Next jumps over b.
            a.WizardNext += (sender, e) => { if (skipB) e.NewPage = "c"; };
            c.QueryCancel += (sender, e) => { asked++; e.Cancel = true; };
            wizard.Pages.Add(a);
            wizard.Pages.Add(b);
            wizard.Pages.Add(c);
            wizard.Show();

            Assert.Same(a, Shown(wizard));
            Press(wizard, "nextButton");
            Assert.Same(b, Shown(wizard));
            Press(wizard, "backButton");
            Assert.Same(a, Shown(wizard));
            skipB = true;
            Press(wizard, "nextButton");
            Assert.Same(c, Shown(wizard));
            // Back returns to a, the page that Next came from, and not to b, which comes before c
            // in the list.
            Press(wizard, "backButton");
            Assert.Same(a, Shown(wizard));

            // Cancel and the close box ask the page, which keeps the wizard open; Finish does not ask.
            Press(wizard, "nextButton");
            Press(wizard, "cancelButton");
            PressCloseBox(wizard);
            Assert.False(wizard.IsDisposed);
            wizard.SetWizardButtons(WizardButtons.Finish);
            Press(wizard, "finishButton");
            Assert.True(wizard.IsDisposed);
            // The two queries came from Cancel and the close box.
            Assert.Equal(2, asked);
        }

        [Fact]
        public void StartConfiguresTheFirewallAndOffersTheTwoOptions()
        {
            // Uninstall first, so the wizard scans a machine without a server and stays on the
            // setup page with the automatic option selected.
            m_standIns.Uninstall();
            WizardForm wizard = StartWizard();

            Assert.True(Ui.Find<RadioButton>(wizard, "autoRadio").Checked);
            Assert.True(Ui.Find<Panel>(wizard, "textPanel").Visible);
            // The rules the wizard added are read from firewall-rules.txt in the StandIns System32
            // folder, and they must name the viewer rule and the client program.
            string rules = File.ReadAllText(Path.Combine(m_standIns.System32, "firewall-rules.txt"));
            Assert.Contains("name=" + Text("StringViewerFirewallName"), rules);
            Assert.Contains("JumpWinClient.exe", rules);
            wizard.Dispose();
        }

        [Fact]
        public void AutomaticInstallSetsUpTheServer()
        {
            m_standIns.Uninstall();
            // Deleting the installation log lets the later File.Exists check prove that this
            // install wrote it.
            File.Delete(new TightVnc().InstallationLogPath);
            using (Ui ui = new Ui())
            {
                WizardForm wizard = StartWizard();
                Press(wizard, "nextButton");
                WaitForPage<VncPasswordPage>(wizard);

                // Next with both boxes empty must show the zero-length message. The mismatched
                // pair then shows the mismatch message, in that order, and the page stays.
                Press(wizard, "nextButton");
                EnterPassword(wizard, "secret", "secrets");
                Press(wizard, "nextButton");
                Assert.Equal(new[] { Text("StringVncPasswordZeroLength"), Text("StringVncPasswordMismatch") }, ui.Messages);
                Assert.IsType<VncPasswordPage>(Shown(wizard));

                EnterPassword(wizard, "secret", "secret");
                Press(wizard, "nextButton");
                WaitForPage<XmppPage>(wizard);

                // "secret" padded with zeros, DES under the all-zero key.
                Assert.Equal("25383DD46DDCA780", StoredPassword());
                // The port is read from the installed server, and it must then match the shared
                // config and accept connections.
                int port = new TightVnc().GetServerPort();
                Assert.True(Config().VncEnabled);
                Assert.Equal(port, Config().VncPort);
                Assert.True(VncTools.BlockingIsVncServerListening(port));
                Assert.True(File.Exists(new TightVnc().InstallationLogPath));

                Press(wizard, "nextButton");
                WaitForPage<FinishPage>(wizard);
                // The search is limited to the shown page, because the setup page also holds a
                // statusLabel and a search over the whole form could find two.
                Assert.Equal(Text("StringStatusFinishedOkay"), Ui.Find<Label>(Shown(wizard), "statusLabel").Text);
                Press(wizard, "finishButton");
                Assert.True(wizard.IsDisposed);
            }
        }

        [Fact]
        public void CustomPortIsSavedWhenItIsANumber()
        {
            m_standIns.Uninstall();
            using (Ui ui = new Ui())
            {
                WizardForm wizard = StartWizard();
                Ui.Find<RadioButton>(wizard, "customRadio").Checked = true;
                // A non-numeric port must show the bad-port message and keep the setup page.
                Ui.Find<DomainUpDown>(wizard, "customPortDomain").Text = "five";
                Press(wizard, "nextButton");
                Assert.Equal(new[] { Text("StringBadPortMessage") }, ui.Messages);
                Assert.IsType<VncSetupPage>(Shown(wizard));

                Ui.Find<DomainUpDown>(wizard, "customPortDomain").Text = "5905";
                // A numeric custom port reaches the XmppPage without a download, and it stores
                // 5905 in the shared config.
                Press(wizard, "nextButton");
                WaitForPage<XmppPage>(wizard);
                Assert.True(Config().VncEnabled);
                Assert.Equal(5905, Config().VncPort);
                wizard.Dispose();
            }
        }

        [Fact]
        public void FoundServerIsConfiguredAndGetsTheNewPassword()
        {
            m_standIns.Uninstall();
            // Installs the server directly with the StandIns msiexec, so the wizard finds an
            // existing installation; exit code 0 is required.
            Assert.Equal(0, StandIns.Run(Path.Combine(m_standIns.System32, "msiexec.exe"), "/i \"" + Path.Combine(m_standIns.Www, "tightvnc-setup.msi") + "\" /quiet"));
            TightVnc vnc = new TightVnc();
            // A free port from GetFreeTcpPort(5910, 10) is written to the server, so the later
            // check shows that the wizard took its port from the found server.
            int port = Win32API.GetFreeTcpPort(5910, 10);
            vnc.SetServerPort(port);

            // Closed while the found server's meta is still downloading: nothing is left to do.
            m_standIns.PauseDownloadServer(true);
            WizardForm closed = new WizardForm();
            closed.Pages.Add(new VncSetupPage());
            closed.Show();
            Ui.WaitFor(() => Ui.Find<Label>(closed, "statusLabel").Text == Text("StringStatusFoundVncServerFormatString"));
            closed.Dispose();
            m_standIns.PauseDownloadServer(false);
            // Gives the disposed wizard's pending work time to end after the server resumes,
            // before a second wizard reads the same state.
            Thread.Sleep(2000);

            // This time the meta arrives, so the wizard configures the found server and moves to
            // the password page by itself.
            WizardForm wizard = StartWizard();
            WaitForPage<VncPasswordPage>(wizard);
            Assert.Equal(port, Config().VncPort);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\TightVNC\Server"))
            {
                // The found server has been set to accept loopback connections only.
                Assert.Equal(1, key.GetValue("LoopbackOnly"));
            }
            EnterPassword(wizard, "newpass", "newpass");
            Press(wizard, "nextButton");
            WaitForPage<XmppPage>(wizard);
            Assert.Equal("0177A89852B9971A", StoredPassword());
            wizard.Dispose();

            // The staging meta names a newer version than the installed server's.
            Environment.SetEnvironmentVariable("JUMPSTAGING", "1");
            try
            {
                wizard = StartWizard();
                // The newer version sends the wizard through the download page before it reaches
                // the XMPP page.
                WaitForPage<VncDownloadPage>(wizard);
                WaitForPage<XmppPage>(wizard);
                wizard.Dispose();
            }
            finally
            {
                // Cleared in finally, so the following tests read the normal meta even if this
                // part times out.
                Environment.SetEnvironmentVariable("JUMPSTAGING", null);
            }
        }

        [Fact]
        public void DownloadAndInstallErrorsOfferRetryOrCancel()
        {
            string meta = Path.Combine(m_standIns.Www, "tightvncmeta.json");
            string goodMeta = File.ReadAllText(meta);
            string installer = Path.Combine(m_standIns.Www, "tightvnc-setup.msi");
            string msiexec = Path.Combine(m_standIns.System32, "msiexec.exe");
            using (Ui ui = new Ui())
            {
                // A wrong SHA-1, then Retry with the right one.
                m_standIns.Uninstall();
                // The quoted key "sha164":" is 10 characters long, so the 40 hex digits of the
                // SHA-1 start right after it; they are replaced with 40 zeros.
                string sha = goodMeta.Substring(goodMeta.IndexOf("\"sha164\":\"") + 10, 40);
                File.WriteAllText(meta, goodMeta.Replace(sha, new string('0', 40)));
                // The answer restores the good meta before choosing Retry, so the second attempt
                // passes and only one message is recorded.
                ui.Answer = text => { File.WriteAllText(meta, goodMeta); return DialogResult.Retry; };
                WizardForm wizard = StartAutomaticInstall();
                WaitForPage<XmppPage>(wizard);
                Assert.Equal(new[] { Text("StringDownloadHashErorr") }, ui.Messages);
                wizard.Dispose();

                // A failed download, then a failed install, each cancelled.
                ui.Answer = text => DialogResult.Cancel;
                foreach (string broken in new[] { installer, msiexec })
                {
                    m_standIns.Uninstall();
                    ui.Messages.Clear();
                    // Moving the installer away breaks the download, and moving msiexec away
                    // breaks the install. finally puts each file back even when the wait times
                    // out.
                    File.Move(broken, broken + ".away");
                    try
                    {
                        wizard = StartAutomaticInstall();
                        WaitForPage<FinishPage>(wizard);
                    }
                    finally
                    {
                        File.Move(broken + ".away", broken);
                    }
                    // The conditional binds before Substring, so only the install error is cut to
                    // its first 20 characters, while the download error text is used whole as the
                    // prefix.
                    Assert.StartsWith(broken == installer ? Text("StringDownloadError") : Text("StringInstallVNCError").Substring(0, 20), ui.Messages.Single());
                    Assert.Equal(Text("StringStatusFinishedCancelled"), Ui.Find<Label>(Shown(wizard), "statusLabel").Text);
                    wizard.Dispose();
                }

                // The shared config cannot be saved after the install (a folder in its place).
                m_standIns.Uninstall();
                ui.Messages.Clear();
                string config = Path.Combine(m_standIns.State, "SharedConfig.txt");
                // A folder at the config file's path makes saving the shared config fail after the
                // install, and this is reported with the install error.
                Directory.CreateDirectory(config);
                try
                {
                    wizard = StartAutomaticInstall();
                    WaitForPage<FinishPage>(wizard);
                }
                finally
                {
                    Directory.Delete(config);
                }
                Assert.StartsWith(Text("StringInstallVNCError").Substring(0, 20), ui.Messages.Single());
                wizard.Dispose();
            }
        }

        [Fact]
        public void MetaThatDoesNotParseIsADownloadError()
        {
            string meta = Path.Combine(m_standIns.Www, "tightvncmeta.json");
            string goodMeta = File.ReadAllText(meta);
            m_standIns.Uninstall();
            // The meta has an empty URL and a two-digit hash, and each attempt is expected to end
            // in a download error.
            File.WriteAllText(meta, "{\"downloadUrl32\":\"\",\"sha132\":\"12\"}");
            try
            {
                using (Ui ui = new Ui())
                {
                    // Messages.Add runs before Answer, so Count is 1 at the first box. The answers
                    // are Retry once and then Cancel at the second box, which gives two download
                    // errors.
                    ui.Answer = text => ui.Messages.Count == 1 ? DialogResult.Retry : DialogResult.Cancel;
                    WizardForm wizard = StartAutomaticInstall();
                    WaitForPage<FinishPage>(wizard);
                    Assert.Equal(new[] { Text("StringDownloadError"), Text("StringDownloadError") }, ui.Messages);
                    Assert.Equal(Text("StringStatusFinishedCancelled"), Ui.Find<Label>(Shown(wizard), "statusLabel").Text);
                    wizard.Dispose();
                }
            }
            finally
            {
                File.WriteAllText(meta, goodMeta);
            }
            // Checked after the meta is restored: the failed attempts must leave no server
            // installed.
            Assert.False(new TightVnc().IsInstalled());
        }

        [Fact]
        public void CloseBoxAndCancelOnTheDownloadPageAskAndStopTheDownload()
        {
            m_standIns.Uninstall();
            using (Ui ui = new Ui())
            {
                // The paused server keeps the download page busy, so both close requests arrive
                // during the download.
                m_standIns.PauseDownloadServer(true);
                try
                {
                    WizardForm wizard = StartAutomaticInstall();
                    // Answering No keeps the form open. Answering Yes to Cancel then closes and
                    // disposes it, so each path shows the confirmation once.
                    ui.Answer = text => DialogResult.No;
                    PressCloseBox(wizard);
                    Assert.False(wizard.IsDisposed);
                    ui.Answer = text => DialogResult.Yes;
                    Press(wizard, "cancelButton");
                    Assert.True(wizard.IsDisposed);
                    Assert.Equal(new[] { Text("StringConfirmWizardCancel"), Text("StringConfirmWizardCancel") }, ui.Messages);
                }
                finally
                {
                    m_standIns.PauseDownloadServer(false);
                }
                // Stopping the download must leave nothing installed; this is checked after the
                // server is resumed.
                Assert.False(new TightVnc().IsInstalled());
            }
        }
    }
}
