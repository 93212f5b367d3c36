/*
 * Runs the installer end to end under Mono. An Xvfb fixture supplies the X display, and each test
 * gets a temporary HOME with its own Mono registry and desktop. The setup exe is driven silently
 * through switches, or through its form with xdotool clicks. AssertInstalled compares the
 * installed files with the payload.zip resource inside the same exe and checks the bridge, the
 * uninstall entry, uninstall.exe and the shortcut. The exe and repo paths come from assembly
 * metadata.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace FenmeTia.Tests;

/// <summary>Test helper: one Xvfb display for the class (Mono's Windows Forms needs X even in /silent mode).</summary>
public sealed class XDisplay : IDisposable
{
    readonly Process _xvfb;
    public readonly string Name;
    public XDisplay()
    {
        // -displayfd 1 makes Xvfb pick a free display and write its number to standard output.
        _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true });
        // ReadLine blocks until that number arrives; the ':' prefix makes it a DISPLAY value.
        Name = ":" + _xvfb.StandardOutput.ReadLine();
    }
    public void Dispose() { _xvfb.Kill(); _xvfb.WaitForExit(); }
}

public class SetupTests : IClassFixture<XDisplay>, IDisposable
{
    /// <summary>
    /// First throws if the test assembly lacks the key.
    /// </summary>
    static string Meta(string key) => typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
    static readonly string Exe = Meta("SetupExe"), Repo = Meta("RepoDir");
    readonly XDisplay _x;
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own home, which Dispose deletes.
    /// </summary>
    readonly string _home = Directory.CreateTempSubdirectory("fenmetia").FullName;
    string Indicators => Path.Combine(_home, ".config", "ATAS X", "Indicators");
    string UninstallEntry => Path.Combine(_home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/selvolorterminal/values.xml");
    string DesktopLink => Path.Combine(_home, "Desktop", "SELVOLOR TERMINAL.lnk");

    public SetupTests(XDisplay x) { _x = x; Directory.CreateDirectory(Path.Combine(_home, ".config", "ATAS X")); }
    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// exe is null for tools that are not .NET programs. ArgumentList keeps arguments with spaces
    /// whole.
    /// </summary>
    Process Start(string exe, string tool = "mono", params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { WorkingDirectory = _home, RedirectStandardOutput = true, RedirectStandardError = true };
        if (exe != null) psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = _home;
        psi.Environment["DISPLAY"] = _x.Name;
        // The repo's stub commands are put ahead of the system PATH.
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs", "cmd") + ":" + Environment.GetEnvironmentVariable("PATH");
        // The XDG variables are removed so that config and data paths follow the temporary HOME.
        foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }) psi.Environment.Remove(v);
        return Process.Start(psi);
    }

    void Run(string exe, params string[] args)
    {
        using var p = Start(exe, "mono", args);
        // Standard error is collected while the process runs, so that a non-zero exit shows it.
        var err = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "timed out");
        Assert.True(p.ExitCode == 0, err.Result);
    }

    static ZipArchive Payload() => new(Assembly.LoadFile(Exe).GetManifestResourceStream("payload.zip"));

    static void WaitFor(Func<bool> done, int seconds = 30)
    {
        // Polls every 200 ms and fails once the time limit is passed.
        for (var t = Stopwatch.StartNew(); !done(); Thread.Sleep(200))
            Assert.True(t.Elapsed.TotalSeconds < seconds, "timed out");
    }

    void AssertInstalled(string dir)
    {
        using var zip = Payload();
        // Entries with an empty Name are folders, so only files are compared, by size, after the
        // app/ prefix is removed.
        var app = zip.Entries.Where(e => e.FullName.StartsWith("app/") && e.Name.Length > 0).ToList();
        Assert.NotEmpty(app);
        foreach (var e in app)
            Assert.Equal(e.Length, new FileInfo(Path.Combine(dir, e.FullName["app/".Length..])).Length);
        // The payload carries the ATAS add-on when its project is in the tree.
        var bridge = zip.GetEntry("bridge/LorbeRio.dll");
        // The bridge is in the payload exactly when its project exists in the repo.
        Assert.Equal(File.Exists(Path.Combine(Repo, "004_LorbeRio", "LorbeRio.csproj")), bridge != null);
        if (bridge != null) Assert.Equal(bridge.Length, new FileInfo(Path.Combine(Indicators, "LorbeRio.dll")).Length);
        // The registry file puts a newline between the value's attributes.
        Assert.Contains($"<value name=\"InstallLocation\"\ntype=\"string\">{dir}</value>", File.ReadAllText(UninstallEntry));
        Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
        Assert.True(File.Exists(DesktopLink));
    }

    [Fact]
    public void SilentInstallThenQuietUninstall()
    {
        var dir = Path.Combine(_home, "SELVOLOR TERMINAL");
        Run(Exe, "/silent", "/dir:" + dir);
        AssertInstalled(dir);

        Run(Path.Combine(dir, "uninstall.exe"), "/uninstall", "/quiet");
        Assert.False(File.Exists(UninstallEntry));
        Assert.False(File.Exists(DesktopLink));
        // The install folder is polled for until it is gone, rather than checked once.
        WaitFor(() => !Directory.Exists(dir));
    }

    [Fact]
    public void SilentSwitchesLeaveOutShortcutsBridgeAndEntry()
    {
        var dir = Path.Combine(_home, "SELVOLOR TERMINAL");
        // A folder that holds no earlier install keeps what the user had in it.
        Directory.CreateDirectory(Path.Combine(dir, "notes"));
        Run(Exe, "/silent", "/dir:" + dir, "/noshortcuts", "/nobridge", "/noregister");
        Assert.True(Directory.Exists(Path.Combine(dir, "notes")));
        Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
        Assert.False(Directory.Exists(Indicators));
        Assert.False(File.Exists(DesktopLink));
        Assert.False(File.Exists(UninstallEntry));
    }

    [Fact]
    public void FormInstallButtonInstalls()
    {
        using var setup = Start(Exe);
        // --sync makes xdotool wait until a window with that name exists, then print its id.
        using var find = Start(null, "xdotool", "search", "--sync", "--name", "TorsaVan");
        Assert.True(find.WaitForExit(60_000), "the setup window did not open");
        var window = find.StandardOutput.ReadLine();
        Thread.Sleep(2000); // the window is mapped before the form takes input: an early click was seen to be lost
        // the pause lets the form see the pointer enter the control first: on a loaded machine a click sent with the
        // move was seen to miss the checkbox
        void Click(int x, int y) => Start(null, "xdotool", "mousemove", "--window", window, x.ToString(), y.ToString(), "sleep", "0.3", "click", "1").WaitForExit();

        // Coordinates are relative to the setup window.
        Click(30, 274);   // "Launch SELVOLOR TERMINAL": off, the payload's terminal is a Windows program
        Click(382, 366);  // INSTALL
        // The closing tag shows the uninstall entry is completely written before it is read.
        WaitFor(() => File.Exists(UninstallEntry) && File.ReadAllText(UninstallEntry).Contains("</values>"));
        // With no /dir the form installs under ~/.local/share/Programs.
        AssertInstalled(Path.Combine(_home, ".local", "share", "Programs", "SELVOLOR TERMINAL"));

        Click(382, 366);  // FINISH closes the window
        Assert.True(setup.WaitForExit(30_000), "the window did not close");
    }
}
