/*
 * Ends the wizard with a status chosen by Cancelled, which is read each time the page becomes
 * active.
 */
using System;
using Wizard.UI;
using JumpWizard.Properties;

namespace JumpWizard.Pages
{
   /// <summary>
   /// The last page: says that setup finished, or that it was cancelled.
   /// </summary>
   public class FinishPage : ExternalWizardPage
   {
      private System.Windows.Forms.Label titleLabel;
      private System.Windows.Forms.Label statusLabel;

      /// <summary>
      /// Set when the page is reached through PageCommon.CancelAndGotoFinishPage.
      /// </summary>
      internal bool Cancelled;

      public FinishPage()
      {
         InitializeComponent();
      }

      private void InitializeComponent()
      {
         this.titleLabel = new System.Windows.Forms.Label();
         this.statusLabel = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // Sidebar
         // 
         this.Sidebar.BackgroundImage = Resources.Sidebar;
         // 
         // titleLabel
         // 
         this.titleLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold );
         this.titleLabel.Location = new System.Drawing.Point( 180, 20 );
         this.titleLabel.Name = "titleLabel";
         this.titleLabel.Size = new System.Drawing.Size( 270, 24 );
         this.titleLabel.Text = Resources.StringTitle;
         // 
         // statusLabel
         // 
         this.statusLabel.Location = new System.Drawing.Point( 180, 60 );
         this.statusLabel.Name = "statusLabel";
         this.statusLabel.Size = new System.Drawing.Size( 270, 80 );
         // 
         // FinishPage
         // 
         this.Controls.Add( this.titleLabel );
         this.Controls.Add( this.statusLabel );
         this.Name = "FinishPage";
         this.SetActive += new System.ComponentModel.CancelEventHandler( this.FinishPage_SetActive );
         this.ResumeLayout( false );
      }

      /// <summary>
      /// Cancelled must be set before the page is activated, as CancelAndGotoFinishPage does. Only
      /// Finish stays enabled, and Cancel is disabled.
      /// </summary>
      private void FinishPage_SetActive( object sender, System.ComponentModel.CancelEventArgs e )
      {
         statusLabel.Text = Cancelled ? Resources.StringStatusFinishedCancelled : Resources.StringStatusFinishedOkay;
         SetWizardButtons( WizardButtons.Finish );
         EnableCancelButton( false );
      }
   }
}
