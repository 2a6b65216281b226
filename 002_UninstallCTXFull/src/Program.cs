/*
 * Finds the uninstall command registered under the CitrixOnlinePluginPackWeb entry and starts its
 * executable again with /uninstall /cleanup arguments. The processor architecture, read from the
 * registry, picks the native or the Wow6432Node uninstall key. Any exception on that path is
 * written as a warning to the Application event log.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace UninstallCTXFull
{
    class Program
    {
        /// <summary>
        /// Returns true when ProgramFiles(x86) is missing or empty, which is the case on 32-bit
        /// Windows.
        /// </summary>
        public static bool Isx86()
        {
            return string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
        }
        
        static void Main(string[] args)
        {
            try
            {
                string UninstallerPath = string.Empty;

                string UninstallString = string.Empty;

                // If the key is missing, this returns null, which fails the x86 test and falls to
                // the Wow6432Node branch.
                string OS_Arch = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", "PROCESSOR_ARCHITECTURE", "NotAvailable");

                if (OS_Arch == "x86")
                {
                    UninstallString = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CitrixOnlinePluginPackWeb", "UninstallString", "NotAvailable") ?? "NotAvailable";
                }
                else
                {
                    UninstallString = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CitrixOnlinePluginPackWeb", "UninstallString", "NotAvailable") ?? "NotAvailable";
                }

                // The match is case-sensitive; when the entry is missing, the string stays
                // "NotAvailable" and nothing is launched.
                if (UninstallString.Contains("uninstall"))
                    {
                    string trimmedUninstallString = UninstallString.Trim();
                    int index = trimmedUninstallString.IndexOf("/uninstall");
                    // Drops the one character before /uninstall, taken to be a space:
                    // "C:\x\setup.exe /uninstall" has index 15, so Substring(0, 14) gives
                    // "C:\x\setup.exe". Without "/uninstall" the index is -1 and Substring throws,
                    // which the catch logs.
                    UninstallerPath = trimmedUninstallString.Substring(0, index-1);

                        ProcessStartInfo proc = new ProcessStartInfo(UninstallerPath);
                        proc.WindowStyle = ProcessWindowStyle.Normal;

                        proc.UseShellExecute = true;

                        proc.CreateNoWindow = true;

                        proc.ErrorDialog = false;

                        proc.Arguments = " /uninstall /cleanup";
                        // The program does not wait for the uninstaller and ends right after
                        // starting it.
                        Process.Start(proc);
                }


            }
            catch (Exception ex)
            {
                string appLogSource = "PELNOTEC ICA Client"; // Message source.

                string appLogType = "Application";     // Event log name.

                string issueMesage = ex.ToString();

                try
                {
                    // Check if source exists.
                    if (!EventLog.SourceExists(appLogSource))
                    {
                        // Creating a source needs administrative rights; without them the failure
                        // is dropped below rather than shown.
                        EventLog.CreateEventSource(appLogSource, appLogType);
                    }
                    //write to windows even viewer
                    EventLog.WriteEntry(appLogSource, issueMesage, EventLogEntryType.Warning, 10086);
                }
                catch (Exception)
                {
                }

            }

        }
    }
}
