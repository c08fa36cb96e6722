/*
 * Takes the VNC password on Next after checking that it isn't empty and that both boxes match;
 * otherwise it shows a message and keeps the page open. The accepted text is kept for Password.
 * When the page was built with a server, the text is set on that server at once. Cancel asks for
 * confirmation first.
 */
using System;
using System.Windows.Forms;
using Wizard.UI;
using JumpCommon;
using JumpWizard.Properties;

namespace JumpWizard.Pages
{
   /// <summary>
   /// Asks for the VNC server's password twice. Without a server the download page reads
   /// Password after its install; with one, Next sets the password on it.
   /// </summary>
   public class VncPasswordPage : InternalWizardPage
   {
      private System.Windows.Forms.Label introLabel;
      private System.Windows.Forms.Label passwordLabel;
      private System.Windows.Forms.TextBox passwordBox;
      private System.Windows.Forms.Label confirmLabel;
      private System.Windows.Forms.TextBox confirmBox;

      IVncServer mVncServer;
      string mPassword;

      public VncPasswordPage()
      {
         InitializeComponent();
      }

      /// <summary>
      /// With a null server, the password is only kept in Password.
      /// </summary>
      public VncPasswordPage( IVncServer vncServer ) : this()
      {
         mVncServer = vncServer;
      }

      /// <summary>
      /// The password taken on Next.
      /// </summary>
      public string Password
      {
         get { return mPassword; }
      }

      private void InitializeComponent()
      {
         this.introLabel = new System.Windows.Forms.Label();
         this.passwordLabel = new System.Windows.Forms.Label();
         this.passwordBox = new System.Windows.Forms.TextBox();
         this.confirmLabel = new System.Windows.Forms.Label();
         this.confirmBox = new System.Windows.Forms.TextBox();
         this.SuspendLayout();
         // 
         // Banner
         // 
         this.Banner.Subtitle = "Choose a password for the VNC server";
         this.Banner.Title = Resources.StringTitle;
         // 
         // introLabel
         // 
         this.introLabel.Location = new System.Drawing.Point( 33, 84 );
         this.introLabel.Name = "introLabel";
         this.introLabel.Size = new System.Drawing.Size( 400, 30 );
         this.introLabel.Text = "Remote connections to this computer's VNC server will need this password.";
         // 
         // passwordLabel
         // 
         this.passwordLabel.AutoSize = true;
         this.passwordLabel.Location = new System.Drawing.Point( 33, 127 );
         this.passwordLabel.Name = "passwordLabel";
         this.passwordLabel.Size = new System.Drawing.Size( 110, 13 );
         this.passwordLabel.Text = "Password:";
         // 
         // passwordBox
         // 
         this.passwordBox.Location = new System.Drawing.Point( 150, 124 );
         this.passwordBox.Name = "passwordBox";
         this.passwordBox.Size = new System.Drawing.Size( 160, 20 );
         this.passwordBox.TabIndex = 1;
         this.passwordBox.UseSystemPasswordChar = true;
         // 
         // confirmLabel
         // 
         this.confirmLabel.AutoSize = true;
         this.confirmLabel.Location = new System.Drawing.Point( 33, 157 );
         this.confirmLabel.Name = "confirmLabel";
         this.confirmLabel.Size = new System.Drawing.Size( 110, 13 );
         this.confirmLabel.Text = "Confirm password:";
         // 
         // confirmBox
         // 
         this.confirmBox.Location = new System.Drawing.Point( 150, 154 );
         this.confirmBox.Name = "confirmBox";
         this.confirmBox.Size = new System.Drawing.Size( 160, 20 );
         this.confirmBox.TabIndex = 2;
         this.confirmBox.UseSystemPasswordChar = true;
         // 
         // VncPasswordPage
         // 
         this.Controls.Add( this.introLabel );
         this.Controls.Add( this.passwordLabel );
         this.Controls.Add( this.passwordBox );
         this.Controls.Add( this.confirmLabel );
         this.Controls.Add( this.confirmBox );
         this.Name = "VncPasswordPage";
         this.SetActive += new System.ComponentModel.CancelEventHandler( this.VncPasswordPage_SetActive );
         this.WizardNext += new WizardPageEventHandler( this.VncPasswordPage_WizardNext );
         this.QueryCancel += new System.ComponentModel.CancelEventHandler( this.VncPasswordPage_QueryCancel );
         this.ResumeLayout( false );
         this.PerformLayout();
      }

      private void VncPasswordPage_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
      {
         SetWizardButtons( WizardButtons.Back | WizardButtons.Next );
      }

      /// <summary>
      /// The empty check comes first, so two empty boxes give the zero-length message, not the
      /// mismatch one. e.Cancel keeps the wizard on this page.
      /// </summary>
      private void VncPasswordPage_WizardNext( object sender, WizardPageEventArgs e )
      {
         string refusal = null;

         if ( passwordBox.Text.Length == 0 )
         {
            refusal = Resources.StringVncPasswordZeroLength;
         }
         else if ( passwordBox.Text != confirmBox.Text )
         {
            refusal = Resources.StringVncPasswordMismatch;
         }

         if ( refusal != null )
         {
            MessageBox.Show( GetWizard(), refusal, Resources.StringTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation );
            e.Cancel = true;
            return;
         }

         // Password stays null until a Next passes both checks.
         mPassword = passwordBox.Text;

         // a server that is already there gets the password now
         if ( mVncServer != null )
         {
            mVncServer.SetPassword( mPassword );
         }
      }

      /// <summary>
      /// The result isn't used: a No answer sets e.Cancel and the wizard stays open.
      /// </summary>
      private void VncPasswordPage_QueryCancel( object sender, System.ComponentModel.CancelEventArgs e )
      {
         PageCommon.ConfirmCancelDialog( GetWizard(), e );
      }
   }
}
