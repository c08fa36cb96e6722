using System;
using System.ComponentModel;
using System.Diagnostics;
using JumpWinClient.Utility;
using JumpCommon;

namespace JumpWinClient.ConnectionClasses
{
    /// <summary>
    /// Class that implements Remote Desktop Protocol (RDP) sub-class of 
    /// the Connection Instance. Will handle all aspects of interaction with
    /// the local machine to get RDP up and operational. 
    /// </summary>
    public class RDPConnection : ConnectionInstance
    {
        /// <summary>
        /// The path of the executable required to start 
        /// an RDP connection.
        /// </summary>
        string c_RDPService;

        /// <summary>
        /// Default RDP Constructor.
        /// </summary>
        public RDPConnection()
        {
            // A 32-bit process on 64-bit Windows has system32 redirected to SysWOW64; the
            // Sysnative alias reaches the real 64-bit mstsc.
            if (Win32API.IsCurrenProcessWow64Process())
            {
                c_RDPService = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Sysnative\mstsc.exe");
            }
            else
            {
                c_RDPService = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\system32\mstsc.exe");
            }
        }

        /// <summary>
        /// Implementation for Starting the given process.
        /// </summary>
        /// <param name="ipAddress">"127.0.0.1" for a localhost tunnel.</param>
        /// <param name="port">Port the ConnectionInstance should connect to.</param>
        public override void StartProcess(string ipAddress, uint port)
        {
            try
            {
                m_process = new Process();

                //Allows event to be raised on this process.
                ProcessInstance.EnableRaisingEvents = true;

                //Sets startup info, stored in a StartInfo class.
                ProcessInstance.StartInfo.FileName = c_RDPService;
                ProcessInstance.StartInfo.Arguments = "/v:" + ipAddress + ":" + port;
                // Exited is raised only because EnableRaisingEvents was set above.
                ProcessInstance.Exited += this.UserManualExitEventHandler;

                //Start this process with the information provided above.
                if (!ProcessInstance.Start())
                {
                    // Start returns false when no new process resource was started.
                    CloseProcessOnApplicationExit();
                }
                else
                {
                    UpdateUIOnConnect();
                }
            }
            catch (InvalidOperationException e)
            {
                Logging.Log("No file name was specified in the Process component. " + e.Message, "StartProcess()");
            }
            catch (Win32Exception e)
            {
                Logging.Log("There was an error in opening the associated file. " + e.Message, "StartProcess()");
            }
        }

        /// <summary>
        /// Defined in ConnectionInstance.
        /// </summary>
        /// <returns>The Main Window Handle of the RDP process.</returns>
        public override IntPtr ReturnProcessHandle()
        {
            if (ProcessInstance != null)
            {
                // The handle is re-queried on every call while the process is known; once
                // ProcessInstance is cleared on exit, the last value found is returned.
                m_Handle = Win32API.SearchForWindow(ProcessInstance.Id);
            }

            return m_Handle;
        }
        
        /// <summary>
        /// Overridden Close Process from Connection Instance, closes RDP if open on app shut down.
        /// </summary>
        public override void CloseProcessOnApplicationExit()
        {
            base.CloseProcessOnApplicationExit();
        }

        /// <summary>
        /// Overriden UserManualExitEventHandler for RDP connection exits, acts as a destructor for the RDP process
        /// </summary>
        /// <param name="sender">Process that called the event handler.</param>
        /// <param name="e">EventArgs class of details associated with the event handler call.</param>
        public override void UserManualExitEventHandler(object sender, EventArgs e)
        {
            // Cleared before the base handler runs, so later handle lookups no longer query the
            // exited process.
            ProcessInstance = null;
            base.UserManualExitEventHandler(sender, e);
        }
    }
}
