/*
 * Launches the vncviewer.exe that sits beside the running assembly and points it at a host and
 * port, routing the connection through a local SSL tunnel when the contact carries a certificate
 * SHA-1. StartProcess chooses the port that will be used, and StartProcessUsingUVNC starts the
 * viewer with its exit event hooked. When the viewer exits, the override clears the process and
 * the base handler stops the tunnel and raises OnCloseConnection. Contact must be set before
 * StartProcess, because its CertSha1 is read first.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using JumpWinClient;
using JumpWinClient.DataProtectionClasses;
using JumpCommon;

namespace JumpWinClient.ConnectionClasses
{
    public class VNCConnection : ConnectionInstance
    {
        private string c_VNCService = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\vncviewer.exe";

        public VNCConnection() : base()
        {}

        public override void StartProcess(string ipAddress, uint port)
        {
           if (!string.IsNullOrEmpty(Contact.CertSha1))
           {
              m_sslTunnel = new SslTunnelClient((int)port, Contact.CertSha1);
              // From here on the viewer connects to the port that Start returns, not to the port
              // that was passed in.
              port = (uint)m_sslTunnel.Start();
           }

            StartProcessUsingUVNC(ipAddress, port);
        }

        private void StartProcessUsingUVNC(string ipAddress, uint port)
        {
            try
            {
                string host = ipAddress == null ? null
                    : new string(ipAddress.Where(ch => !char.IsWhiteSpace(ch) && ch != '"').ToArray());

                m_process = new Process();
                // Without this, the Exited handler below would never run.
                ProcessInstance.EnableRaisingEvents = true;
                ProcessInstance.StartInfo.FileName = c_VNCService;
                ProcessInstance.StartInfo.Arguments = String.Format("-disablesponsor {0}:{1}", host, port);
                ProcessInstance.Exited += UserManualExitEventHandler;

                // On a false result, the base cleanup closes the process and also stops any tunnel
                // that was started.
                if (!ProcessInstance.Start())
                {
                    CloseProcessOnApplicationExit();
                }
                else
                {
                    UpdateUIOnConnect();
                }
            }
            catch (InvalidOperationException e)
            {
                Utility.Logging.Log("No file name was specified in the Process component. " + e.Message, 
                    "StartProcess()");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Utility.Logging.Log("There was an error in opening the associated file. " + e.Message,
                     "StartProcess()");
            }
        }

        public override IntPtr ReturnProcessHandle()
        {
            if (ProcessInstance != null)
            {
                // The window is looked up again on every call while the process exists; otherwise
                // the last cached handle is returned.
                m_Handle = Win32API.SearchForWindow(ProcessInstance.Id);
            }

            return m_Handle;            
        }

        public override void UserManualExitEventHandler(object sender, EventArgs e)
        {
            // Once this is cleared, a later CloseProcessOnApplicationExit skips Kill and Close for
            // this viewer.
            ProcessInstance = null;
            base.UserManualExitEventHandler(sender, e);
        }
    }
}
