using System.Diagnostics;
using Xunit;

namespace Charting.Tests.Main;

/// <summary>The program's own start, as the README runs it: a real process on a virtual display.</summary>
public class StartTests
{
    static Process Run(string file, string args, Dictionary<string, string> env = null)
    {
        var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var (k, v) in env ?? new()) info.Environment[k] = v;
        return Process.Start(info)!;
    }

    [Fact]
    public void The_splash_hands_over_to_the_main_window_which_opens_onboarding()
    {
        using var xvfb = Run("Xvfb", ":87 -screen 0 1400x900x24");
        var env = new Dictionary<string, string> { ["DISPLAY"] = ":87", ["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory().FullName };
        using var app = Run("dotnet", Path.Combine(AppContext.BaseDirectory, "Charting.dll"), env);
        try
        {
            // The splash and the main window share the title key "KN"; the onboarding window ("no") opens only from
            // the splash's closed handler on a first start, after the splash has shown the main window.
            bool onboarding = false;
            for (var clock = Stopwatch.StartNew(); !onboarding && clock.Elapsed < TimeSpan.FromSeconds(60) && !app.HasExited; Thread.Sleep(500))
            {
                using var search = Run("xdotool", "search --onlyvisible --name ^no$", env);
                onboarding = search.StandardOutput.ReadToEnd().Trim().Length > 0;
                search.WaitForExit();
            }
            Assert.True(onboarding, app.HasExited ? app.StandardError.ReadToEnd() : "no onboarding window");
        }
        finally
        {
            if (!app.HasExited) app.Kill(true);
            xvfb.Kill();
        }
    }
}
