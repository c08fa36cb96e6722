/*
 * Starts the JumpViewerUpdater.exe from the entry assembly's folder with the /silent switch, once
 * at construction and then again every six days. The work runs on a System.Threading.Timer, and
 * any exception from Process.Start is swallowed.
 */
using System;

using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using JumpWinClient.Utility;
using JumpWinClient.ServerClasses;

namespace JumpWinClient
{
    public class UpdateCheck
    {
        public struct UpdateInfo
        {
            public String LatestVersion;
        };

        private System.Threading.Timer updateCheckTimer;

        public UpdateCheck()
        {
            TimeSpan delay = new TimeSpan(0, 0, 0);
            // The arguments are days, hours, minutes and seconds, so this gives six days.
            TimeSpan interval = new TimeSpan(6, 0, 0, 0);
            updateCheckTimer = new System.Threading.Timer(UpdateCheckTimerCallback, null, delay, interval);
        }

        /// <summary>
        /// This runs on a thread-pool thread and not on the UI thread.
        /// </summary>
        protected void UpdateCheckTimerCallback(object unused)
        {
            // Get the assembly location of this assembly
            // Remove the base file name
            // Concat the path with the desired executable
            String assemblyFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            try
            {
                Process.Start(assemblyFolder + "\\JumpViewerUpdater.exe" , "/silent");
            }
            catch (System.Exception)
            {
            }
        }
    }
}
