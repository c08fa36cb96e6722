using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace JumpCommon
{
    /// <summary>
    /// The Windows services the setup and the client rely on: the registry, the PE header of an
    /// exe, services, the firewall and processes.
    /// </summary>
    public static class Win32API
    {
        public const uint SCS_32BIT_BINARY = 0;
        public const uint SCS_64BIT_BINARY = 6;

        /// <summary>
        /// A registry key opened in the view the access flags ask for. Each call reads or writes
        /// the key as it is now; a missing key or value reads as the default.
        /// </summary>
        public class NativeRegistryKey
        {
            public const uint HKEY_LOCAL_MACHINE = 0x80000002;
            public const uint KEY_QUERY_VALUE = 0x0001;
            public const uint KEY_SET_VALUE = 0x0002;
            public const uint KEY_WOW64_64KEY = 0x0100;
            public const uint KEY_WOW64_32KEY = 0x0200;

            RegistryHive m_hive;
            RegistryView m_view;
            string m_subPath;
            bool m_writable;

            /// <summary>
            /// Write access creates the key when it is missing; access errors are thrown here.
            /// </summary>
            public void Open(uint hive, string subPath, uint access)
            {
                m_hive = (RegistryHive)unchecked((int)hive);
                m_subPath = subPath;
                m_writable = (access & KEY_SET_VALUE) != 0;
                if ((access & KEY_WOW64_64KEY) != 0)
                    m_view = RegistryView.Registry64;
                else if ((access & KEY_WOW64_32KEY) != 0)
                    m_view = RegistryView.Registry32;
                else
                    m_view = RegistryView.Default;

                if (m_writable)
                {
                    using (OpenKey())
                    {
                    }
                }
            }

            RegistryKey OpenKey()
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(m_hive, m_view))
                {
                    return m_writable ? baseKey.CreateSubKey(m_subPath) : baseKey.OpenSubKey(m_subPath);
                }
            }

            object GetValue(string name)
            {
                using (RegistryKey key = OpenKey())
                {
                    return key == null ? null : key.GetValue(name);
                }
            }

            void SetValue(string name, object value, RegistryValueKind kind)
            {
                using (RegistryKey key = OpenKey())
                {
                    key.SetValue(name, value, kind);
                    key.Flush();
                }
            }

            public string GetValueString(string name, string defaultValue)
            {
                return GetValue(name) as string ?? defaultValue;
            }

            public byte[] GetValueByte(string name, byte[] defaultValue)
            {
                return GetValue(name) as byte[] ?? defaultValue;
            }

            public int GetValueDWord(string name, int defaultValue)
            {
                object value = GetValue(name);
                return value is int ? (int)value : defaultValue;
            }

            public void SetValue(string name, byte[] value)
            {
                SetValue(name, value, RegistryValueKind.Binary);
            }

            public void SetValue(string name, int value)
            {
                SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Reads the Machine field of the exe's PE header. False when the file is missing or is
        /// not a PE file.
        /// </summary>
        public static bool GetBinaryType(string path, out uint type)
        {
            type = 0;
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadUInt16() != 0x5A4D)
                        return false;
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32();
                    if (reader.ReadUInt32() != 0x00004550)
                        return false;
                    ushort machine = reader.ReadUInt16();
                    // i386 is 32-bit; AMD64, IA64 and ARM64 are 64-bit.
                    type = (machine == 0x8664 || machine == 0x0200 || machine == 0xAA64) ? SCS_64BIT_BINARY : SCS_32BIT_BINARY;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// True for a 32-bit process on a 64-bit OS.
        /// </summary>
        public static bool IsCurrenProcessWow64Process()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        }

        /// <summary>
        /// Runs a program of %SystemRoot%\system32 and returns what it printed, or null when it
        /// could not run.
        /// </summary>
        static string RunSystemTool(string exe, string arguments)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%SystemRoot%\\system32\\" + exe), arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                using (Process process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A service that sc can't report on counts as not running.
        /// </summary>
        public static bool IsServiceRunning(string name)
        {
            string output = RunSystemTool("sc.exe", "query " + name);
            return output != null && output.Contains("RUNNING");
        }

        public static void StartService(string name)
        {
            RunSystemTool("sc.exe", "start " + name);
        }

        /// <summary>
        /// Adds an inbound allow rule for the program. A failure is not thrown to the caller.
        /// </summary>
        public static void FirewallAddAuthorizedApp(string name, string path)
        {
            RunSystemTool("netsh.exe", string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" enable=yes", name, path));
        }

        /// <summary>
        /// Runs the program and waits for it to end; a program that can't start is passed over.
        /// </summary>
        public static void StartProcess(string path, string arguments)
        {
            try
            {
                using (Process process = Process.Start(path, arguments))
                {
                    process.WaitForExit();
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
        }

        /// <summary>
        /// The first loopback port of the range that can be bound, else -1.
        /// </summary>
        public static int GetFreeTcpPort(int first, int count)
        {
            for (int port = first; port < first + count; port++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                    return port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listener.Stop();
                }
            }
            return -1;
        }

        /// <summary>
        /// The main window of the process, IntPtr.Zero when it has none or has ended.
        /// </summary>
        public static IntPtr SearchForWindow(int processId)
        {
            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.MainWindowHandle;
                }
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }
    }
}
