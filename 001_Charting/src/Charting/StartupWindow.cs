/*
 * Shows a borderless splash window whose progress bar follows a weighted list of readiness checks,
 * then fades into the main window. A 16 ms timer polls every check on each tick. Passed weight
 * over total weight gives progress. The first failing check is the blocker: its label goes in the
 * footer and it creeps the bar forward while it waits. Once nothing blocks after 1.6 s, or after
 * 45 s regardless, a closing sequence runs the ready handler, fades the window and invokes the
 * closed handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using App.Controls;
using App.Resources;
using Flow.Core;
using Flow.Terminal;

namespace Charting;
public sealed class StartupWindow : Window
{
    private readonly MainWindow3 service; private readonly TradeManager runtime; private readonly AnimatedBackdrop host;
    /// <summary>
    /// Each check is (label, weight, predicate). Most predicates also pass after a timeout, so one
    /// slow source does not hold startup indefinitely.
    /// </summary>
    private readonly DispatcherTimer timer; private readonly DateTime opened = DateTime.UtcNow; private readonly List<(string Label, double Weight, Func<bool> Ready)> checks = new();
    private bool closing; private DateTime closeStarted; private Action? exitDone; private Action? openedDone; private bool activated; private string? lastBlocker; private DateTime blockerSince = DateTime.UtcNow;
    public StartupWindow(MainWindow3 mainWindow, TradeManager manager) { service = mainWindow; runtime = manager; Title = StringTable.KN(); Width = 640; Height = 400; CanResize = false; SystemDecorations = SystemDecorations.None; WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brushes.Transparent; TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent }; try { Icon = new WindowIcon(AssetLoader.Open(new Uri(StringTable.DW()))); } catch { } host = new AnimatedBackdrop(); Content = host; host.PointerPressed += OnPointerPressed; BuildChecks(); timer = new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, Tick); Opened += OnOpened; }
    public void SetClosedHandler(Action contractDone) { exitDone = contractDone; }
    internal void CompleteProgress(double value) { timer.Stop(); host.TargetProgress = 1; host.Transition = value; host.InvalidateVisual(); }
    public void SetReadyHandler(Action handler) { openedDone = handler; }
    double Elapsed => (DateTime.UtcNow - opened).TotalSeconds;
    /// <summary>
    /// True once a non-simulator session has waited over 12 s without a connected link; several
    /// checks then pass so the window can close.
    /// </summary>
    bool LinkGaveUp => !runtime.GetSettings().UseSimulator && Elapsed > 12 && runtime.GetOrders().GetLinkStatus() != LinkStatus.Connected;
    private void BuildChecks()
    {
        var settings = runtime.GetSettings(); checks.Add((StringTable.ps(), 1, () => (DateTime.UtcNow - opened).TotalMilliseconds > 400));
        checks.Add((settings.UseSimulator ? StringTable.pt() : StringTable.pT(), 2, () => runtime.GetOrders().GetLinkStatus() is LinkStatus.Connected or LinkStatus.Error || LinkGaveUp));
        // Symbols are upper-cased and de-duplicated, so aapl and AAPL produce one check.
        foreach (string symbol in settings.Watchlist.Select(input => input.ToUpperInvariant()).Distinct())
        {
            checks.Add(($"{StringTable.pU()}{symbol}{StringTable.pu()}", 1, () =>
            {
                if (LinkGaveUp || runtime.GetOrders().GetLinkStatus() == LinkStatus.Error) return true;
                Instrument? instrument = runtime.ResolveInstrument(symbol);
                if (instrument == null) return Elapsed > 25;
                // Daily bars are required only when DailyBars is positive. Ticks are required only
                // when FractalHistoryDays is positive and there is no simulator. After 30 s the
                // check passes anyway.
                bool bars = settings.DailyBars <= 0 || instrument.GetDailyBars().Count > 0;
                bool history = settings.FractalHistoryDays <= 0 || runtime.HasSimulator() || instrument.GetTicks().Count > 0;
                return bars & history || Elapsed > 30;
            }));
        }
        checks.Add((StringTable.pV(), 1, () => { if (LinkGaveUp) return true; var c = runtime.GetPnl().a(settings.LastUnderlying); return c.Item4 != default || c.Item3 != null || Elapsed > 20; }));
        if (!Program.Debug) checks.Add((StringTable.pv(), 1, () => runtime.Reports?.IsInitialized() == true || Elapsed > 20));
    }
    void Tick(object? sender, EventArgs e)
    {
        double total = checks.Sum(s => s.Weight), passed = 0; string? blocker = null;
        // A predicate that throws counts as passed.
        foreach (var (label, weight, ready) in checks) { bool ok = true; try { ok = ready(); } catch { } if (ok) passed += weight; else blocker ??= label; }
        // With weights 1,2,1,1,1,1 (total 7), the first three passing give 4/7 ≈ 0.571. Three
        // seconds into the fourth blocking, it adds 1/7 × min(0.85, 3/6) ≈ 0.071, giving ≈ 0.643.
        double progress = total > 0 ? passed / total : 1; if (blocker != null && progress < 1) progress += checks.First(s => s.Label == blocker).Weight / total * Math.Min(.85, (DateTime.UtcNow - blockerSince).TotalSeconds / 6d);
        if (blocker != lastBlocker) { lastBlocker = blocker; blockerSince = DateTime.UtcNow; } host.TargetProgress = Math.Clamp(progress, 0, 1);
        host.FooterText = closing ? StringTable.pX() : LinkGaveUp && blocker == null ? StringTable.pw() : blocker ?? StringTable.pW();
        host.ShowDetails = Elapsed > 6 && !closing; host.InvalidateVisual();
        if (!closing && blocker == null && Elapsed > 1.6) Finish();
        if (Elapsed > 45 && !closing) Finish();
        if (closing)
        {
            // Timing is measured from closeStarted. Transition runs from 0 at 350 ms to 1 at 1300
            // ms, and at 350 ms the ready handler runs once and the window is activated on top.
            // Opacity fades between 1050 and 1350 ms. After 1380 ms the timer stops, and the
            // closed handler is taken and cleared so it runs only once.
            host.TargetProgress = 1; double milliseconds = (DateTime.UtcNow - closeStarted).TotalMilliseconds; host.Transition = Math.Clamp((milliseconds - 350) / 950, 0, 1);
            if (milliseconds > 350 && !activated) { activated = true; Topmost = true; try { openedDone?.Invoke(); } catch { } Activate(); }
            if (milliseconds > 1050) Opacity = Math.Max(0, 1 - (milliseconds - 1050) / 300); if (milliseconds > 1380) { timer.Stop(); Action? done = exitDone; exitDone = null; done?.Invoke(); }
        }
    }
    void Finish()
    {
        if (closing) return; closing = true; closeStarted = DateTime.UtcNow;
    }
    /// <summary>
    /// Clicking the details area while it is shown skips the wait; a left press elsewhere drags the
    /// window.
    /// </summary>
    void OnPointerPressed(object? sender, PointerPressedEventArgs e) { if (host.DetailsBounds.Contains(e.GetPosition(host)) && host.ShowDetails) { Finish(); return; } if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e); }
    async void OnOpened(object? sender, EventArgs e) { timer.Start(); try { await service.RefreshAsync(); } catch (Exception ex) { host.FooterText = StringTable.adb() + ex.Message; } }
}
