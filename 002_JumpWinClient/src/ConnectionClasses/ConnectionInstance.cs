using System;
using System.Diagnostics;
using System.Runtime;
using JumpWinClient.ServerClasses;
using JumpWinClient.DataProtectionClasses;

/// <summary>
/// Base class for closing the remote control process instance
/// </summary>
///

namespace JumpWinClient.ConnectionClasses
{
    /// <summary>
    /// Holds one remote-control session: the viewer process, its optional SSL tunnel and the
    /// contact it was opened for.
    /// </summary>
    public class ConnectionInstance
    {
        public delegate void CloseConnectionEventHandler(ConnectionInstance connection);
        public delegate void ConnectEventHandler(ServerContact contact);

        public event CloseConnectionEventHandler OnCloseConnection;
        public event ConnectEventHandler UpdateUIOnConnectEventHandler;

        // Private member variables.
        protected uint m_tunnelHandle;
        protected Process m_process;
        protected SslTunnelClient m_sslTunnel;
        protected ServerContact m_contact;
        protected IntPtr m_Handle; 

        // Public accessors.
        public uint TunnnelHandle
        {
            get { return m_tunnelHandle; }
            set { m_tunnelHandle = value; }
        }

        public Process ProcessInstance
        {
            get { return m_process; }
            set { m_process = value; }
        }

        public ServerContact Contact
        {
            get { return m_contact; }
            set { m_contact = value; }
        }

        /// <summary>
        /// Virtual method to start remote control processes
        /// </summary>
        public virtual void StartProcess(string ipAddress, uint port)
        {}

        /// <summary>
        /// Closes the window of the process instantiated
        /// </summary>
        public virtual void CloseWindowProcess()
        {}

        /// <summary>
        /// Returns the cached process handle
        /// </summary>
        /// <returns>The process handle to remote control process instance</returns>
        public virtual IntPtr ReturnProcessHandle()
        {
            // The base class never sets m_Handle, so this is IntPtr.Zero unless a subclass fills
            // it.
            return m_Handle;
        }

        /// <summary>
        /// Close the process if remote control exits
        /// </summary>
        public virtual void CloseProcessOnApplicationExit()
        {
            try
            {
                if (ProcessInstance != null)
                {
                    // Unsubscribe before Kill so a forced close does not run
                    // UserManualExitEventHandler and raise OnCloseConnection.
                    ProcessInstance.Exited -= UserManualExitEventHandler;
                    ProcessInstance.Kill();
                }
            }
            // Caused by process.Kill();
            catch (System.ComponentModel.Win32Exception e)
            {
                Utility.Logging.Log("The associated process could not be terminated. " + e.Message, "CloseProcessOnExit()");
            }
            // Caused by process.Kill();
            catch (NotSupportedException e)
            {
                Utility.Logging.Log("You are attempting to call Kill for a process that is running on a " +
                    "remote computer. " + e.Message, "CloseProcessOnExit()");
            }
            // Caused by process.Kill();
            catch (InvalidOperationException e)
            {
                Utility.Logging.Log("The process has already exited. " + e.Message, "CloseProcessOnExit()");
            }
            // The handle is closed and the tunnel stopped even when Kill threw.
            finally
            {
                if (ProcessInstance != null)
                {
                    ProcessInstance.Close();
                    // Clearing the reference makes a second call skip the process and only stop
                    // the tunnel again.
                    ProcessInstance = null;
                }

                // Also runs when the process reference was already cleared by the exit handler.
                if (m_sslTunnel != null)
                {
                    m_sslTunnel.Stop();
                }
            }
        }

        /// <summary>
        /// Stops the tunnel and raises OnCloseConnection when the process exits
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public virtual void UserManualExitEventHandler(object sender, EventArgs e)
        {
            if (m_sslTunnel != null)
            {
                m_sslTunnel.Stop();
            }
            // A subscriber is required; with none this throws NullReferenceException. When reached
            // through Process.Exited this runs on a thread-pool thread, so handlers must marshal
            // UI work.
            OnCloseConnection(this);
        }

        public void UpdateUIOnConnect()
        {
            // Throws NullReferenceException if nothing is subscribed.
            UpdateUIOnConnectEventHandler(Contact);
        }
    }
}
