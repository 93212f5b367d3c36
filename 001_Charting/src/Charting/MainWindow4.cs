/*
 * Builds a replay window in which a toolbar picks a saved recording, controls play, pause, skip
 * and speed, and sets the bar interval of a ChartPane that shares the given TradeManager. A
 * ReplaySession is created over the manager's state, and loading a recording points the chart's
 * DrawingKey at that session's symbol. A 200 ms dispatcher timer refreshes the status text and
 * redraws the chart. Closing the window stops the timer, disposes the session and removes the
 * replayed symbol from the shared state's symbol set under its Sync lock.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using App.Controls;
using App.Resources;
using App.Views;

namespace Charting;

public sealed class MainWindow4 : Window
{
    readonly TradeManager manager;
    readonly ReplaySession session;
    readonly ChartPane chart;
    readonly TextBlock statusText;
    readonly DispatcherTimer timer;

    public MainWindow4(TradeManager tradeManager)
    {
        Title = StringTable.Pe();
        Width = 1300;
        Height = 800;
        Background = Charting.Theme.WindowBackground;

        manager = tradeManager;
        session = new ReplaySession(tradeManager.GetState());
        chart = new ChartPane(tradeManager) { DrawingKey = StringTable.PF() };
        // 60_000 matches what the interval box maps its default selection, index 1, to, so the
        // chart and the box agree before any change.
        chart.SetPendingTime(60_000);

        statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };

        var recordings = ReplaySession.ListRecordings(null);
        // Items are built by Select over the recordings list in its own order, so a combo box
        // index is also an index into recordings, and the load handler depends on this.
        var recordingBox = new ComboBox { MinWidth = 260, ItemsSource = recordings.Select(recording => $"{recording.GetName()}{StringTable.Jv()}{recording.GetStartTime().ToString(StringTable.aDx())}{StringTable.XP()}{recording.GetSize() / 1024}{StringTable.aDY()}").ToList(), VerticalAlignment = VerticalAlignment.Center };

        var loadButton = new Button { Content = StringTable.Pf() };
        var playButton = new Button { Content = StringTable.PG() };
        playButton.Classes.Add(StringTable.U());
        var pauseButton = new Button { Content = StringTable.Pg() };
        var skipButton = new Button { Content = StringTable.PL() };

        // The range check skips loading when nothing is selected, which is index -1. After Load,
        // DrawingKey switches to the session's symbol so the chart draws the replayed series, and
        // InvalidateVisual requests a redraw without waiting for the timer.
        loadButton.Click += delegate { if (recordingBox.SelectedIndex >= 0 && recordingBox.SelectedIndex < recordings.Count) { session.Load(recordings[recordingBox.SelectedIndex]); chart.DrawingKey = session.GetSymbol(); chart.InvalidateVisual(); } };
        playButton.Click += (_, _) => session.Play();
        pauseButton.Click += (_, _) => session.Pause();
        skipButton.Click += (_, _) => session.Skip(15.0);

        var speedBox = new ComboBox { ItemsSource = new[] { StringTable.PH(), StringTable.Ph(), StringTable.PI(), StringTable.Pi(), StringTable.PJ(), StringTable.Pj(), StringTable.PK(), StringTable.Pk() }, SelectedIndex = 2, VerticalAlignment = VerticalAlignment.Center };
        // Trailing 'x' characters are trimmed and the rest is parsed with the current culture.
        // SelectedIndex = 2 is set in the initializer before this handler is attached, so the
        // first selection does not call SetSpeed.
        speedBox.SelectionChanged += (_, _) => session.SetSpeed(double.Parse(((string)speedBox.SelectedItem!).TrimEnd('x')));

        var intervalBox = new ComboBox { ItemsSource = new[] { StringTable.eU(), StringTable.dD(), StringTable.dd(), StringTable.dE() }, SelectedIndex = 1, VerticalAlignment = VerticalAlignment.Center };
        intervalBox.SelectionChanged += delegate
        {
            // Index 0 gives 15_000, 2 gives 300_000 and 3 gives 900_000. Index 1, and -1 when
            // nothing is selected, fall to 60_000.
            chart.SetPendingTime(intervalBox.SelectedIndex switch { 0 => 15_000L, 2 => 300_000L, 3 => 900_000L, _ => 60_000L });
            chart.InvalidateVisual();
        };

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 6) };
        toolbar.Children.Add(new TextBlock { Text = StringTable.Pl(), Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(recordingBox); toolbar.Children.Add(loadButton); toolbar.Children.Add(playButton); toolbar.Children.Add(pauseButton); toolbar.Children.Add(skipButton);
        toolbar.Children.Add(new TextBlock { Text = StringTable.PM(), Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(speedBox);
        toolbar.Children.Add(new TextBlock { Text = StringTable.Pm(), Classes = { StringTable.R() }, VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(intervalBox);
        toolbar.Children.Add(statusText);

        // The placeholder stays in place because the timer writes status only after a recording
        // with entries is loaded.
        if (recordings.Count == 0) statusText.Text = StringTable.PN();

        var dock = new DockPanel { Margin = new Thickness(Charting.Theme.UsesCards() ? 8 : 0) };
        var toolbarCard = Charting.Theme.Card(toolbar, 2, 0);
        if (Charting.Theme.UsesCards()) toolbarCard.Margin = new Thickness(0, 0, 0, 8);
        // The toolbar docks at the top; the chart card is added last and fills the remaining
        // space.
        DockPanel.SetDock(toolbarCard, Dock.Top);
        dock.Children.Add(toolbarCard);
        dock.Children.Add(Charting.Theme.Card(chart, 0, 0));
        Content = dock;

        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += delegate
        {
            // The guard keeps the placeholder until the session has entries. The current time is
            // read as Unix milliseconds and shown in local time, together with position, total and
            // play state.
            if (session.GetTotalCount() > 0) statusText.Text = $"{session.GetSymbol()}{StringTable.hp()}{DateTimeOffset.FromUnixTimeMilliseconds(session.GetCurrentTime()).ToLocalTime().ToString(StringTable.Pn())}{StringTable.hp()}{session.GetPosition().ToString(StringTable.PO())}{StringTable.Po()}{session.GetTotalCount().ToString(StringTable.PO())}{StringTable.PP()}{(session.IsPlaying() ? StringTable.PQ() : StringTable.Pp())}{StringTable.Pq()}";
            // The redraw runs on every tick, five times a second, whether or not the session is
            // playing.
            chart.InvalidateVisual();
        };
        timer.Start();

        // The timer is stopped first so that no tick reads a disposed session. The symbol set
        // belongs to the manager's shared state, so it is changed under that state's Sync lock.
        Closed += (_, _) => { timer.Stop(); session.Dispose(); lock (manager.GetState().Sync) manager.GetState().GetSymbols().Remove(session.GetSymbol()); };
    }
}
