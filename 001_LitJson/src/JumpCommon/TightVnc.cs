/*
 * Manages a local VNC server through the IVncServer contract. It parses a JSON download manifest,
 * picks the 32- or 64-bit installer and its SHA-1 by OS bitness, and builds a silent msiexec
 * command to install it. The installed server is found through its service's ImagePath, and that
 * path drives GetInstallDir, GetServerExePath, the version check and the choice between the 32-bit
 * and 64-bit registry views. Password, port and configuration writes go to the registry view that
 * matches the installed executable's bitness and are followed by ReloadServer, which only acts
 * while the service is running. DoPreInstallTasks runs an older uninstaller, and
 * DoPostInstallTasks copies a 32-bit password into the 64-bit view.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using LitJson;
using System.Text;
namespace JumpCommon
{
    public class TightVnc :  IVncServer
    {
        /// <summary>
        /// Checks if the environment variable "JUMPSTAGING" is set. If so
        /// the staging metadata file will be used, instead of the production
        /// metadata file. This is just a convenience for testing the new
        /// installer. Normal user will never see staging meta file.
        /// </summary>
        /// <returns></returns>
        public static bool useStagingMeta()
        {
            bool shouldUse = false;
            try
            {
                // Any value for the variable counts, since only its presence is tested; a lookup
                // that throws, for example on denied access, leaves the result false.
                shouldUse = (Environment.GetEnvironmentVariable("JUMPSTAGING") != null);
            }
            catch (Exception)
            {
            }
            return shouldUse;
        }

        public string FriendlyName
        {
            get { return "TightVnc"; }
        }

        public string DownloadMetaUrl
        {
            get
            {
                if (useStagingMeta())
                {
                    return "https://downloads.example/tightvncmeta-staging.json";
                }
                else
                {
                    return "https://downloads.example/tightvncmeta.json";
                }
            }
        }
        /// <summary>
        /// Expanded on each read, so the same path is used for msiexec's /l log argument in
        /// GetInstallationStartInfo.
        /// </summary>
        public string InstallationLogPath
        {
            get
            {
                return Environment.ExpandEnvironmentVariables("%TEMP%\\JumpDesktop-TightVnc-Install.log");
            }
        }


        public string ServiceName
        {
            get
            {
                return "tvnserver";
            }
        }

        public Uri WebsiteUrl
        {
            get
            {
                return new Uri("http://www.tightvnc.com");
            }
        }

        /// <summary>
        /// serverPath holds the server settings written by SetPassword, ConfigureServer and
        /// SetServerPort; serviceKeyPath is the service registration whose ImagePath locates the
        /// install.
        /// </summary>
        const string rootPath = @"Software\TightVNC";
        const string serverPath = @"Software\TightVNC\Server";
        const string serverCheckPath = @"Software\TightVNC\Components";
        const string serviceKeyPath = @"SYSTEM\CurrentControlSet\services\tvnserver";

        /// <summary>
        /// Key handed to VncTools.VncDesCrypt when SetPassword stores the 8-byte password block.
        /// </summary>
        byte[] desKey = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        protected Win32API.NativeRegistryKey GetLocalMachineRegistry(string subPath, bool openForWrite)
        {
            var result = new Win32API.NativeRegistryKey();
            // KEY_WOW64_64KEY forces the 64-bit registry view whatever the process bitness;
            // KEY_SET_VALUE is added only when openForWrite is true, so read-only callers cannot
            // write through the key.
            result.Open(Win32API.NativeRegistryKey.HKEY_LOCAL_MACHINE, subPath, Win32API.NativeRegistryKey.KEY_QUERY_VALUE | Win32API.NativeRegistryKey.KEY_WOW64_64KEY | (openForWrite ? Win32API.NativeRegistryKey.KEY_SET_VALUE : 0));
            return result;
        }

        protected Win32API.NativeRegistryKey GetLocalMachineRegistry32Bit(string subPath, bool openForWrite)
        {
            var result = new Win32API.NativeRegistryKey();
            // Same as GetLocalMachineRegistry but with KEY_WOW64_32KEY, which opens the 32-bit
            // (WOW6432Node) view where a 32-bit install keeps its settings.
            result.Open(Win32API.NativeRegistryKey.HKEY_LOCAL_MACHINE, subPath, Win32API.NativeRegistryKey.KEY_QUERY_VALUE | Win32API.NativeRegistryKey.KEY_WOW64_32KEY | (openForWrite ? Win32API.NativeRegistryKey.KEY_SET_VALUE : 0));
            return result;
        }


        protected Win32API.NativeRegistryKey GetLocalMachineRegistryBaseOnInstall(string subPath, bool openForWrite)
        {
            // When the executable's binary type can't be read, Is32BitInstalled reports false, so
            // the 64-bit view is the default.
            if (!Is32BitInstalled())
                return GetLocalMachineRegistry(subPath, openForWrite);
            else
                return GetLocalMachineRegistry32Bit(subPath, openForWrite);
        }

        public IVncServerDownloadMeta ParseDownloadMeta(byte[] data)
        {
            TightVncDownloadMetaData meta = null;

            try
            {
                // Any exception in this block, including a null sha or URL field that the JSON
                // left out, falls to the catch and yields null.
                meta = JsonMapper.ToObject<TightVncDownloadMetaData>(Encoding.UTF8.GetString(data));
                // A SHA-1 digest is 20 bytes, so each hash string must decode to exactly 20 bytes;
                // 39 or 40 hex characters pass because an odd length is padded with a leading
                // zero.
                if (HexStringToBytes(meta.sha132).Length != 20 || HexStringToBytes(meta.sha164).Length != 20 || meta.downloadUrl32.Length == 0 || meta.downloadUrl64.Length == 0)
                    return null;
                // The Uri constructor throws on a malformed address, so these discarded objects
                // act only as validation before the meta is returned.
                new Uri(meta.downloadUrl32);
                new Uri(meta.downloadUrl64);
            }
            catch (Exception)
            {
                return null;
            }

            return meta;
        }

        public bool IsInstalled()
        {
            var registry = GetLocalMachineRegistry(serviceKeyPath, false);
            // A non-empty ImagePath on the service key is taken as proof of install; the 64-bit
            // view is always used here.
            return (registry.GetValueString("ImagePath", "") != "");
        }

        public bool Is32BitInstalled()
        {
            uint type;
            if (Win32API.GetBinaryType(GetServerExePath(), out type))
                return (type == Win32API.SCS_32BIT_BINARY);

            return false;
        }

        public Uri GetInstallerDownloadLink(IVncServerDownloadMeta meta)
        {
            TightVncDownloadMetaData metaData = (TightVncDownloadMetaData)meta;
            // The cast assumes meta came from ParseDownloadMeta; any other IVncServerDownloadMeta
            // throws InvalidCastException. The choice follows the OS bitness, not the bitness of
            // any existing install.
            var url = Win32API.Is64BitOperatingSystem() ? metaData.downloadUrl64 : metaData.downloadUrl32;
            return new Uri(url);
        }

        public byte[] GetInstallerSha1(IVncServerDownloadMeta meta)
        {
            TightVncDownloadMetaData metaData = (TightVncDownloadMetaData)meta;
            var sha = Win32API.Is64BitOperatingSystem() ? metaData.sha164 : metaData.sha132;
            return HexStringToBytes(sha);
        }

        private byte HexToByte(char c)
        {
            // Case is folded first, so 'a' and 'A' both give 10.
            return (byte)("0123456789ABCDEF".IndexOf(c.ToString().ToUpper()));
        }

        private byte[] HexStringToBytes(string str)
        {
            if (str.Length % 2 == 1)
            {
                // Padding keeps pairs aligned: "abc" becomes "0abc" and decodes to {0x0A, 0xBC}.
                str = "0" + str;
            }

            byte[] bytes = new byte[str.Length / 2];
            for (int i = 0; i < str.Length; i += 2)
            {
                bytes[i / 2] = (byte)((HexToByte(str[i]) << 4) | HexToByte(str[i + 1]));
            }

            return bytes;
        }

        public ProcessStartInfo GetInstallationStartInfo(string downloadPath)
        {
            return new ProcessStartInfo
            {
                FileName = Environment.ExpandEnvironmentVariables("%SystemRoot%\\SYSTEM32\\msiexec.exe"),
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = string.Format("/i \"{0}\" /quiet /norestart /l \"{1}\"", downloadPath, InstallationLogPath),
            };
        }

        public bool RequiresUpdate(IVncServerDownloadMeta meta)
        {
            TightVncDownloadMetaData metaData = (TightVncDownloadMetaData)meta;

            if (IsInstalled())
            {
                try
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(GetServerExePath());
                    long currentVersion = (info.FileMajorPart << 24) | (info.FileMinorPart << 16) | (info.FileBuildPart << 8) | info.FilePrivatePart;
                    long metaVersion = (metaData.versionMajor << 24) | (metaData.versionMinor << 16) | (metaData.versionBuild << 8) | metaData.versionPrivate;
                    return currentVersion < metaVersion;
                }
                catch (Exception)
                {
                }
            }
            // Not installed, or a version that can't be read, both report that no update is
            // needed.
            return false;
        }

        public void RemovePre25()
        {
            // Runs only if an uninstall.exe exists in the install directory; /S is passed to it
            // silently and the call blocks until it exits.
            string tvnRemove = GetInstallDir() + "\\uninstall.exe";
            if (File.Exists(tvnRemove))
            {
                ProcessStartInfo s = new ProcessStartInfo();
                s.FileName = tvnRemove;
                s.WindowStyle = ProcessWindowStyle.Hidden;
                s.Arguments = "/S";

                try
                {
                    Process p = Process.Start(s);
                    p.WaitForExit();
                }
                catch (Exception)
                {
                }
            }
        }

        private void MigratePasswordFrom32BitTo64Bit()
        {
            // Only a 64-bit OS has a separate 32-bit registry view to migrate from.
            if (Win32API.Is64BitOperatingSystem())
            {

                // If running 64-bit install and no password configured, then copy over 32-bit install
                var keyOld = GetLocalMachineRegistry32Bit(serverPath, false);
                var key = GetLocalMachineRegistry(serverPath, true);

                // Check if there's an existing password already set
                var passwordCurrent = key.GetValueByte("Password", new byte[0]);
                // An existing 64-bit password is never overwritten; the old encrypted bytes are
                // copied unchanged, and authentication is switched on with them.
                if (passwordCurrent.Length == 0)
                {
                    //if not, see if there's an existing 32bit password
                    var passwordOld = keyOld.GetValueByte("Password", new byte[0]);
                    //if so, set it to the new 64bit key
                    if (passwordOld.Length > 0)
                    {
                        key.SetValue("Password", passwordOld);
                        key.SetValue("UseVncAuthentication", 1);
                    }
                }
            }
        }
        public void DoPreInstallTasks()
        {
            try
            {
                // Any failure of the old uninstaller is swallowed so the install can still
                // proceed.
                RemovePre25();
            }
            catch (Exception)
            {
            }
        }

        public void DoPostInstallTasks()
        {
            MigratePasswordFrom32BitTo64Bit();
        }

        public void SetPassword(string password)
        {
            // ASCII encoding turns non-ASCII characters into '?' before truncation.
            byte[] data = Encoding.ASCII.GetBytes(password);
            byte[] temp = new byte[8]; // 8 bytes, filled with 0's

            // Copy password data for the first 8 bytes or to the end of the data, whichever comes first
            for (int i = 0; i < data.Length && i < 8; i++)
            {
                // Passwords longer than 8 bytes are cut: "password123" is stored as "password";
                // "secret" is kept with two trailing zero bytes.
                temp[i] = data[i];
            }
            try
            {
                var key = GetLocalMachineRegistryBaseOnInstall(serverPath, true);
                key.SetValue("Password", VncTools.VncDesCrypt(desKey, temp));
                key.SetValue("UseVncAuthentication", 1);

                // The reload sits inside the try, so it runs only after both registry writes
                // succeed.
                ReloadServer();
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Configure the server software to our needs, loopback only etc.
        /// </summary>
        /// <returns>always true</returns>
        public bool ConfigureServer()
        {
            try
            {
                var key = GetLocalMachineRegistryBaseOnInstall(serverPath, true);
                key.SetValue("AllowLoopBack", 1);
                key.SetValue("PollingInterval", 30);
                key.SetValue("LoopbackOnly", 1);
                key.SetValue("AcceptHttpConnections", 0);
                // Registers the server executable with the firewall after the registry writes; a
                // denied write skips this call too.
                Win32API.FirewallAddAuthorizedApp("TightVNC", GetServerExePath());
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }

            // Outside the try, so the server is reloaded even when the settings could not be
            // written.
            ReloadServer();
            return true;
        }

        public string GetServerExePath()
        {
            return GetInstallDir() + "\\tvnserver.exe";
        }

        public void ReloadServer()
        {
            if (Win32API.IsServiceRunning(ServiceName))
            {
                // The server executable itself is asked to make the running service re-read its
                // registry settings.
                Win32API.StartProcess(GetServerExePath(), "-controlservice -reload");
            }
        }

        public string GetInstallDir()
        {
            var registry = GetLocalMachineRegistry(serviceKeyPath, false);
            string path = registry.GetValueString("ImagePath", "");
            if (path != "")
            {
                // A quoted ImagePath such as "C:\Dir\tvnserver.exe" -service splits into three
                // parts, with the executable path in the middle; any other shape falls back to the
                // default folder.
                string[] parse = path.Split('\"');
                if (parse.Length == 3)
                {
                    string targetPath = parse[1];
                    try
                    {
                        var dir = Path.GetDirectoryName(targetPath);
                        return dir;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return Environment.ExpandEnvironmentVariables("%ProgramFiles%\\TightVnc");
        }

        /// <summary>
        /// Gets the current server port. May block if there is an I/O operation outstanding.
        /// </summary>
        /// <returns>The server port, or -1 if the port cannot be obtained</returns>
        public int GetServerPort()
        {
            // Returns -1 when RfbPort is absent, as the summary states.
            return GetLocalMachineRegistryBaseOnInstall(serverPath, false).GetValueDWord("RfbPort", -1);
        }

        /// <summary>
        /// Attempts to set the server port, then reloads the server if it is running.
        /// May block if there is an I/O operation outstanding.
        /// </summary>
        /// <param name="port">The port number to set the server to</param>
        /// <returns>true upon success</returns>
        public bool SetServerPort(int port)
        {
            try
            {
                var key = GetLocalMachineRegistryBaseOnInstall(serverPath, true);
                // The port is written as given, with no range check.
                key.SetValue("RfbPort", port);
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }

            // Reached only after a successful write, since both caught exceptions return false
            // first.
            ReloadServer();
            return true;
        }

        /// <summary>
        /// JsonMapper.ToObject fills these properties by name, so each property name must match a
        /// key in the JSON manifest.
        /// </summary>
        class TightVncDownloadMetaData : IVncServerDownloadMeta
        {
            public string downloadUrl32
            {
                get;
                set;
            }

            public string downloadUrl64
            {
                get;
                set;
            }

            public string sha132
            {
                get;
                set;
            }

            public string sha164
            {
                get;
                set;
            }

            /// <summary>
            /// The four version parts are packed byte by byte in RequiresUpdate and compared with
            /// the installed file version.
            /// </summary>
            public int versionMajor
            {
                get;
                set;
            }

            public int versionMinor
            {
                get;
                set;
            }

            public int versionBuild
            {
                get;
                set;
            }

            public int versionPrivate
            {
                get;
                set;
            }
        }
    }

}
