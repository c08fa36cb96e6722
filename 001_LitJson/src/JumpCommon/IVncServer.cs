using System;
using System.Diagnostics;
namespace JumpCommon
{
    /// <summary>
    /// provides a layer of abstration over different VNC Servers that run on the host machine.
    /// </summary>
    public interface IVncServer
    {
        string FriendlyName
        {
            get;
        }

        Uri WebsiteUrl
        {
            get;
        }

        bool IsInstalled();

        // LOADING DOWNLOAD META
        string DownloadMetaUrl
        {
            get;
        }

        /// <param name="data">The data for the meta file</param>
        /// <returns>Returns NULL if there are any unexpected contents or values</returns>
        IVncServerDownloadMeta ParseDownloadMeta(byte[] data);
        /// <summary>
        /// Picks the installer build that suits this machine.
        /// </summary>
        Uri GetInstallerDownloadLink(IVncServerDownloadMeta downloadMeta);
        /// <summary>
        /// The expected SHA-1 of the same installer GetInstallerDownloadLink returns, as raw bytes.
        /// </summary>
        byte[] GetInstallerSha1(IVncServerDownloadMeta downloadMeta);

        string InstallationLogPath
        {
            get;
        }
        /// <summary>
        /// Runs before the installer. Failures should not stop the install.
        /// </summary>
        void DoPreInstallTasks();
        void DoPostInstallTasks();
        ProcessStartInfo GetInstallationStartInfo(string downloadPath);

        /// <summary>
        /// Applies the settings the host relies on, such as local-only access.
        /// </summary>
        bool ConfigureServer();

        /// <summary>
        /// Returns -1 when no port is configured.
        /// </summary>
        int GetServerPort();
        bool SetServerPort(int port);

        void SetPassword(string password);
    }
}
