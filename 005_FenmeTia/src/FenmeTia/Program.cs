/*
 * Installs, reinstalls and removes a per-user desktop program from a zip embedded in this
 * executable. Main picks the mode from the arguments: /uninstall, /silent with switches, or
 * otherwise the interactive setup form. Install stops running copies and clears an earlier
 * install. It extracts the zip's app/ entries and, optionally, the bridge DLL into the indicator
 * folder. It then copies itself in as uninstall.exe, creates shortcuts and writes an HKCU
 * uninstall key. Uninstall reads the folder back from that key, removes the shortcuts and key, and
 * leaves deleting the folder to a delayed cmd process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace FenmeTia;

internal static class Program
{
    public const string AppName = "SELVOLOR TERMINAL";
    public const string ExeName = "SelvolorTerminal.exe";
    public const string Version = "3.0.0";
    public const string Platform = "ATAS X";
    public const string BridgeDll = "LorbeRio.dll";
    public const string BridgeWhat = "the ATAS X add-on (SELVOLOR Bridge + SELVOLOR Wave Clusters indicators)";
    public const string BridgeHint = "Installed. In ATAS X: restart it, then on a chart add the SELVOLOR Bridge indicator (and SELVOLOR Wave Clusters).";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelvolorTerminal";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // /uninstall is tested first, so it wins over /silent when both are given; /quiet is only
        // read in this branch.
        if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Uninstall(quiet: args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)));
            return;
        }
        if (args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)))
        {
            // Arg and Has are local functions, usable here although declared below. For example,
            // /dir:"D:\Apps\X" yields D:\Apps\X, and a missing switch yields "", which falls back
            // to DefaultDir.
            var dir = Arg("/dir:");
            if (dir.Length == 0) dir = DefaultDir;
            // One /noshortcuts switch turns off both shortcuts. The bridge is skipped when
            // BridgeFolder finds no ATAS X, and progress reports are discarded.
            Install(dir, !Has("/noshortcuts"), !Has("/noshortcuts"),
                Has("/nobridge") ? null : BridgeFolder(), (_, _) => { }, register: !Has("/noregister"));
            return;
        }
        // Only the first argument with the prefix counts; the prefix is cut off and surrounding
        // quotes trimmed.
        string Arg(string v) => args.FirstOrDefault(e => e.StartsWith(v, StringComparison.OrdinalIgnoreCase))?.Substring(v.Length).Trim('"') ?? "";
        bool Has(string w) => args.Any(e => e.Equals(w, StringComparison.OrdinalIgnoreCase));
        Application.Run(new SetupForm());
    }

    /// <summary>
    /// The per-user location needs no admin rights, and it contains AppName, which Uninstall
    /// requires before it deletes a folder.
    /// </summary>
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    /// ATAS X loads indicators and strategies from %APPDATA%\ATAS X; the folder is
    /// only offered when ATAS X is actually present.
    public static string? BridgeFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Platform);
        // Either the roaming folder or the Program Files folder counts as evidence. The result is
        // always the roaming Indicators path, and null means no bridge is installed.
        return Directory.Exists(folder) || Directory.Exists(@"C:\Program Files\ATAS X")
            ? Path.Combine(folder, "Indicators") : null;
    }

    /// <summary>
    /// Same path as BridgeFolder, but returned without any existence check.
    /// </summary>
    public static string DefaultBridgeFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Platform, "Indicators");

    /// Quantower's strategy folder when its installation is found.
    public static string? QuantowerStrategies()
    {
        // The roots are tried in order, and the first that has a TradingPlatform subfolder wins.
        foreach (var root in new[] { @"C:\Quantower", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Quantower"), @"D:\Quantower" })
            if (Directory.Exists(Path.Combine(root, "TradingPlatform")))
                return Path.Combine(root, "Settings", "Scripts", "Strategies");
        return null;
    }

    private static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SELVOLOR TERMINAL.lnk");
    private static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SELVOLOR TERMINAL.lnk");

    // ---------------------------------------------------------------- install

    public static Icon? AppIcon()
    {
        // The resource name must match exactly; null means the caller shows no custom icon.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("selvolor.ico");
        return s is null ? null : new Icon(s);
    }

    /// Optional ATAS X bridge indicators ship inside the installer and are
    /// copied into the ATAS X indicator folder, a separate destination from
    /// the app itself.
    public static void Install(string dir, bool desktop, bool startMenu, string? bridgeDir, Action<int, string> progress, bool register = true)
    {
        // progress receives a percentage from 0 to 100 and a status text.
        progress(2, "Closing a running SELVOLOR TERMINAL…");
        foreach (var p in Process.GetProcessesByName("SelvolorTerminal"))
        {
            // Each instance is first asked to close and killed after 5 seconds; errors, such as
            // the process having already exited, are ignored.
            try { p.CloseMainWindow(); if (!p.WaitForExit(5000)) p.Kill(); } catch { }
        }
        Directory.CreateDirectory(dir);

        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidOperationException("installer payload missing");
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);

        // Directory entries have an empty Name and are excluded. The empty check throws before
        // anything is deleted, so a broken payload leaves an existing install intact.
        var appEntries = zip.Entries.Where(e => NormalizedEntryPath(e).StartsWith("app/") && e.Name.Length > 0).ToList();
        if (appEntries.Count == 0) throw new InvalidOperationException("installer payload has no program files");
        // When the folder already holds a previous install, its top-level files and subfolders are
        // cleared, so a reinstall leaves no stale files from the previous version.
        var upgrade = File.Exists(Path.Combine(dir, ExeName));
        foreach (var old in upgrade ? Directory.GetFiles(dir) : Array.Empty<string>())
        {
            // The uninstaller may be this very process; keep it until after the copy.
            if (old.EndsWith("uninstall.exe", StringComparison.OrdinalIgnoreCase)) continue;
            // Locked files stay; extraction overwrites them later if it can.
            try { File.Delete(old); } catch { }
        }
        foreach (var sub in upgrade ? Directory.GetDirectories(dir) : Array.Empty<string>())
        {
            try { Directory.Delete(sub, recursive: true); } catch { }
        }

        // This is the uncompressed byte total, used both for progress and for EstimatedSize.
        var total = appEntries.Sum(e => e.Length);
        long done = 0;
        foreach (var e in appEntries)
        {
            // For example, app/lib/x.dll becomes dir\lib\x.dll.
            var target = Path.GetFullPath(Path.Combine(dir, NormalizedEntryPath(e).Substring("app/".Length)));
            // Entries resolving outside dir, for example through "..", are skipped. The trailing
            // separator stops a sibling folder such as "...TERMINAL2" from passing the prefix
            // test.
            if (!target.StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            e.ExtractToFile(target, overwrite: true);
            done += e.Length;
            // Copying covers 5–85%: with total 200 and done 50, the value is 5 + 80·50/200 = 25.
            // Long arithmetic avoids overflow, and Max(1, total) avoids division by zero.
            progress(5 + (int)(80L * done / Math.Max(1, total)), "Copying " + e.Name);
        }

        // INVARIANT: the bridge goes only to the selected ATAS X Indicators folder.
        if (bridgeDir is not null)
        {
            // Names pass through NormalizedEntryPath so that payloads zipped with backslash separators still match.
            var entry = zip.Entries.FirstOrDefault(e => NormalizedEntryPath(e) == "bridge/" + BridgeDll);
            // A payload without the bridge entry silently skips this step.
            if (entry is not null)
            {
                progress(87, $"Installing the {Platform} bridge…");
                Directory.CreateDirectory(bridgeDir);
                // Only IOException is reworded; other failures propagate and abort the install.
                try { entry.ExtractToFile(Path.Combine(bridgeDir, BridgeDll), overwrite: true); }
                catch (IOException) { throw new IOException("LorbeRio.dll is in use: close " + Platform + " and run setup again"); }
            }
        }

        progress(90, "Creating shortcuts…");
        var exe = Path.Combine(dir, ExeName);
        // ExecutablePath is the running setup program, which becomes the uninstaller.
        var src = Application.ExecutablePath;
        var uninstaller = Path.Combine(dir, "uninstall.exe");

        // The copy is skipped when setup already runs as uninstall.exe in this folder, since a
        // file cannot be copied onto itself.
        if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
            File.Copy(src, uninstaller, overwrite: true);

        // An unchecked shortcut is removed, so a reinstall reflects the current choice.
        if (startMenu) Shortcut(StartMenuLink, exe, dir); else TryDelete(StartMenuLink);
        if (desktop) Shortcut(DesktopLink, exe, dir); else TryDelete(DesktopLink);

        progress(96, "Registering…");
        if (register)
        {
            // CurrentUser so no admin prompt; Programs and Features lists it
            // for the current user only, like a per-user install.
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey);
            k.SetValue("DisplayName", AppName);
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "Selvolor");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", dir);
            // The path is quoted so install folders with spaces work.
            k.SetValue("UninstallString", $"\"{uninstaller}\" /uninstall");
            k.SetValue("QuietUninstallString", $"\"{uninstaller}\" /uninstall /quiet");
            // The value is in kilobytes: 52,428,800 bytes gives 51200.
            k.SetValue("EstimatedSize", (int)(total / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        progress(100, "Done");
    }

    private static void Shortcut(string link, string target, string workDir)
    {
        // Shell's WSH automation object keeps this dependency-free.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable"))!;
        dynamic sc = shell.CreateShortcut(link);
        sc.TargetPath = target;
        sc.WorkingDirectory = workDir;
        // ",0" selects the first icon embedded in the executable.
        sc.IconLocation = target + ",0";
        sc.Description = AppName;
        sc.Save();
    }

    /// <summary>
    /// Missing files and deletion errors are both ignored.
    /// </summary>
    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

    // --------------------------------------------------------------- uninstall

    private static void Uninstall(bool quiet)
    {
        string? dir = null;
        using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            dir = k?.GetValue("InstallLocation") as string;
        // Without the registry value, the folder holding this uninstaller is used.
        dir ??= Path.GetDirectoryName(Application.ExecutablePath);

        if (!quiet && MessageBox.Show(
                "Remove SELVOLOR TERMINAL from this PC?\n\nYour settings, journal, drawings and paper accounts in %APPDATA%\\FlowTerminal are kept.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        foreach (var p in Process.GetProcessesByName("SelvolorTerminal"))
        {
            // Unlike Install, this kills immediately, with no close request first.
            try { p.Kill(); p.WaitForExit(3000); } catch { }
        }

        TryDelete(StartMenuLink);
        TryDelete(DesktopLink);
        // throwOnMissingSubKey false makes a repeated uninstall harmless.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

        // The uninstaller is running out of the folder it deletes, so the
        // removal happens after it exits.
        if (dir is not null && Directory.Exists(dir) && dir.IndexOf(AppName, StringComparison.OrdinalIgnoreCase) >= 0
            && dir.IndexOfAny(new[] { '"', '%' }) < 0)
        {
            // The 2-second timeout gives this process time to exit. The guard above only allows
            // existing folders whose path contains AppName and has no quote or percent sign that
            // could alter this command line.
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{dir}\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        // This message appears while the folder removal is still pending in the background.
        if (!quiet) MessageBox.Show($"{AppName} was removed.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Backslashes become forward slashes so prefix and name comparisons work for either separator
    /// style.
    /// </summary>
    internal static string NormalizedEntryPath(ZipArchiveEntry e) => e.FullName.Replace('\\', '/');
}
