/*
 * Tests TightVnc's parsing of download metadata, its registry server settings, its update check,
 * VNC detection by greeting and the free-port search. FreshInstall gives the registry tests a
 * known state: no server settings and a service whose image path points at a temp copy of an
 * assembly. Greeter serves the detection test with fixed greetings on a loopback port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JumpCommon;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("registry")]
    public class JumpCommonTests
    {
        const string Meta = "{{\"downloadUrl32\":\"{0}\",\"downloadUrl64\":\"https://downloads.example/tvn64.msi\",\"sha132\":\"{1}\",\"sha164\":\"00112233445566778899AABBCCDDEEFF00112233\",\"versionMajor\":2,\"versionMinor\":5,\"versionBuild\":0,\"versionPrivate\":0}}";
        const string Sha32 = "ffeeddccbbaa99887766554433221100ffeeddcc";

        static IVncServerDownloadMeta Parse(string url32, string sha32)
        {
            return new TightVnc().ParseDownloadMeta(Encoding.UTF8.GetBytes(string.Format(Meta, url32, sha32)));
        }

        /// <summary>
        /// Empties the server settings and the service key, then installs a copy of an assembly of
        /// version 1.0.0.0 as the server exe.
        /// </summary>
        static string FreshInstall()
        {
            // DeleteSubKeyTree with false does not throw when the key is missing, so a first run
            // works too.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TightVNC", false);
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.Copy(typeof(TightVnc).Assembly.Location, Path.Combine(dir, "tvnserver.exe"));
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\tvnserver"))
            {
                // GetInstallDir is expected to take the folder from this quoted path, leaving out
                // the -service argument.
                service.SetValue("ImagePath", "\"" + Path.Combine(dir, "tvnserver.exe") + "\" -service");
            }
            return dir;
        }

        static object ServerValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\TightVNC\Server"))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void DownloadMetaGivesTheInstallerOfThisOsBitness()
        {
            TightVnc vnc = new TightVnc();
            IVncServerDownloadMeta meta = Parse("https://downloads.example/tvn32.msi", Sha32);

            Assert.NotNull(meta);
            bool is64 = Environment.Is64BitOperatingSystem;
            Assert.Equal(is64 ? "https://downloads.example/tvn64.msi" : "https://downloads.example/tvn32.msi", vnc.GetInstallerDownloadLink(meta).ToString());
            // Hash bytes print as uppercase hex without dashes, so the lowercase Sha32 is
            // upper-cased to compare.
            Assert.Equal(is64 ? "00112233445566778899AABBCCDDEEFF00112233" : Sha32.ToUpper(), BitConverter.ToString(vnc.GetInstallerSha1(meta)).Replace("-", ""));
        }

        [Theory]
        [InlineData("{not json")]
        [InlineData("short hash")]
        [InlineData("empty url")]
        public void DownloadMetaRefusesBadContent(string fault)
        {
            IVncServerDownloadMeta meta;
            // Each fault must make ParseDownloadMeta return null: text that isn't JSON, a 6-digit
            // hash, or an empty 32-bit URL.
            if (fault == "short hash")
                meta = Parse("https://downloads.example/tvn32.msi", "ffeedd");
            else if (fault == "empty url")
                meta = Parse("", Sha32);
            else
                meta = new TightVnc().ParseDownloadMeta(Encoding.UTF8.GetBytes(fault));
            Assert.Null(meta);
        }

        [Fact]
        public void ServerSettingsLandInTheRegistry()
        {
            string dir = FreshInstall();
            TightVnc vnc = new TightVnc();

            Assert.True(vnc.IsInstalled());
            Assert.Equal(dir, vnc.GetInstallDir());
            // With no port value stored yet, GetServerPort reports -1.
            Assert.Equal(-1, vnc.GetServerPort());

            // "secret" padded with zeros, DES under the all-zero key.
            vnc.SetPassword("secret");
            Assert.Equal("25383DD46DDCA780", BitConverter.ToString((byte[])ServerValue("Password")).Replace("-", ""));
            Assert.Equal(1, ServerValue("UseVncAuthentication"));

            // ConfigureServer must allow and restrict to loopback and turn off HTTP connections.
            Assert.True(vnc.ConfigureServer());
            Assert.Equal(1, ServerValue("AllowLoopBack"));
            Assert.Equal(1, ServerValue("LoopbackOnly"));
            Assert.Equal(0, ServerValue("AcceptHttpConnections"));

            Assert.True(vnc.SetServerPort(5907));
            Assert.Equal(5907, vnc.GetServerPort());
        }

        [Fact]
        public void UpdateIsRequiredOnlyForANewerMetaVersion()
        {
            FreshInstall();
            TightVnc vnc = new TightVnc();
            string newer = string.Format(Meta, "https://downloads.example/tvn32.msi", Sha32);
            string older = newer.Replace("\"versionMajor\":2", "\"versionMajor\":0");

            Assert.True(vnc.RequiresUpdate(vnc.ParseDownloadMeta(Encoding.UTF8.GetBytes(newer))));
            Assert.False(vnc.RequiresUpdate(vnc.ParseDownloadMeta(Encoding.UTF8.GetBytes(older))));
        }

        [Fact]
        public void NoServiceMeansNotInstalled()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\services\tvnserver", false);
            Assert.False(new TightVnc().IsInstalled());
        }

        /// <summary>
        /// A loopback listener that greets each connection with the given text.
        /// </summary>
        static TcpListener Greeter(string greeting)
        {
            // Port 0 lets the system pick a free port, which the caller reads from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each client gets the greeting and is closed; Stop makes AcceptTcpClient throw,
            // ending the loop through the empty catch. Background, so it can't keep the process
            // alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            byte[] data = Encoding.ASCII.GetBytes(greeting);
                            client.GetStream().Write(data, 0, data.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Theory]
        [InlineData("RFB 003.008\n", true)]
        [InlineData("SSH-2.0-x\n", false)]
        [InlineData(null, false)]
        public void VncServerIsDetectedByItsGreeting(string greeting, bool expected)
        {
            TcpListener listener = Greeter(greeting ?? "");
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // For null the listener is stopped before probing, so nothing answers and detection
            // must say false.
            if (greeting == null)
                listener.Stop();

            DateTime start = DateTime.Now;
            Assert.Equal(expected, VncTools.BlockingIsVncServerListening(port));
            Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(30));
            listener.Stop();
        }

        [Fact]
        public void FreePortPassesOverATakenPort()
        {
            int first = Win32API.GetFreeTcpPort(47100, 50);
            TcpListener taken = new TcpListener(IPAddress.Loopback, first);
            taken.Start();
            try
            {
                // E.g. if first is 47100, searching two ports skips the taken 47100 and returns
                // 47101; searching just 47100 gives -1.
                Assert.Equal(first + 1, Win32API.GetFreeTcpPort(first, 2));
                Assert.Equal(-1, Win32API.GetFreeTcpPort(first, 1));
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
