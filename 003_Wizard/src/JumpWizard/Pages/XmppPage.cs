using System;
using Wizard.UI;
using JumpWizard.Properties;

namespace JumpWizard.Pages
{
   /// <summary>
   /// Tells the user that the host service takes it from here, with the settings saved so far.
   /// </summary>
   public class XmppPage : InternalWizardPage
   {
      private System.Windows.Forms.Label infoLabel;

      public XmppPage()
      {
         InitializeComponent();
      }

      private void InitializeComponent()
      {
         this.infoLabel = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // Banner
         // 
         this.Banner.Subtitle = "Connect this computer to your account";
         this.Banner.Title = Resources.StringTitle;
         // 
         // infoLabel
         // 
         this.infoLabel.Location = new System.Drawing.Point( 33, 100 );
         this.infoLabel.Name = "infoLabel";
         this.infoLabel.Size = new System.Drawing.Size( 400, 60 );
         this.infoLabel.Text = "The host service offers this computer to your account with the settings saved by this setup. Click Next to finish.";
         // 
         // XmppPage
         // 
         this.Controls.Add( this.infoLabel );
         this.Name = "XmppPage";
         this.SetActive += new System.ComponentModel.CancelEventHandler( this.XmppPage_SetActive );
         this.QueryCancel += new System.ComponentModel.CancelEventHandler( this.XmppPage_QueryCancel );
         this.ResumeLayout( false );
      }

      private void XmppPage_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
      {
         SetWizardButtons( WizardButtons.Next );
      }

      private void XmppPage_QueryCancel( object sender, System.ComponentModel.CancelEventArgs e )
      {
         PageCommon.ConfirmCancelDialog( GetWizard(), e );
      }
   }
}
