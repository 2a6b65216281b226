/*
 * Runs each built tool under mono against a fresh temp folder that holds a file-based registry and
 * event log, so tests never touch real machine state. Run seeds PROCESSOR_ARCHITECTURE and, if
 * given, an UninstallString, then starts the tool and requires exit code 0. It returns the tool's
 * stdout and any Application event entries, then deletes the folder. The assertions expect StandIn
 * to print "started: " with its path and arguments. ClientImeTests copy StandIn into both program
 * folders, and UninstallTests point an uninstall key at it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Starts a built tool under mono with its own registry and event-log folders.</summary>
static class Tool
{
    // The tests run from <root>/tests/bin/<Configuration>/net10.0/; the tools are built beside them.
    static readonly string Output = AppContext.BaseDirectory;
    /// <summary>
    /// BaseDirectory ends in a separator, so four ".." steps climb from net10.0 through the
    /// configuration folder, bin and tests to the root: /r/tests/bin/Debug/net10.0/ gives /r.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../.."));
    /// <summary>
    /// The parent of net10.0 is the configuration name, for example Debug, which picks the matching
    /// bin/Debug/net48 build of each tool.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Output).Parent!.Name;

    public const string Environment = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    /// <summary>
    /// The tests pair x86 with Native and AMD64 with Wow.
    /// </summary>
    public const string Native = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CitrixOnlinePluginPackWeb";
    public const string Wow = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\CitrixOnlinePluginPackWeb";
    public static readonly string StandIn = Path.Combine(Root, "stubs", "citrix-standin");

    /// <summary>Runs the tool; returns what the stand-in printed and the event-log entry files.
    /// Without <paramref name="canLog"/>, the event-log folder is a file, so no source can be created.</summary>
    public static (string Output, string[] Entries) Run(string folder, string arch, string? uninstallKey = null, string? uninstallString = null, bool canLog = true)
    {
        // Each run gets its own folder, so registry values and log entries can't carry over
        // between runs.
        string work = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string registry = Path.Combine(work, "registry"), eventLog = Path.Combine(work, "eventlog");
            SetValue(registry, Environment, "PROCESSOR_ARCHITECTURE", arch);
            if (uninstallKey != null) SetValue(registry, uninstallKey, "UninstallString", uninstallString!);
            // A plain file where the log folder should be makes writing any entry fail.
            if (!canLog) File.WriteAllText(eventLog, "");

            // Substring(4) drops the three-digit prefix and underscore, so "001_ClientIME" runs
            // ClientIME.exe.
            string name = folder.Substring(4);
            var start = new ProcessStartInfo("mono", Path.Combine(Root, folder, "bin", Configuration, "net48", name + ".exe"))
            {
                RedirectStandardOutput = true,
            };
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            start.Environment["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            using var process = Process.Start(start)!;
            // Stdout is read to the end before waiting, so a full pipe can't stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // This assertion sits inside try, so the temp folder is deleted even when the exit
            // code is wrong.
            Assert.Equal(0, process.ExitCode);

            string application = Path.Combine(eventLog, "Application");
            // Only the Application log is read; if it was never created, the tool logged nothing
            // and an empty array is returned.
            var entries = Directory.Exists(application)
                ? Directory.GetFiles(application).Select(File.ReadAllText).ToArray()
                : new string[0];
            return (output, entries);
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }

    static void SetValue(string registry, string key, string name, string value)
    {
        // The key becomes a lowercased path under LocalMachine, for example
        // registry/LocalMachine/system/currentcontrolset/control/session manager/environment.
        string folder = Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(folder);
        // values.xml is rewritten whole, so each key holds exactly the one value written last.
        File.WriteAllText(Path.Combine(folder, "values.xml"),
            $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
    }

    /// <summary>Asserts one Warning entry, id 10086, under the tools' source, naming the failure.</summary>
    public static void AssertWarning(string[] entries, string failure)
    {
        // Assert.Single fails on zero entries as well as on several.
        string entry = Assert.Single(entries);
        Assert.Contains("InstanceID: 10086", entry);
        Assert.Contains("EntryType: 2", entry); // Warning
        Assert.Contains("Source: PELNOTEC ICA Client", entry);
        Assert.Contains(failure, entry);
    }
}

/// <summary>Places and removes the stand-in under /Program Files..., so these run one at a time.</summary>
public class ClientImeTests : IDisposable
{
    const string Client = @"Citrix/ICA Client/wfica32.exe";
    static readonly string[] Folders = { "/Program Files", "/Program Files (x86)" };

    static void Install(bool installed)
    {
        // Both folders are handled, so the tool finds a client whichever folder its architecture
        // selects.
        foreach (string path in Folders.Select(f => Path.Combine(f, Client)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The overwrite flag lets repeated installs succeed; deleting a file that is already
            // gone doesn't throw.
            if (installed) File.Copy(Tool.StandIn, path, true);
            else File.Delete(path);
        }
    }

    // No stand-in is left under /Program Files... after a test.
    public void Dispose() => Install(false);

    [Theory]
    [InlineData("x86", "/Program Files/")]
    [InlineData("AMD64", "/Program Files (x86)/")]
    public void StartsTheClientForTheArchitectureWithLocalIme(string arch, string folder)
    {
        Install(true);
        var (output, entries) = Tool.Run("001_ClientIME", arch);
        // x86 expects the client under /Program Files, AMD64 under /Program Files (x86), with the
        // /localime:on argument added.
        Assert.Equal($"started: {folder}{Client} /localime:on\n", output);
        Assert.Empty(entries);
    }

    [Fact]
    public void LogsAWarningWhenNoClientIsInstalled()
    {
        Install(false);
        var (output, entries) = Tool.Run("001_ClientIME", "AMD64");
        Assert.Empty(output);
        Tool.AssertWarning(entries, "Win32Exception");

        // Where the warning can't be logged, it is dropped: Run asserts the tool still exits 0.
        (output, entries) = Tool.Run("001_ClientIME", "AMD64", canLog: false);
        Assert.Empty(entries);
    }
}

public class UninstallTests
{
    [Theory]
    [InlineData("002_UninstallCTXFull", "x86", Tool.Native)]
    [InlineData("002_UninstallCTXFull", "AMD64", Tool.Wow)]
    [InlineData("003_UninstallCTXWeb", "x86", Tool.Native)]
    [InlineData("003_UninstallCTXWeb", "AMD64", Tool.Wow)]
    public void StartsTheUninstallerWithCleanup(string tool, string arch, string key)
    {
        var (output, entries) = Tool.Run(tool, arch, key, Tool.StandIn + " /uninstall");
        Assert.Equal($"started: {Tool.StandIn} /uninstall /cleanup\n", output);
        Assert.Empty(entries);
    }

    [Theory]
    [InlineData("002_UninstallCTXFull")]
    [InlineData("003_UninstallCTXWeb")]
    public void StartsNothingWithoutAnEntryAndLogsAMalformedOne(string tool)
    {
        // With no uninstall key at all, the tool neither starts anything nor logs anything.
        var (output, entries) = Tool.Run(tool, "AMD64");
        Assert.Empty(output);
        Assert.Empty(entries);

        (output, entries) = Tool.Run(tool, "AMD64", Tool.Wow, Tool.StandIn + " uninstall");
        Assert.Empty(output);
        Tool.AssertWarning(entries, "ArgumentOutOfRangeException");

        (output, entries) = Tool.Run(tool, "AMD64", Tool.Wow, Tool.StandIn + " uninstall", canLog: false);
        Assert.Empty(entries);
    }
}
