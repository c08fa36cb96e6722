using System;
using System.Windows.Forms;
using Wizard.UI;
using JumpWizard.Pages;

namespace JumpWizard
{
   static class Program
   {
      /// <summary>
      /// The setup starts on the VNC setup page, which adds the pages that follow it.
      /// </summary>
      [STAThread]
      static void Main()
      {
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault( false );

         WizardForm wizard = new WizardForm();
         wizard.Text = Properties.Resources.StringTitle;
         wizard.Pages.Add( new VncSetupPage() );
         Application.Run( wizard );
      }
   }
}
