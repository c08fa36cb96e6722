using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Prepares the stand-ins of stubs/ for the process under test as the README's start
    /// commands do: %SystemRoot% with the Windows programs, %ProgramFiles%, %TEMP%, the shared
    /// config, and the download server.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public readonly string Root;
        public readonly string State;
        public readonly string System32;
        Process m_downloadServer;

        public StandIns()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "Suite.slnx")))
                Root = Path.GetDirectoryName(Root);
            State = Path.Combine(Path.GetTempPath(), "standins-" + Path.GetRandomFileName());
            System32 = Path.Combine(State, "SystemRoot", "system32");
            Directory.CreateDirectory(System32);
            Directory.CreateDirectory(Path.Combine(State, "ProgramFiles"));
            Directory.CreateDirectory(Path.Combine(State, "Temp"));
            Run("ln", "-s system32 \"" + Path.Combine(State, "SystemRoot", "SYSTEM32") + "\"");
            foreach (string tool in new[] { "msiexec", "sc", "netsh" })
                File.Copy(Tools, Path.Combine(System32, tool + ".exe"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(State, "SystemRoot"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(State, "ProgramFiles"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(State, "Temp") + "/");
            Environment.SetEnvironmentVariable("JUMPCORD_CONFIG", Path.Combine(State, "SharedConfig.txt"));
        }

        public string Tools
        {
            get { return Path.Combine(Root, "stubs", "WindowsTools", "bin", "Debug", "net48", "WindowsTools.exe"); }
        }

        public string Www
        {
            get { return Path.Combine(State, "www"); }
        }

        public static int Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the download server stand-in once and waits until it serves the meta.
        /// </summary>
        public void StartDownloadServer()
        {
            if (m_downloadServer != null)
                return;
            m_downloadServer = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "download-server.sh") + "\" \"" + State + "\"") { UseShellExecute = false });
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new WebClient().DownloadData("https://downloads.example/tightvncmeta.json");
                    return;
                }
                catch (WebException)
                {
                    if (attempt == 60)
                        throw;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Pauses or resumes the download server, so a download hangs.
        /// </summary>
        public void PauseDownloadServer(bool pause)
        {
            Run("kill", (pause ? "-STOP " : "-CONT ") + m_downloadServer.Id);
        }

        /// <summary>
        /// Stops the VNC server stand-in and takes away its service and settings.
        /// </summary>
        public void Uninstall()
        {
            StopServer();
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\services\tvnserver", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TightVNC", false);
            File.Delete(Path.Combine(State, "SharedConfig.txt"));
        }

        void StopServer()
        {
            string pidFile = Path.Combine(System32, "tvnserver.pid");
            if (File.Exists(pidFile))
            {
                Run("kill", File.ReadAllText(pidFile));
                File.Delete(pidFile);
            }
        }

        public void Dispose()
        {
            StopServer();
            if (m_downloadServer != null)
            {
                PauseDownloadServer(false);
                m_downloadServer.Kill();
            }
        }
    }
}
