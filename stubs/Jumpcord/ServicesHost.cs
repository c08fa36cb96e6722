// Stand-in for the host service (Jumpcord), which is not part of this project: it hands out the
// shared config and keeps it in a file, at the path in JUMPCORD_CONFIG or else
// LocalApplicationData/Jumpcord/SharedConfig.txt.
using System;
using System.IO;

namespace Jumpcord
{
    public class ServicesHost
    {
        static readonly ServicesHost s_host = new ServicesHost();

        /// <summary>
        /// The host object, whatever the flag.
        /// </summary>
        public static ServicesHost GetServiceHost(bool create)
        {
            return s_host;
        }

        public SharedConfig GetConfig()
        {
            return SharedConfig.Load();
        }
    }

    public class SharedConfig
    {
        public bool VncEnabled { get; set; }
        public int VncPort { get; set; }

        static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("JUMPCORD_CONFIG")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jumpcord", "SharedConfig.txt");
            }
        }

        internal static SharedConfig Load()
        {
            SharedConfig config = new SharedConfig();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] pair = line.Split('=');
                    if (pair[0] == "VncEnabled")
                        config.VncEnabled = bool.Parse(pair[1]);
                    else if (pair[0] == "VncPort")
                        config.VncPort = int.Parse(pair[1]);
                }
            }
            return config;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, new[] { "VncEnabled=" + VncEnabled, "VncPort=" + VncPort });
        }
    }
}
