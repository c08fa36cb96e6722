/*
 * A wizard page that finds or sets up a VNC server before the remaining wizard pages are chosen.
 * Activating it shows a status pane, disables the buttons and starts a background thread. That
 * thread checks whether the TightVnc server is installed, starts its service and reloads it if
 * needed, and records its port only if the server is listening there. It then hands control back
 * to the UI thread. If nothing was found, the page shows two choices: automatic download or a
 * custom port. If a server was found, the page fetches download metadata, waits at least three
 * seconds and presses Next by itself. The Next handler writes the VNC settings to the shared
 * config and appends the following pages to the wizard according to the path taken.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using Wizard.UI;
using JumpWizard;
using JumpCommon;

namespace JumpWizard.Pages
{
   /// <summary>
   /// Summary description for VncSetupPage.
   /// </summary>
   public class VncSetupPage : InternalWizardPage
   {
      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.PictureBox statusPictureBox;
      private System.Windows.Forms.Panel lookingPanel;
      private System.Windows.Forms.Label statusLabel;
      private System.Windows.Forms.Panel textPanel;
      private System.Windows.Forms.DomainUpDown customPortDomain;
      private System.Windows.Forms.RadioButton customRadio;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.Label autoDescLabel;
      private System.Windows.Forms.RadioButton autoRadio;
      private System.Windows.Forms.Label label3;
      private System.Windows.Forms.Panel customPanel;
      private System.Windows.Forms.Panel autoPanel;
      private System.Windows.Forms.Label label4;
      private System.Windows.Forms.BindingSource sharedConfigBindingSource;

      // internal state variables
      int mTightVncListeningPort;
      /// <summary>
      /// Helper shared by the scan thread, the metadata thread and the Next handler, and handed on
      /// to the pages that follow.
      /// </summary>
      TightVnc mTightVnc;
      /// <summary>
      /// Stays null if the metadata download or parse throws, and then the found-server path never
      /// routes to the update page.
      /// </summary>
      IVncServerDownloadMeta mDownloadMeta;

      /// <summary> 
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         if( disposing )
         {
            if (components != null) 
            {
               components.Dispose();
            }
         }
         base.Dispose( disposing );
      }

      #region Windows Form Designer generated code
      /// <summary> 
      /// Required method for Designer support - do not modify 
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
          this.components = new System.ComponentModel.Container();
          System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VncSetupPage));
          this.statusPictureBox = new System.Windows.Forms.PictureBox();
          this.lookingPanel = new System.Windows.Forms.Panel();
          this.statusLabel = new System.Windows.Forms.Label();
          this.textPanel = new System.Windows.Forms.Panel();
          this.customPanel = new System.Windows.Forms.Panel();
          this.label3 = new System.Windows.Forms.Label();
          this.customRadio = new System.Windows.Forms.RadioButton();
          this.customPortDomain = new System.Windows.Forms.DomainUpDown();
          this.autoPanel = new System.Windows.Forms.Panel();
          this.label4 = new System.Windows.Forms.Label();
          this.autoRadio = new System.Windows.Forms.RadioButton();
          this.autoDescLabel = new System.Windows.Forms.Label();
          this.label2 = new System.Windows.Forms.Label();
          this.sharedConfigBindingSource = new System.Windows.Forms.BindingSource(this.components);
          ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).BeginInit();
          this.lookingPanel.SuspendLayout();
          this.textPanel.SuspendLayout();
          this.customPanel.SuspendLayout();
          this.autoPanel.SuspendLayout();
          ((System.ComponentModel.ISupportInitialize)(this.sharedConfigBindingSource)).BeginInit();
          this.SuspendLayout();
          // 
          // Banner
          // 
          this.Banner.Subtitle = "Setup a VNC server";
          this.Banner.Title = "Jump Desktop";
          // 
          // statusPictureBox
          // 
          this.statusPictureBox.BackColor = System.Drawing.Color.Transparent;
          this.statusPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("statusPictureBox.Image")));
          this.statusPictureBox.Location = new System.Drawing.Point(70, 112);
          this.statusPictureBox.Name = "statusPictureBox";
          this.statusPictureBox.Size = new System.Drawing.Size(17, 14);
          this.statusPictureBox.TabIndex = 0;
          this.statusPictureBox.TabStop = false;
          // 
          // lookingPanel
          // 
          this.lookingPanel.BackColor = System.Drawing.Color.Transparent;
          this.lookingPanel.Controls.Add(this.statusLabel);
          this.lookingPanel.Controls.Add(this.statusPictureBox);
          this.lookingPanel.Location = new System.Drawing.Point(68, 63);
          this.lookingPanel.Name = "lookingPanel";
          this.lookingPanel.Size = new System.Drawing.Size(333, 281);
          this.lookingPanel.TabIndex = 1;
          // 
          // statusLabel
          // 
          this.statusLabel.AutoSize = true;
          this.statusLabel.BackColor = System.Drawing.Color.Transparent;
          this.statusLabel.Location = new System.Drawing.Point(88, 112);
          this.statusLabel.Name = "statusLabel";
          this.statusLabel.Size = new System.Drawing.Size(156, 13);
          this.statusLabel.TabIndex = 1;
          this.statusLabel.Text = "Looking for Tight VNC server ...";
          // 
          // textPanel
          // 
          this.textPanel.Controls.Add(this.customPanel);
          this.textPanel.Controls.Add(this.autoPanel);
          this.textPanel.Controls.Add(this.label2);
          this.textPanel.Location = new System.Drawing.Point(0, 63);
          this.textPanel.Name = "textPanel";
          this.textPanel.Size = new System.Drawing.Size(465, 287);
          this.textPanel.TabIndex = 2;
          // 
          // customPanel
          // 
          this.customPanel.Controls.Add(this.label3);
          this.customPanel.Controls.Add(this.customRadio);
          this.customPanel.Controls.Add(this.customPortDomain);
          this.customPanel.Location = new System.Drawing.Point(32, 142);
          this.customPanel.Name = "customPanel";
          this.customPanel.Size = new System.Drawing.Size(388, 70);
          this.customPanel.TabIndex = 11;
          this.customPanel.Click += new System.EventHandler(this.customPanel_Click);
          // 
          // label3
          // 
          this.label3.AutoSize = true;
          this.label3.Location = new System.Drawing.Point(26, 25);
          this.label3.Name = "label3";
          this.label3.Size = new System.Drawing.Size(249, 13);
          this.label3.TabIndex = 9;
          this.label3.Text = "Select this if you\'ve manually installed a VNC server";
          // 
          // customRadio
          // 
          this.customRadio.AutoSize = true;
          this.customRadio.Location = new System.Drawing.Point(5, 3);
          this.customRadio.Name = "customRadio";
          this.customRadio.Size = new System.Drawing.Size(201, 17);
          this.customRadio.TabIndex = 4;
          this.customRadio.TabStop = true;
          this.customRadio.Text = "I have a VNC server listening on port:";
          this.customRadio.UseVisualStyleBackColor = true;
          this.customRadio.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
          // 
          // customPortDomain
          // 
          this.customPortDomain.Location = new System.Drawing.Point(205, 2);
          this.customPortDomain.Name = "customPortDomain";
          this.customPortDomain.Size = new System.Drawing.Size(53, 20);
          this.customPortDomain.TabIndex = 3;
          this.customPortDomain.Text = "5900";
          // 
          // autoPanel
          // 
          this.autoPanel.Controls.Add(this.label4);
          this.autoPanel.Controls.Add(this.autoRadio);
          this.autoPanel.Controls.Add(this.autoDescLabel);
          this.autoPanel.Location = new System.Drawing.Point(32, 55);
          this.autoPanel.Name = "autoPanel";
          this.autoPanel.Size = new System.Drawing.Size(388, 70);
          this.autoPanel.TabIndex = 10;
          this.autoPanel.Click += new System.EventHandler(this.autoPanel_Click);
          // 
          // label4
          // 
          this.label4.AutoSize = true;
          this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
          this.label4.Location = new System.Drawing.Point(251, 5);
          this.label4.Name = "label4";
          this.label4.Size = new System.Drawing.Size(98, 13);
          this.label4.TabIndex = 8;
          this.label4.Text = "(Recommended)";
          // 
          // autoRadio
          // 
          this.autoRadio.AutoSize = true;
          this.autoRadio.Location = new System.Drawing.Point(5, 3);
          this.autoRadio.Name = "autoRadio";
          this.autoRadio.Size = new System.Drawing.Size(252, 17);
          this.autoRadio.TabIndex = 6;
          this.autoRadio.TabStop = true;
          this.autoRadio.Text = "Automatically download and install a VNC server";
          this.autoRadio.UseVisualStyleBackColor = true;
          this.autoRadio.CheckedChanged += new System.EventHandler(this.RadioButton_CheckedChanged);
          // 
          // autoDescLabel
          // 
          this.autoDescLabel.AutoSize = true;
          this.autoDescLabel.Location = new System.Drawing.Point(26, 23);
          this.autoDescLabel.Name = "autoDescLabel";
          this.autoDescLabel.Size = new System.Drawing.Size(33, 13);
          this.autoDescLabel.TabIndex = 7;
          this.autoDescLabel.Text = "name";
          // 
          // label2
          // 
          this.label2.AutoSize = true;
          this.label2.Location = new System.Drawing.Point(17, 21);
          this.label2.Name = "label2";
          this.label2.Size = new System.Drawing.Size(323, 13);
          this.label2.TabIndex = 5;
          this.label2.Text = "Select recommended option for one-click installation of VNC Server";
          // 
          // sharedConfigBindingSource
          // 
          this.sharedConfigBindingSource.DataSource = typeof(Jumpcord.SharedConfig);
          // 
          // VncSetupPage
          // 
          this.Controls.Add(this.textPanel);
          this.Controls.Add(this.lookingPanel);
          this.Name = "VncSetupPage";
          this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.VncSetupPage_WizardNext);
          this.SetActive += new System.ComponentModel.CancelEventHandler(this.VncSetupPage_SetActive);
          this.Controls.SetChildIndex(this.lookingPanel, 0);
          this.Controls.SetChildIndex(this.Banner, 0);
          this.Controls.SetChildIndex(this.textPanel, 0);
          ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).EndInit();
          this.lookingPanel.ResumeLayout(false);
          this.lookingPanel.PerformLayout();
          this.textPanel.ResumeLayout(false);
          this.textPanel.PerformLayout();
          this.customPanel.ResumeLayout(false);
          this.customPanel.PerformLayout();
          this.autoPanel.ResumeLayout(false);
          this.autoPanel.PerformLayout();
          ((System.ComponentModel.ISupportInitialize)(this.sharedConfigBindingSource)).EndInit();
          this.ResumeLayout(false);

      }
      #endregion

      /// <summary>
      /// Constructor
      /// </summary>
      public VncSetupPage()
      {
         InitializeComponent();
         mTightVnc = new TightVnc();
         // -1 stands for "no listening server"; the scan overwrites it only on success, and the
         // Next handler treats any value above zero as the found-server path.
         mTightVncListeningPort = -1;
      }

      /// <summary>
      /// Updates the shared config to use VNC on specified port.
      /// </summary>
      /// <param name="onPort">loopback port the VNC server listens on</param>
      public static void EnableVncAndSetLoopbackPort( int onPort )
      {
         // The loaded config is modified in place; nothing is written until Save, so a throw
         // before it leaves the stored settings untouched.
         Jumpcord.SharedConfig config = Jumpcord.ServicesHost.GetServiceHost( false ).GetConfig();

         config.VncEnabled = true;
         config.VncPort = onPort;

         config.Save();
      }

      #region keeping the UI in sync
      private void ScanForTightVncServerDone()
      {
         // Reached both when the server is not installed and when it is installed but not
         // listening.
         if ( mTightVncListeningPort < 0 )
         {
            // no running server found, present the install options
            textPanel.Show();
            lookingPanel.Hide();

            // Setting this fires RadioButton_CheckedChanged, which unchecks the custom option and
            // highlights the automatic panel.
            autoRadio.Checked = true;
            autoDescLabel.Text = String.Format( Properties.Resources.StringDownloadStepFormatString, mTightVnc.FriendlyName );

            SetWizardButtons( WizardButtons.Back | WizardButtons.Next );
         }
         else
         {
            statusLabel.Text = String.Format( Properties.Resources.StringStatusFoundVncServerFormatString );

            // lets proceed automatically, after a 3 seconds delay
            ThreadStart downloadMeta = delegate()
            {
               DateTime downloadMetaBegin = DateTime.Now;

               // sync get the meta data by downloading from url
               try
               {
                  // Every exception is swallowed here, so a network or parse failure still leads
                  // to the automatic Next press, just without update information.
                  mDownloadMeta = mTightVnc.ParseDownloadMeta( new System.Net.WebClient().DownloadData( mTightVnc.DownloadMetaUrl ) );
               }
               catch ( Exception )
               {
               }

               // guarantee at least 3 seconds of download time
               double downloadMetaSeconds = DateTime.Now.Subtract( downloadMetaBegin ).TotalSeconds;
               // Pads the wait to three seconds in total; for example, a download taking 1.2
               // seconds is followed by a sleep of (3.0 − 1.2) × 1000 = 1800 ms.
               if ( downloadMetaSeconds < 3.0 )
               {
                  Thread.Sleep( (int) ( ( 3.0 - downloadMetaSeconds ) * 1000.0 ) );
               }

               // we're done guarateeing, show next button
               if ( !this.IsDisposed )
               {
                  // This runs on the worker thread, so the button changes are marshalled to the UI
                  // thread; the IsDisposed check skips this when the page has already been torn
                  // down.
                  this.BeginInvoke( ( MethodInvoker ) delegate()
                  {
                     SetWizardButtons( WizardButtons.Next );
                     // Pressing Next raises VncSetupPage_WizardNext, which sees the recorded port
                     // and takes the found-server branch.
                     GetWizard().PressButton( WizardButtons.Next );
                  } );
               }
            };

            // The metadata download and the delay run off the UI thread so the status pane keeps
            // repainting.
            new Thread(downloadMeta).Start();
         }
      }
      #endregion
             
      #region wizard events
      private void VncSetupPage_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
      {
         // reset UI pane setup
         textPanel.Hide();
         // Each activation starts again from the status pane, even after the user has already seen
         // the choices.
         lookingPanel.Show();

         // The scan sleeps for several seconds, so it must not run on the UI thread.
         new Thread( delegate()
         {
            RdpSetupPage.DoGenralConfig();
            IsTightVncAvailable();
         } ).Start();

         // All buttons stay off until ScanForTightVncServerDone enables them or presses Next
         // itself.
         SetWizardButtons( WizardButtons.None );
      }

      private void VncSetupPage_WizardNext( object sender, WizardPageEventArgs e )
      {
         WizardPage nextPage = null;

         // A found server takes precedence over whatever the radio buttons show.
         if ( mTightVncListeningPort > 0 )
         {
            // if this is true, then subsequent chain will require a "continue" on
            // download page
            bool requiresUpdate = false;

            if ( mDownloadMeta != null )
            {
               requiresUpdate = mTightVnc.RequiresUpdate( mDownloadMeta );
            }

            // A failure to save the config is ignored, and the server is still configured and the
            // next pages are still added.
            try
            {
               // assume loopback for now
               EnableVncAndSetLoopbackPort( mTightVncListeningPort );
            }
            catch ( Exception )
            {
            }

            mTightVnc.ConfigureServer();

            // Both branches append the same XmppPage and FinishPage and differ only in the first
            // page that follows.
            if ( requiresUpdate )
            {
               nextPage = new VncDownloadPage( mTightVnc, requiresUpdate );
               GetWizard().Pages.Add( nextPage );

               GetWizard().Pages.Add( new XmppPage() );
               GetWizard().Pages.Add( new FinishPage() );
            }
            else
            {
               nextPage = new VncPasswordPage( mTightVnc );
               GetWizard().Pages.Add( nextPage );

               GetWizard().Pages.Add( new XmppPage() );
               GetWizard().Pages.Add( new FinishPage() );
            }
         }

         // custom port
         else if ( customRadio.Checked )
         {
            try
            {
               // assume loopback for now
               EnableVncAndSetLoopbackPort( Int32.Parse( customPortDomain.Text ) );
            }
            catch ( FormatException )
            {
               // Not a number: nothing is saved and the page stays for another try.
               MessageBox.Show( GetWizard(), Properties.Resources.StringBadPortMessage, Properties.Resources.StringTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
               e.Cancel = true;
               return;
            }

            // A manually installed server skips both the password page and the download page.
            nextPage = new XmppPage();
            GetWizard().Pages.Add( nextPage );
            GetWizard().Pages.Add( new FinishPage() );
         }

         // automatic
         else if ( autoRadio.Checked )
         {
            // Page order becomes password, download, Xmpp, finish; the download page is given the
            // password page instance.
            VncPasswordPage vncPassword = new VncPasswordPage();
            nextPage = vncPassword;
            GetWizard().Pages.Add( vncPassword );
            GetWizard().Pages.Add( new VncDownloadPage( mTightVnc, vncPassword ) );
            GetWizard().Pages.Add( new XmppPage() );
            GetWizard().Pages.Add( new FinishPage() );
         }

         // The wizard is told which page comes next by that page's Name string.
         e.NewPage = nextPage.Name;
      }

      private void serverLink_MouseClick( object sender, System.Windows.Forms.MouseEventArgs e )
      {
         System.Diagnostics.Process.Start( ( ( LinkLabel ) sender ).Text );
      }
      #endregion

      #region UI events
      // panel radiobutton mixer
      private void RadioButton_CheckedChanged( object sender, EventArgs e )
      {
         // Only the button that became checked acts, so the event raised when the other button is
         // unchecked does nothing.
         if ( ( ( RadioButton ) sender ).Checked )
         {
            if ( sender == autoRadio )
            {
               customRadio.Checked = false;
               autoPanel.BackColor = SystemColors.GradientActiveCaption;
               customPanel.BackColor = Color.Transparent;
            }
            else
            {
               autoRadio.Checked = false;
               autoPanel.BackColor = Color.Transparent;
               customPanel.BackColor = SystemColors.GradientActiveCaption;
            }
         }
      }

      /// <summary>
      /// A click anywhere on the panel selects its radio button, and that updates the highlighting.
      /// </summary>
      private void autoPanel_Click( object sender, System.EventArgs e )
      {
         this.autoRadio.Checked = true;
      }

      private void customPanel_Click( object sender, System.EventArgs e )
      {
         this.customRadio.Checked = true;
      }
      #endregion

      #region VNC server setup

      private void IsTightVncAvailable()
      {
         if (mTightVnc.IsInstalled())
         {
             if (!Win32API.IsServiceRunning(mTightVnc.ServiceName))
             {
                 // start service
                 Win32API.StartService(mTightVnc.ServiceName);

                 // give service 3 seconds to start up
                 Thread.Sleep(3000);
             }

             // Runs whether the service was already up or was just started.
             mTightVnc.ReloadServer();

             // give server 3 seconds to start up
             Thread.Sleep(3000);

             // look for server until it comes up listening on port
             if (VncTools.BlockingIsVncServerListening(mTightVnc.GetServerPort()))
             {
                 // The port is recorded only when the server is reported as listening on it;
                 // otherwise the field stays at -1.
                 mTightVncListeningPort = mTightVnc.GetServerPort();
             }
         }
         else
         {
             // if the server service is not installed, there is no need to
             // search its port, give the GUI sufficient time to delay ...
             Thread.Sleep(3000);
         }

         if (!this.IsDisposed)
         {
             // The result is handed to the UI thread, and nothing is posted once the page is
             // disposed.
             this.BeginInvoke( new MethodInvoker( ScanForTightVncServerDone ) );
         }
      }
      #endregion
   }
}
