using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Windows;

public class WindowsTests
{
    [Fact]
    public void Replay_steps_through_a_recording_under_its_own_symbol()
    {
        string dir = Directory.CreateTempSubdirectory("charting-rec-").FullName;
        foreach (var (ts, px) in new[] { (1_000L, 10.0), (2_000L, 10.5), (5_000L, 11.0) })
            Document.Record(new TradeTick("ES", ts, px, 2, 1), dir);
        var recording = Assert.Single(ReplaySession.ListRecordings(dir));
        Assert.Equal(3, recording.C() / Document.RecordSize);

        var state = new AccountState();
        using var session = new ReplaySession(state);
        session.Load(recording);
        Assert.NotEqual("ES", session.GetSymbol());
        Assert.Equal((3, 0), (session.GetTotalCount(), session.GetPosition()));
        session.Skip(1.0);
        Assert.Equal(2, session.GetPosition());
        Assert.Equal(10.5, state.GetSymbols()[session.GetSymbol()].b());
        session.Play();
        session.Skip(3.0);
        Assert.Equal(3, session.GetPosition());
        Assert.False(session.IsPlaying());
        Assert.Equal(11.0, state.GetSymbols()[session.GetSymbol()].b());
    }

    [Fact]
    public void Search_finds_a_setting_and_a_script_by_its_text()
    {
        Directory.CreateDirectory(IndicatorCache.GetStorageDirectory());
        string marker = Guid.NewGuid().ToString("N"), script = Path.Combine(IndicatorCache.GetStorageDirectory(), "Known.cs");
        File.WriteAllText(script, "// " + marker + "\n");
        try
        {
            Assert.Contains(MainWindow2.Search(new AppSettings { BtSlippageTicks = 7 }, "btslippage"), h => h.Text.StartsWith("BtSlippageTicks") && h.Text.EndsWith("7") && h.Path == null);
            var hit = Assert.Single(MainWindow2.Search(new AppSettings(), marker));
            Assert.Equal(script, hit.Path);
        }
        finally { File.Delete(script); }
    }
}
