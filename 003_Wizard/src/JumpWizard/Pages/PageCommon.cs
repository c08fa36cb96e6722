using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;
using JumpWizard.Properties;

namespace JumpWizard.Pages
{
   /// <summary>
   /// What several pages do alike: confirming a cancel and ending on the finish page.
   /// </summary>
   public static class PageCommon
   {
      /// <summary>
      /// Asks whether to cancel setup; on No the cancel is called off through e.Cancel.
      /// </summary>
      /// <returns>true when the user confirmed</returns>
      public static bool ConfirmCancelDialog( WizardForm wizard, CancelEventArgs e )
      {
         bool confirmed = ( MessageBox.Show( wizard, Resources.StringConfirmWizardCancel, Resources.StringTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes );
         e.Cancel = !confirmed;
         return confirmed;
      }

      /// <summary>
      /// Shows the finish page, the one added last, as cancelled.
      /// </summary>
      public static void CancelAndGotoFinishPage( WizardForm wizard )
      {
         for ( int index = wizard.Pages.Count - 1; index >= 0; index-- )
         {
            FinishPage finishPage = wizard.Pages[ index ] as FinishPage;
            if ( finishPage != null )
            {
               finishPage.Cancelled = true;
               wizard.SetActivePage( finishPage.Name );
               return;
            }
         }
      }
   }
}
