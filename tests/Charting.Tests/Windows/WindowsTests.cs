/*
 * Holds the helpers shared by this partial test class and the replay and search tests. Field reads
 * a private instance field by reflection, and Click raises the button's routed click event
 * directly. The replay tests record ticks through Document.Record, list them with ReplaySession
 * and step through them while checking positions and prices.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Windows;

public partial class WindowsTests
{
    /// <summary>
    /// GetField on the runtime type does not find private fields declared on a base class. A
    /// misspelt name fails with a NullReferenceException.
    /// </summary>
    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// The event is raised directly, so no pointer input is needed.
    /// </summary>
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public void Replay_steps_through_a_recording_under_its_own_symbol()
    {
        string dir = Directory.CreateTempSubdirectory("charting-rec-").FullName;
        // Three ticks at 1 s, 2 s and 5 s are written into their own folder, so only this
        // recording is listed.
        foreach (var (ts, px) in new[] { (1_000L, 10.0), (2_000L, 10.5), (5_000L, 11.0) })
            Document.Record(new TradeTick("ES", ts, px, 2, 1), dir);
        var recording = Assert.Single(ReplaySession.ListRecordings(dir));
        Assert.Equal(3, recording.GetSize() / Document.RecordSize);

        var state = new AccountState();
        using var session = new ReplaySession(state);
        session.Load(recording);
        // The session replays under a symbol of its own, not under the recorded ES.
        Assert.NotEqual("ES", session.GetSymbol());
        Assert.Equal((3, 0), (session.GetTotalCount(), session.GetPosition()));
        // One second from the first tick takes in the tick at 2 s, which gives position 2 and a
        // last price of 10.5.
        session.Skip(1.0);
        Assert.Equal(2, session.GetPosition());
        Assert.Equal(10.5, state.GetSymbols()[session.GetSymbol()].GetLastPrice());
        session.Play();
        // Three more seconds pass the last tick at 5 s, so playback ends at position 3 and stops.
        session.Skip(3.0);
        Assert.Equal(3, session.GetPosition());
        Assert.False(session.IsPlaying());
        Assert.Equal(11.0, state.GetSymbols()[session.GetSymbol()].GetLastPrice());
    }

    [AvaloniaFact]
    public void Replay_window_loads_the_chosen_recording_into_its_chart_and_skips_15_seconds()
    {
        // The recording goes to the default folder and is deleted in finally.
        foreach (var (ts, px) in new[] { (1_000L, 10.0), (9_000L, 10.5), (30_000L, 11.0) })
            Document.Record(new TradeTick("NQ", ts, px, 1, -1));
        var recording = ReplaySession.ListRecordings(null).Single(r => r.GetSymbol() == "NQ");
        try
        {
            var window = new MainWindow4(new TradeManager(AppSettings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"))));
            var buttons = window.GetLogicalDescendants().OfType<Button>().ToList();
            // The combo index is found by symbol, because other recordings can share the default
            // folder.
            window.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = ReplaySession.ListRecordings(null).FindIndex(r => r.GetSymbol() == "NQ");
            Click(buttons.Single(b => (string)b.Content == "Pf"));
            Click(buttons.Single(b => (string)b.Content == "PL"));

            var session = Field<ReplaySession>(window, "session");
            // With ticks at 1 s, 9 s and 30 s, a 15 s skip from the first takes in the tick at 9 s
            // but not the one at 30 s, giving position 2 of 3.
            Assert.Equal((3, 2), (session.GetTotalCount(), session.GetPosition()));
            Assert.Equal(session.GetSymbol(), Field<App.Views.ChartPane>(window, "chart").DrawingKey);
        }
        finally { File.Delete(recording.GetPath()); }
    }

    [Fact]
    public void Search_finds_a_setting_and_a_script_by_its_text()
    {
        Directory.CreateDirectory(IndicatorCache.GetStorageDirectory());
        // A fresh GUID marker ensures only this script matches the text search.
        string marker = Guid.NewGuid().ToString("N"), script = Path.Combine(IndicatorCache.GetStorageDirectory(), "Known.cs");
        File.WriteAllText(script, "// " + marker + "\n");
        try
        {
            // The lower-case query must still find BtSlippageTicks. A settings hit shows the name
            // and the value 7 and carries no path.
            Assert.Contains(MainWindow2.Search(new AppSettings { BtSlippageTicks = 7 }, "btslippage"), h => h.Text.StartsWith("BtSlippageTicks") && h.Text.EndsWith("7") && h.Path == null);
            var hit = Assert.Single(MainWindow2.Search(new AppSettings(), marker));
            Assert.Equal(script, hit.Path);
        }
        finally { File.Delete(script); }
    }
}
