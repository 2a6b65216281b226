/*
 * Finds the uninstall command of one installed package in the registry, cuts the executable path
 * out of it and starts that executable with uninstall and cleanup switches. The registry path is
 * chosen by CPU architecture: the native uninstall key on x86, the Wow6432Node key otherwise. Any
 * exception in that path is written as a warning to the Application event log. Isx86 is not called
 * from Main.
 */
using System;
using System.Linq;

namespace UninstallCTXWeb
{
    class Program
    {


        /// <summary>
        /// Returns true when the ProgramFiles(x86) environment variable is missing or empty, as it
        /// is on 32-bit Windows.
        /// </summary>
        public static bool Isx86()
        {
            return (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramFiles(x86)")));

        }
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                string executeFilePath = string.Empty;

                string uninstallString = string.Empty;

                // GetValue returns the default "NotAvailable" when the value is absent, so any
                // result other than "x86" (for example "AMD64") takes the Wow6432Node branch.
                string processorArch = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", "NotAvailable");


                if (processorArch == "x86")
                {

                    // GetValue returns null when the key itself does not exist, and the default
                    // only when the value is missing, so ?? makes both cases "NotAvailable".
                    uninstallString = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CitrixOnlinePluginPackWeb", "UninstallString", "NotAvailable") ?? "NotAvailable";
                }
                else
                {
                    uninstallString = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\CitrixOnlinePluginPackWeb", "UninstallString", "NotAvailable") ?? "NotAvailable";
                }

                // The check is case-sensitive, and "NotAvailable" does not contain "uninstall", so
                // nothing is launched when the entry is absent.
                if (uninstallString.Contains("uninstall"))
                {
                    string uninstallstr = uninstallString.Trim();
                    int index = uninstallstr.IndexOf("/uninstall");

                    // index - 1 also drops the space before the switch, e.g. "C:\p\setup.exe
                    // /uninstall" keeps "C:\p\setup.exe". If only "uninstall" without the slash
                    // occurs, index is -1 and Substring throws, which is logged below.
                    executeFilePath = uninstallstr.Substring(0, index - 1);
                    System.Diagnostics.ProcessStartInfo uninstrinfo = new System.Diagnostics.ProcessStartInfo(executeFilePath);
                    uninstrinfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                    uninstrinfo.UseShellExecute = true;
                    uninstrinfo.CreateNoWindow = true;
                    uninstrinfo.ErrorDialog = false;
                    uninstrinfo.Arguments = " /uninstall /cleanup";
                    // The process is not waited for, so Main returns right after the launch,
                    // whatever the result of the uninstall.
                    System.Diagnostics.Process.Start(uninstrinfo);

                }
            }
            catch (Exception ex)
            {
                string sSource = "PELNOTEC ICA Client"; string sLog = "Application"; string sEvent = ex.ToString();
                // Without the rights to create the source, the failure is dropped rather than shown.
                try
                {
                    if (!System.Diagnostics.EventLog.SourceExists(sSource))
                        System.Diagnostics.EventLog.CreateEventSource(sSource, sLog);
                    // Log an Entry 
                    System.Diagnostics.EventLog.WriteEntry(sSource, sEvent, System.Diagnostics.EventLogEntryType.Warning, 10086);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
