using System.IO;
using JumpCommon;

namespace JumpWizard.Pages
{
   /// <summary>
   /// The machine settings every setup needs, whichever VNC server it ends with.
   /// </summary>
   public static class RdpSetupPage
   {
      /// <summary>
      /// Lets the viewer, JumpWinClient.exe in the wizard's folder, through the firewall.
      /// </summary>
      public static void DoGenralConfig()
      {
         string viewerPath = Path.Combine( Path.GetDirectoryName( typeof( RdpSetupPage ).Assembly.Location ), "JumpWinClient.exe" );
         Win32API.FirewallAddAuthorizedApp( Properties.Resources.StringViewerFirewallName, viewerPath );
      }
   }
}
