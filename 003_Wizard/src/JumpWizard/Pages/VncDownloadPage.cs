/*
 * Drives a wizard page that fetches a download description for the VNC server, downloads the
 * installer it points to, checks the installer's SHA-1, runs it, configures the server, and then
 * moves the wizard on. Activating the page calls StartDownload, which queues BackgroundDownload on
 * the thread pool. The download completion handlers pass results to OnDownloadComplete, which on
 * success queues BackgroundInstallAndConfig. Background code never touches controls directly:
 * results, errors and progress are posted to the UI thread with BeginInvoke. The webClient and
 * downloadMetaData fields are shared between these steps, and every Retry path restarts from
 * StartDownload, so a retry fetches both files again.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using JumpCommon;
using JumpWizard.Properties;
using Wizard.UI;

namespace JumpWizard.Pages
{
    public class VncDownloadPage : InternalWizardPage
    {
        protected IVncServer vncServer;
        /// <summary>
        /// Replaced on each StartDownload and again once the metadata arrives, so QueryCancel
        /// always cancels whichever download is current.
        /// </summary>
        protected WebClient webClient;
        /// <summary>
        /// Null when the page is built with the updating constructor; in that case no password is
        /// set during configuration.
        /// </summary>
        protected VncPasswordPage passwordPage;
        protected bool showUpdatingMessage;
        /// <summary>
        /// Written by the metadata completion handler and read later by the installer link lookup
        /// and the hash check.
        /// </summary>
        protected IVncServerDownloadMeta downloadMetaData;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label statusText;
        private System.Windows.Forms.ProgressBar downloadProgressBar;

        public VncDownloadPage(IVncServer vncServer, VncPasswordPage passwordPage)
        {
            this.InitializeComponent();
            this.vncServer = vncServer;
            this.passwordPage = passwordPage;
        }

        public VncDownloadPage(IVncServer vncServer, bool isUpdating)
        {
            this.InitializeComponent();
            this.vncServer = vncServer;
            this.showUpdatingMessage = isUpdating;
        }

        /// <summary>
        /// Runs on the UI thread. ProgressPercentage goes from 0 to 100, which matches the Maximum
        /// set in StartDownload.
        /// </summary>
        public void OnDownloadProgressChanged(DownloadProgressChangedEventArgs e)
        {
            this.downloadProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread for both downloads. path is used only on success, where it names
        /// the installer to run. Retry restarts the whole sequence, and Cancel sends the wizard to
        /// its finish page.
        /// </summary>
        public void OnDownloadComplete(AsyncCompletedEventArgs e, string path)
        {
            if (e.Cancelled)
                return;
                
            if(e.Error != null)
            {
                DialogResult result = MessageBox.Show(this.GetWizard(), Resources.StringDownloadError, Resources.StringTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                if (result == DialogResult.Cancel)
                {
                    PageCommon.CancelAndGotoFinishPage(this.GetWizard());
                    return;
                }
                else
                {
                    this.StartDownload();
                }
            }
            else
            {
                this.StartInstall(path);
            }
        }

        /// <summary>
        /// Any failure to delete the installer is ignored, and configuration carries on regardless
        /// on the background thread.
        /// </summary>
        public void OnInstallDone(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception err) { }
        }

        /// <summary>
        /// Re-enables Next, which StartDownload cleared, and then presses it so the wizard advances
        /// without user input.
        /// </summary>
        public void OnConfigDone()
        {
            this.statusText.Text = Resources.StringStatusFinishedInstalling;
            this.GetWizard().SetWizardButtons(WizardButtons.Next);
            this.GetWizard().PressButton(WizardButtons.Next);
        }

        public void OnHashError()
        {
            DialogResult result = MessageBox.Show(this.GetWizard(), Resources.StringDownloadHashErorr, Resources.StringTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
            
            if (result == DialogResult.Cancel)
            {
                PageCommon.CancelAndGotoFinishPage(this.GetWizard());
            }
            else
            {
                this.StartDownload();
            }
        }

        /// <summary>
        /// Shows the exception text with Retry and Cancel buttons. MessageBox.Show is modal, so the
        /// log opens in Notepad only after the dialog closes, whichever button was chosen. Errors
        /// while checking for or opening the log are swallowed.
        /// </summary>
        public void OnInstallError(Exception e)
        {
            DialogResult result;
            Boolean hasLog = false;
            try
            {
                if(File.Exists(this.vncServer.InstallationLogPath))
                    hasLog = true;
            }
            catch (Exception ex) { }
            
            String message = String.Format(Resources.StringInstallVNCError, e.ToString());

            result = MessageBox.Show(this.GetWizard(), message, Resources.StringTitle, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
            if(hasLog)
            {
                Process process = new Process();
                process.StartInfo.FileName = "notepad.exe";
                process.StartInfo.Arguments = "\"" + this.vncServer.InstallationLogPath + "\"";
                try
                {
                    process.Start();
                }
                catch (Exception ex) { } 
            }
            
            if (result == DialogResult.Cancel)
            {
                PageCommon.CancelAndGotoFinishPage(this.GetWizard());
            }
            else
            {
                this.StartDownload();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and performs verify, install, configure and verify-port in
        /// that order. It stops at the first failure after posting the matching error handler to
        /// the UI thread.
        /// </summary>
        public void BackgroundInstallAndConfig(String filePath)
        {
            /***  CHECK HASH  ***/
            SHA1 cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
            byte[] actualHash;
            try
            {
                // FileShare.ReadWrite lets the hash be read even if another handle to the
                // downloaded file is still open.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    actualHash = cryptoTransformSHA1.ComputeHash(stream);
                }
            }
            catch (Exception e)
            {
                this.BeginInvoke(new MethodInvoker(delegate { OnInstallError(e); }));
                return;
            }

            byte[] requiredHash = this.vncServer.GetInstallerSha1(this.downloadMetaData);
            // A null expected hash counts as a mismatch. SHA-1 yields 20 bytes, so an expected
            // hash of any other length fails before the byte loop runs.
            if (requiredHash == null || requiredHash.Length != actualHash.Length)
            {
                this.BeginInvoke(new MethodInvoker(delegate() { OnHashError(); }));
                return;
            }
            for (int index = 0; index < requiredHash.Length; index++)
            {
                if (requiredHash[index] != actualHash[index])
                {
                    this.BeginInvoke(new MethodInvoker(delegate() { OnHashError(); }));
                    return;
                }
            }

            /*** INSTALL ***/
            Process process = new Process();
            process.StartInfo = this.vncServer.GetInstallationStartInfo(filePath);
            try
            {
                // Pre-install tasks share this try block with Start, so an exception from either
                // is reported as an install error and the installer is not waited on.
                this.vncServer.DoPreInstallTasks();
                process.Start();
            }
            catch (Exception e)
            {
                this.BeginInvoke(new MethodInvoker(delegate { OnInstallError(e); }));
                return;
            }

            // Blocks this pool thread, not the UI, until the installer exits. For example, exit
            // code 2 is reported as "Installer failed with error: 2.".
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                Exception e = new Exception(String.Format("Installer failed with error: {0}.", process.ExitCode));
                this.BeginInvoke(new MethodInvoker(delegate { OnInstallError(e); }));
                return;
            }
            try
            {
                this.vncServer.DoPostInstallTasks();
            
                // Posted before configuration begins, so deleting the file on the UI thread can
                // overlap the configuration steps below.
                this.BeginInvoke(new MethodInvoker(delegate() { OnInstallDone(filePath); }));


                /*** CONFIGURE ***/
                if (this.passwordPage is VncPasswordPage)
                {
                    // The is test is also false when passwordPage is null, which is what the
                    // updating constructor leaves.
                    vncServer.SetPassword(this.passwordPage.Password);
                }
                this.vncServer.ConfigureServer();

                // The found port is applied only when it is positive. Otherwise the server keeps
                // its existing port, which the verification step reads back.
                int freePort = JumpCommon.Win32API.GetFreeTcpPort(5900, 7);
                if (freePort > 0) { 
                    this.vncServer.SetServerPort(freePort);
                }


                /*** VERIFY  ***/
                VncSetupPage.EnableVncAndSetLoopbackPort( this.vncServer.GetServerPort() );
            }
            catch (Exception e)
            {
                // Failures from post-install tasks, configuration or verification all end up here,
                // and OnConfigDone is then never posted.
                this.BeginInvoke(new MethodInvoker(delegate { OnInstallError(e); }));
                return;
            }
            
            /* END */
            this.BeginInvoke(new MethodInvoker(delegate() { OnConfigDone(); }));

        }

        /// <summary>
        /// Returns the last segment after splitting the local path on either slash. For example,
        /// /dl/setup.exe gives setup.exe, and a path ending in a slash gives an empty string.
        /// </summary>
        protected String FileNameForUri(Uri uri)
        {
            string fullPath = uri.LocalPath;
            string[] path = fullPath.Split(new char[] { '/', '\\' });
            return path[path.Length-1];
        }

        /// <summary>
        /// Downloads in two stages. The metadata file is fetched first, and its completion handler
        /// parses it and then starts the installer download on a new WebClient.
        /// </summary>
        public void BackgroundDownload()
        {
            String metaPath = Path.GetTempPath() + @"\" + Path.GetRandomFileName() + ".metadownload";
            String installerPath = Path.GetTempPath() + @"\" + Path.GetRandomFileName() + ".vncinstaller";
            
            // Attached to the client created by StartDownload before the metadata download starts,
            // so the completion event cannot be missed.
            webClient.DownloadFileCompleted += delegate(object o, AsyncCompletedEventArgs e)
            {
                // A download is cancelled only as the wizard closes, so the page may be gone.
                if (e.Cancelled)
                    return;
                if (e.Error != null)
                {
                    this.BeginInvoke(new MethodInvoker(delegate() { OnDownloadComplete(e, metaPath); }));
                }
                else
                {
                    // The temporary metadata file is deleted only after its bytes have been
                    // parsed.
                    this.downloadMetaData = this.vncServer.ParseDownloadMeta(File.ReadAllBytes(metaPath));
                    File.Delete(metaPath);

                    if (this.downloadMetaData == null)
                    {
                        // A failed parse is reported as an ordinary download error, so the user
                        // gets the same Retry/Cancel prompt.
                        AsyncCompletedEventArgs parseError = new AsyncCompletedEventArgs(new InvalidDataException("Download meta does not parse."), false, null);
                        this.BeginInvoke(new MethodInvoker(delegate() { OnDownloadComplete(parseError, metaPath); }));
                        return;
                    }

                    // Replacing the field here makes QueryCancel target the installer download
                    // from this point on.
                    this.webClient = new WebClient();

                    this.webClient.DownloadFileCompleted += delegate(object oo, AsyncCompletedEventArgs ee)
                    {
                        if (!ee.Cancelled)
                            this.BeginInvoke(new MethodInvoker(delegate { OnDownloadComplete(ee, installerPath); }));
                    };
                    this.webClient.DownloadProgressChanged += delegate(object oo, DownloadProgressChangedEventArgs ee)
                    {
                        this.BeginInvoke(new MethodInvoker(delegate { OnDownloadProgressChanged(ee); }));
                    };

                    try
                    {
                        webClient.DownloadFileAsync(this.vncServer.GetInstallerDownloadLink(this.downloadMetaData), installerPath);
                    }
                    catch (WebException err)
                    {
                        // A WebException thrown while starting the download is wrapped as an
                        // asynchronous error, so OnDownloadComplete handles it like a failed
                        // transfer.
                        this.BeginInvoke(new MethodInvoker(delegate { OnDownloadComplete(new AsyncCompletedEventArgs(err, false, null), metaPath); }));
                    }
                }
            };

            try
            {
                webClient.DownloadFileAsync(new Uri(this.vncServer.DownloadMetaUrl), metaPath);
            } catch (WebException err)
            {
                // Wrapped in the same way as a failed transfer. On error OnDownloadComplete
                // ignores the path, so which temporary path is passed makes no difference.
                this.BeginInvoke(new MethodInvoker(delegate { OnDownloadComplete(new AsyncCompletedEventArgs(err, false, null), installerPath); }));
            }
        }

        private void StartInstall(String filePath)
        {
            this.statusText.Text = Resources.StringStatusInstalling;

            // Hashing the file and waiting for the installer both block, so they run on the thread
            // pool and the page stays responsive.
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate { BackgroundInstallAndConfig(filePath); }));
        }

        private void StartDownload()
        {
            // A new client is created for each attempt, and BackgroundDownload attaches the
            // metadata completion handler to this instance.
            this.webClient = new WebClient();
            this.EnableCancelButton(true);
            // Navigation buttons stay off while work is running; OnConfigDone turns Next back on.
            this.SetWizardButtons(WizardButtons.None);
            if (this.showUpdatingMessage)
                this.statusText.Text = Resources.StringStatusDownloadingUpdate;
            else
                this.statusText.Text = Resources.StringStatusDownloading;
            this.downloadProgressBar.Maximum = 100;
            this.downloadProgressBar.Value = 0;

            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate { BackgroundDownload(); }));
        }

        /// <summary>
        /// Each activation of the page starts a new download sequence from the metadata step.
        /// </summary>
        private void VncDownloadPage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            StartDownload();
        }

        /// <summary>
        /// The current download is aborted only when the confirmation returns true. This handler
        /// does not stop an installation that is already running in the background.
        /// </summary>
        private void VncDownloadPage_QueryCancel(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (PageCommon.ConfirmCancelDialog(this.GetWizard(), e))
            {
                this.webClient.CancelAsync();
            }
        }

        //*** BOILER PLATE ***

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.statusText = new System.Windows.Forms.Label();
            this.downloadProgressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // Banner Area
            // 
            this.Banner.Subtitle = "Downloading and configuring VNC server";
            this.Banner.Title = "Jump Desktop";
            // 
            // statusText
            // 
            this.statusText.AutoSize = true;
            this.statusText.Location = new System.Drawing.Point(33, 120);
            this.statusText.Name = "statusText";
            this.statusText.Size = new System.Drawing.Size(100, 13);
            this.statusText.TabIndex = 1;
            this.statusText.Text = "                               ";
            // 
            // downloadProgressBar
            // 
            this.downloadProgressBar.Location = new System.Drawing.Point(36, 136);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(385, 26);
            this.downloadProgressBar.TabIndex = 1;

            this.Controls.Add(this.downloadProgressBar);
            this.Controls.Add(this.statusText);
            this.Name = "VncDownloadPage";
            this.QueryCancel += new CancelEventHandler(VncDownloadPage_QueryCancel);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.VncDownloadPage_SetActive);
            this.Controls.SetChildIndex(this.statusText, 0);
            this.Controls.SetChildIndex(this.downloadProgressBar, 0);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

    internal enum ConfigSteps
    {
        PreStartWait,
        CheckRequirements,
        RdpConfig,
        NetworkConfig,
        Finish
    }
}
