/*
 * Launches the ICA client executable with local input-method support turned on, choosing its
 * install folder from the processor architecture stored in the registry. Any exception from the
 * registry read or the process start is written as a warning to the Application event log, and a
 * failure while logging is silently dropped.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

// Main function
namespace ClientIME
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                
                // Any result other than exactly "x86", including the "NotAvailable" default for a
                // missing value, takes the Program Files (x86) branch.
                string OSArch = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", "NotAvailable");
                if (OSArch == "x86")
                {
                    var StartCitrixClient = new ProcessStartInfo(@"C:\Program Files\Citrix\ICA Client\wfica32.exe");
                    StartCitrixClient.WindowStyle = ProcessWindowStyle.Normal;
                    StartCitrixClient.UseShellExecute = true;
                    StartCitrixClient.CreateNoWindow = true;
                    StartCitrixClient.ErrorDialog = false;
                    StartCitrixClient.Arguments = "/localime:on";
                    // The program does not wait for the client and exits right after starting it.
                    Process.Start(StartCitrixClient);
                }
                else
                {
                    var StartCitrixClient64 = new ProcessStartInfo(@"C:\Program Files (x86)\Citrix\ICA Client\wfica32.exe");
                    StartCitrixClient64.WindowStyle = ProcessWindowStyle.Normal;
                    StartCitrixClient64.UseShellExecute = true;
                    StartCitrixClient64.CreateNoWindow = true;
                    StartCitrixClient64.ErrorDialog = false;
                    StartCitrixClient64.Arguments = "/localime:on";
                    Process.Start(StartCitrixClient64);
                }
            }
            catch (Exception e)
            {
                //Write Event Logs
                string sSource = "PELNOTEC ICA Client";
                string sLog = "Application";
                string sEvent = e.ToString();
                // Creating an event source needs administrator rights, so without them logging
                // itself can throw; the failure is then dropped rather than shown.
                try
                {
                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                    }
                    // The entry carries the full exception text, stack trace included, under event
                    // ID 10086.
                    EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Warning, 10086);
                }
                catch (Exception)
                {
                }
            }
            
        }
    }
}
