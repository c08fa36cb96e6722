/*
 * Builds a fresh folder tree under State with copies of the WindowsTools program under tool names,
 * and points environment variables at it for the client code and for child processes started
 * later, which inherit them. StartDownloadServer and StartRemoteComputer each start their process
 * at most once, the process fields marking it. Dispose stops those processes and any server whose
 * pid file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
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
        Process m_remoteComputer;
        public int RdpPort, VncPort;
        public string CertSha1;

        public StandIns()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the one holding Suite.slnx; the first step only
            // drops BaseDirectory's trailing separator. With no such folder GetDirectoryName
            // reaches null and Path.Combine throws.
            while (!File.Exists(Path.Combine(Root, "Suite.slnx")))
                Root = Path.GetDirectoryName(Root);
            // A random name keeps each fixture's files apart from other runs.
            State = Path.Combine(Path.GetTempPath(), "standins-" + Path.GetRandomFileName());
            System32 = Path.Combine(State, "SystemRoot", "system32");
            Directory.CreateDirectory(System32);
            Directory.CreateDirectory(Path.Combine(State, "ProgramFiles"));
            // A temp folder with a space, as user profiles often have.
            Directory.CreateDirectory(Path.Combine(State, "User Temp"));
            // A symlink, so SYSTEM32 and system32 both resolve on a case-sensitive file system.
            Run("ln", "-s system32 \"" + Path.Combine(State, "SystemRoot", "SYSTEM32") + "\"");
            foreach (string tool in new[] { "msiexec", "sc", "netsh" })
                File.Copy(Tools, Path.Combine(System32, tool + ".exe"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(State, "SystemRoot"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(State, "ProgramFiles"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(State, "User Temp") + "/");
            Environment.SetEnvironmentVariable("JUMPCORD_CONFIG", Path.Combine(State, "SharedConfig.txt"));
            // The client keeps its settings, contacts and log under LocalApplicationData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(State, "data"));
            Directory.CreateDirectory(Path.Combine(State, "data", "Jump Desktop"));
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
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is drained before waiting, so a child writing much to it can't
                // block on a full pipe; callers here ignore the exit code.
                process.StandardError.ReadToEnd();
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
            // Polls the metadata every 500 ms; attempts 0 through 60 make 61 tries, about 30
            // seconds, and the last failure is rethrown.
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
        /// What run-client.sh prepares: the viewers, a PFX for the remote computer, the
        /// RemoteComputer stand-in as office-pc (rdp and vnc.tls) on free ports, and the XMPP
        /// settings with the account demo, office-pc and lab-pc (rdp, offline).
        /// </summary>
        public void StartRemoteComputer()
        {
            if (m_remoteComputer != null)
                return;
            // Overwriting replaces copies left by an earlier run.
            File.Copy(Tools, Path.Combine(System32, "mstsc.exe"), true);
            File.Copy(Tools, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vncviewer.exe"), true);
            File.Copy(Tools, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JumpViewerUpdater.exe"), true);
            string key = Path.Combine(State, "remote.key"), certificate = Path.Combine(State, "remote.crt"), pfx = Path.Combine(State, "remote.pfx");
            // A self-signed certificate for CN office-pc, valid 30 days, is packed with its key
            // into a PFX under the same password passed to RemoteComputer below.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=office-pc -keyout " + key + " -out " + certificate);
            Run("openssl", "pkcs12 -export -in " + certificate + " -inkey " + key + " -out " + pfx + " -passout pass:standin -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // The certificate's SHA-1 hash as hex, which the vnc.tls contact carries and the
            // session tests pass as CERT-SHA1.
            CertSha1 = new X509Certificate2(certificate).GetCertHashString();

            // RdpPort is the first free port from 47100 within 100; VncPort searches from the next
            // port on, e.g. 47100 and 47101 when both are free.
            RdpPort = JumpCommon.Win32API.GetFreeTcpPort(47100, 100);
            VncPort = JumpCommon.Win32API.GetFreeTcpPort(RdpPort + 1, 100);
            m_remoteComputer = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "RemoteComputer", "bin", "Debug", "net48", "RemoteComputer.exe"),
                "office-pc " + RdpPort + " " + VncPort + " " + pfx + " standin") { UseShellExecute = false });
            // Waits up to 100 × 100 ms until VncPort stops being free, i.e. RemoteComputer
            // listens; it goes on without error if that never happens.
            for (int attempt = 0; attempt < 100 && JumpCommon.Win32API.GetFreeTcpPort(VncPort, 1) == VncPort; attempt++)
                Thread.Sleep(100);

            string settings = Path.Combine(State, "xmpp.txt");
            // Tab-separated lines: the account with its password, then each computer with account,
            // jid, host, tunnel, address and, for vnc.tls, the certificate hash.
            File.WriteAllLines(settings, new[]
            {
                "account\tdemo\tdemo-password",
                "computer\tdemo\toffice-pc@standin\toffice-pc\trdp\t127.0.0.1:" + RdpPort,
                "computer\tdemo\toffice-pc@standin\toffice-pc\tvnc.tls\t127.0.0.1:" + VncPort + "\t" + CertSha1,
                "computer\tdemo\tlab-pc@standin\tlab-pc\trdp\t127.0.0.1:1",
            });
            Environment.SetEnvironmentVariable("XMPP_STANDIN_SETTINGS", settings);
        }

        /// <summary>
        /// Pauses or resumes the download server, so a download hangs.
        /// </summary>
        public void PauseDownloadServer(bool pause)
        {
            // Sends SIGSTOP or SIGCONT; StartDownloadServer must have run first.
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
            // Also removes the shared config file JUMPCORD_CONFIG points at.
            File.Delete(Path.Combine(State, "SharedConfig.txt"));
        }

        void StopServer()
        {
            string pidFile = Path.Combine(System32, "tvnserver.pid");
            if (File.Exists(pidFile))
            {
                // kill gets the pid file's text with its default signal; the file is then deleted.
                Run("kill", File.ReadAllText(pidFile));
                File.Delete(pidFile);
            }
        }

        public void Dispose()
        {
            StopServer();
            if (m_remoteComputer != null)
                m_remoteComputer.Kill();
            if (m_downloadServer != null)
            {
                // Resumed before the kill, in case a test left it paused.
                PauseDownloadServer(false);
                m_downloadServer.Kill();
            }
        }
    }
}
