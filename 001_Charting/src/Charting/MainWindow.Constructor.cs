/*
 * Builds the backtester window and runs a chosen strategy over bars from the active chart,
 * recorded sessions or generated data. The constructor creates every control, puts them in a
 * single-column layout and a guided step layout, and wires their events. A run goes through
 * CreateRunSettings, which gathers bars and costs into a FilterState, then Backtest on a pool
 * thread, which fills trades and statistics, then ShowResults, which shows them through the filter
 * and sort boxes. The last run and its strategy stay in cachedPlan and currentProfile for copying,
 * re-showing and exporting. One job runs at a time, guarded by isBusy and cancelable through
 * cancelSource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Flow.Protocol;
using Flow.Terminal;
using Selvolor.Indicators;

namespace Charting;

/// <summary>The strategy backtester: constructor, step navigator, runs and the result views.</summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The chart whose active instrument feeds auto mode; it is null when the window opens without
    /// one, which also preselects manual mode.
    /// </summary>
    private readonly ChartPane instrumentSource;
    private readonly ComboBox del;
    /// <summary>
    /// dec becomes the content of its own results tab.
    /// </summary>
    private readonly StackPanel dec;
    private static readonly TimeZoneInfo localZone = FindTimeZone();
    /// <summary>
    /// Eleven widths, one per trade cell; the count also caps the sort column that FilterTrades
    /// accepts.
    /// </summary>
    private static readonly int[] columnWidths = { 56, 120, 84, 40, 120, 40, 84, 84, 64, 48, 90 };

    /// <summary>Bar intervals offered for recorded and generated data: label and interval text.</summary>
    private static readonly (string, string)[] themeNames =
    {
        (StringTable.eU(), "15s"), (StringTable.dD(), "1m"), (StringTable.dd(), "5m"), (StringTable.dE(), "15m"),
    };

    /// <summary>Steps of the guided mode: 0 intro, 1 strategy, 2 data, 3 costs, 4 run.</summary>
    private const int RunStep = 4;

    /// <summary>
    /// Controls are created first, then placed in the layouts, and the event handlers are attached
    /// near the end, after every control they touch exists.
    /// </summary>
    public MainWindow(TradeManager appState, ChartPane chart)
    {
        settingsStore = appState;
        instrumentSource = chart;
        Title = StringTable.fF();
        Width = 1240;
        Height = 820;
        Background = Charting.Theme.WindowBackground;
        // These settings only give starting values here: the last symbol, the default quantity and
        // the guided flag.
        AppSettings settings = appState.GetSettings();

        profileCombo = new ComboBox { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch };
        parameterPanel = new StackPanel { Spacing = 6 };
        inputBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56, Watermark = nameof(inputBox) };
        // The three mode radios share a group name, so checking one unchecks the others; auto
        // starts checked only when a chart was given.
        modeAutoRadio = new RadioButton { Content = nameof(modeAutoRadio), GroupName = nameof(MainWindow), IsChecked = chart != null };
        modeSessionRadio = new RadioButton { Content = nameof(modeSessionRadio), GroupName = nameof(MainWindow) };
        modeManualRadio = new RadioButton { Content = nameof(modeManualRadio), GroupName = nameof(MainWindow), IsChecked = chart == null };
        // Index 1 preselects the second interval, 1m.
        unitCombo = new ComboBox { ItemsSource = themeNames.Select(t => t.Item1).ToList(), SelectedIndex = 1, MinWidth = 90 };
        manualValueBox = new TextBox { Text = settings.LastSymbol, MinWidth = 120 };
        manualStartBox = new TextBox { Watermark = StringTable.Tp(), MinWidth = 120 };
        manualEndBox = new TextBox { Watermark = StringTable.Tp(), MinWidth = 120 };
        symbolInfoText = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { StringTable.R() } };
        symbolCombo = new ComboBox { MinWidth = 160 };
        sessionPanel = new StackPanel { Spacing = 2 };
        tickSizeText = new TextBox { MinWidth = 90 };
        tickValueText = new TextBox { MinWidth = 90 };
        statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4) };
        runButton = new Button { Content = nameof(runButton) };
        runButton.Classes.Add(StringTable.U());
        // Both this button and the guided run button start a run through OnApplyClicked.
        runButton.Click += OnApplyClicked;

        autoPanel = new StackPanel { Spacing = 6 };
        manualModePanel = new StackPanel { Spacing = 6 };
        manualModePanel.Children.Add(symbolCombo);
        manualModePanel.Children.Add(CreateRow(new Control[] { SessionButton(true), SessionButton(false) }));
        manualModePanel.Children.Add(sessionPanel);
        manualPanel = new StackPanel { Spacing = 6 };
        manualPanel.Children.Add(manualValueBox);
        manualPanel.Children.Add(CreateRow(new Control[] { manualStartBox, manualEndBox }));

        // The data title docks at the bottom and the costs title carries the dgn tip: the two
        // markers ReorganizeSections cuts the groups at.
        var dataTitle = CreateSectionTitle(nameof(instrumentSource));
        DockPanel.SetDock(dataTitle, Dock.Bottom);
        var costTitle = CreateSectionTitle(StringTable.dgn());
        ToolTip.SetTip(costTitle, StringTable.dgn());
        mainPanel = new StackPanel { Spacing = 8, Margin = new Thickness(4) };
        foreach (Control c in new Control[]
        {
            CreateSectionTitle(nameof(profileCombo)), profileCombo, parameterPanel, inputBox,
            dataTitle, CreateRow(new Control[] { modeAutoRadio, modeSessionRadio, modeManualRadio, unitCombo }), autoPanel, manualModePanel, manualPanel, symbolInfoText,
            costTitle, CreateRow(new Control[] { CreateLabel(nameof(tickSizeText)), tickSizeText, CreateLabel(nameof(tickValueText)), tickValueText }),
            runButton, statusText,
        })
            mainPanel.Children.Add(c);
        // ReorganizeSections runs once every control is in mainPanel, because it works on the
        // finished list of children.
        ReorganizeSections(mainPanel);

        // Result panels (RebuildHeader) and the tools beside them.
        guidedPanel = new StackPanel { Spacing = 4 };
        headerPanel = new StackPanel { Spacing = 4 };
        gridPanel = new StackPanel();
        stagePanelOne = new StackPanel { Spacing = 4 };
        stagePanelTwo = new StackPanel { Spacing = 8 };
        stagePanelThree = new StackPanel { Spacing = 8 };
        notesPanel = new StackPanel { Spacing = 8 };
        footerPanel = new StackPanel { Spacing = 4 };
        actionsFooterPanel = new StackPanel { Spacing = 4 };
        notesFooterPanel = new StackPanel { Spacing = 4 };
        fieldsPanel = new StackPanel { Spacing = 4 };
        dec = new StackPanel { Spacing = 8 };
        del = new ComboBox { MinWidth = 160 };
        limitBox = new TextBox { MinWidth = 80 };
        endDateBox = new TextBox { MinWidth = 110, Watermark = StringTable.Tp() };
        lotBox = new TextBox { MinWidth = 60, Text = settings.DefaultQty.ToString(CultureInfo.InvariantCulture) };
        filterBox = new TextBox { MinWidth = 120 };
        sortBox = new TextBox { MinWidth = 80 };
        noteBox = new TextBox { MinWidth = 220 };
        BuildToolbar();
        BuildActionBar();
        BuildNotesSection();
        // stagePanelOne holds wizardState, which ShowResults fills with the equity curve.
        stagePanelOne.Children.Add(new Border { Height = 260, Child = wizardState });
        RebuildHeader();

        var summary = new StackPanel { Spacing = 10 };
        summary.Children.Add(guidedPanel);
        summary.Children.Add(headerPanel);
        tabs = new TabControl();
        // The tab order is summary, trade list, equity curve, stagePanelTwo, dec, then notes.
        tabs.Items.Add(CreateTab(nameof(guidedPanel), new ScrollViewer { Content = summary }));
        tabs.Items.Add(CreateTab(nameof(gridPanel), new ScrollViewer { Content = gridPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }));
        tabs.Items.Add(CreateTab(nameof(stagePanelOne), stagePanelOne));
        tabs.Items.Add(CreateTab(nameof(stagePanelTwo), new ScrollViewer { Content = stagePanelTwo }));
        tabs.Items.Add(CreateTab(nameof(dec), new ScrollViewer { Content = dec }));
        tabs.Items.Add(CreateTab(nameof(notesPanel), new ScrollViewer { Content = notesPanel }));

        // Guided layout: step list and navigator on the left, the active step's slot beside it.
        sectionSlots = Enumerable.Range(0, MaxSectionCount).Select(_ => (Panel)new StackPanel { Spacing = 8 }).ToArray();
        // Slot 0 is the intro step and slot RunStep holds the guided run button, so sectionSlots
        // needs at least RunStep + 1 slots for GoToStep to index.
        sectionSlots[0].Children.Add(new TextBlock { Text = nameof(sectionSlots), TextWrapping = TextWrapping.Wrap });
        var guidedRun = new Button { Content = nameof(runButton) };
        guidedRun.Classes.Add(StringTable.U());
        guidedRun.Click += OnApplyClicked;
        sectionSlots[RunStep].Children.Add(guidedRun);
        // checks gets one entry per step, 0 through RunStep, so checks.Count - 1 is always the run
        // step.
        checks = new List<Entry>();
        guidedStepsPanel = new StackPanel { Spacing = 4, Width = 150, Margin = new Thickness(0, 0, 10, 0) };
        for (int i = 0; i <= RunStep; i++)
        {
            var row = new Button { Content = (i + 1).ToString(CultureInfo.InvariantCulture), HorizontalAlignment = HorizontalAlignment.Stretch };
            // Each row button gets its own handler object holding its step index, so a click knows
            // which row it came from.
            row.Click += new RowSelectHandler { Row = i, Owner = this }.OnRowClick;
            checks.Add(new Entry { Step = i, Row = row });
            guidedStepsPanel.Children.Add(row);
        }
        backButton = new Button { Content = nameof(backButton) };
        nextButton = new Button { Content = nameof(nextButton) };
        // Back from step 0 stays on 0, because GoToStep clamps the index.
        backButton.Click += (_, _) => GoToStep(activeSection - 1);
        // Next marks the current step done before moving on, so FirstPendingStep passes over it
        // afterward.
        nextButton.Click += (_, _) => { checks[activeSection].Done = true; GoToStep(activeSection + 1); };
        detailHost = new ContentControl();
        var guided = new DockPanel();
        var nav = CreateRow(new Control[] { backButton, nextButton });
        DockPanel.SetDock(nav, Dock.Bottom);
        DockPanel.SetDock(guidedStepsPanel, Dock.Left);
        guided.Children.Add(nav);
        guided.Children.Add(guidedStepsPanel);
        guided.Children.Add(new ScrollViewer { Content = detailHost });
        activeContent = guided;
        idlePanel = new DockPanel();
        idlePanel.Children.Add(new ScrollViewer { Content = mainPanel });

        // The left column is fixed at 560 px; the tabs take the rest because a DockPanel's last
        // child fills the remaining space.
        contentHost = new ContentControl { Width = 560, Margin = new Thickness(0, 0, 10, 0) };
        var root = new DockPanel { Margin = new Thickness(10) };
        var toggles = BuildToggleRow();
        DockPanel.SetDock(toggles, Dock.Top);
        DockPanel.SetDock(contentHost, Dock.Left);
        root.Children.Add(toggles);
        root.Children.Add(contentHost);
        root.Children.Add(tabs);
        Content = root;

        // Picking another strategy rebuilds its inputs and reason, and makes step 1 and every
        // later step pending again.
        profileCombo.SelectionChanged += (_, _) => { RebuildParameters(); LoadReason(); ResetFrom(1); };
        symbolCombo.SelectionChanged += (_, _) => RefreshSessions();
        // Changing the data mode updates which panels show, and makes the data step and every
        // later step pending again.
        foreach (RadioButton radio in new[] { modeAutoRadio, modeSessionRadio, modeManualRadio })
            radio.IsCheckedChanged += (_, _) => { UpdateVisibility(); ResetFrom(2); };
        manualValueBox.LostFocus += (_, _) => UpdateVisibility();
        // GetSettings here returns the indicator cache (RunContext reads it the same way). When it
        // is null, no refresh handler is attached and no profiles are loaded below.
        GetSettings()?.AddChangedHandler(ScheduleRefresh);
        // Closing detaches the handler so the cache stops calling into a closed window, and
        // cancels any running job.
        Closed += (_, _) => { GetSettings()?.RemoveChangedHandler(ScheduleRefresh); cancelSource?.Cancel(); };

        RefreshSymbols();
        RefreshSessions();
        if (GetSettings() != null) RefreshProfiles();
        else statusText.Text = StringTable.TM();
        UpdateVisibility();
        // Guided mode is applied last, after the inputs and panel visibility are set.
        SetGuidedMode(settings.BtGuided);
    }

    /// <summary>
    /// The caption is a handler method's name; the click only passes check to SetSessionChecks.
    /// </summary>
    private Button SessionButton(bool check)
    {
        var b = new Button { Content = check ? nameof(OnSelectAllClicked) : nameof(OnSelectNoneClicked) };
        b.Click += (_, _) => SetSessionChecks(check);
        return b;
    }

    /// <summary>
    /// Lays the controls out left to right, in the given order, with 8 px gaps.
    /// </summary>
    private static StackPanel CreateRow(Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Control c in items) row.Children.Add(c);
        return row;
    }

    /// <summary>Symbol root for comparing journal and backtest symbols (ESZ6 and ES both give ES).</summary>
    internal static string SymbolRoot(string symbol) => ContractSpecs.Root(symbol ?? "");

    private void ShowSymbolInfo(string symbol)
    {
        // The result of TryGet is not checked; whatever tick and value it gives are shown and
        // passed to ShowTicks.
        ContractSpecs.TryGet(symbol, out double tick, out double value);
        symbolInfoText.Text = symbol + StringTable.hp() + FormatValue(tick) + StringTable.hp() + FormatValue(value);
        ShowTicks(tick, value);
    }

    /// <summary>The current parameter set of the selected strategy, under the optimizer fields.</summary>
    private void RebuildDetails()
    {
        // Cleared first, so with no strategy selected the area stays empty.
        footerPanel.Children.Clear();
        StrategyInfo profile = SelectedProfile;
        if (profile == null) return;
        // The collected values are also kept in parameterValues, and the text lists them as
        // JoinSorted orders them.
        parameterValues = CollectNumericValues(profile);
        footerPanel.Children.Add(new TextBlock { Text = JoinSorted(parameterValues), TextWrapping = TextWrapping.Wrap, Classes = { StringTable.R() } });
    }

    private sealed partial class NumericInputHandler
    {
        /// <summary>Stores a number typed into a parameter box; other text puts the stored value back.</summary>
        internal void HandleApply(object sender, RoutedEventArgs e)
        {
            string text = (InputBox.Text ?? "").Trim();
            // Only an invariant-culture number is accepted: "2.5" is stored, while "1,5" fails to
            // parse and the box shows the stored value again.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                // The trimmed text itself is stored, not a reformatted number.
                Descriptor.Value = text;
                // The value is also saved as an input of the strategy, keyed by its short name and
                // the option name.
                Descriptor.Selection.Window.GetSettings().SetIndicatorInput(Descriptor.Selection.Profile.GetShortName(), Descriptor.OptionName, text);
            }
            else InputBox.Text = Descriptor.Value;
        }
    }

    // ---- guided steps --------------------------------------------------------------------------

    private sealed class Entry
    {
        /// <summary>
        /// Step indexes both checks and sectionSlots; Done is set by Next or a finished run and
        /// cleared by ResetFrom.
        /// </summary>
        public int Step;
        public bool Done;
        public Button Row;

        public int Index() => Step;
    }

    /// <summary>Shows one step's slot; the index is clamped to the steps there are.</summary>
    private void GoToStep(int step)
    {
        // Clamped to 0 through checks.Count - 1, so Next on the last step stays there.
        activeSection = Math.Clamp(step, 0, checks.Count - 1);
        detailHost.Content = sectionSlots[activeSection];
        // Only the active step's row gets the highlight class.
        foreach (Entry e in checks)
            e.Row.Classes.Set(StringTable.V(), e.Index() == activeSection);
        backButton.IsEnabled = activeSection > 0;
        nextButton.IsEnabled = activeSection < checks.Count - 1;
    }

    /// <summary>The first step not yet done; the last step when all are.</summary>
    private int FirstPendingStep() => checks.FirstOrDefault(e => !e.Done)?.Index() ?? checks.Count - 1;

    /// <summary>Marks the step and every later one as not done, after an input they rest on changed.</summary>
    private void ResetFrom(int step)
    {
        // Clears Done on the entries that MinCountFilter, with Minimum set to step, keeps.
        foreach (Entry e in checks.Where(new MinCountFilter { Minimum = step }.HasCountAtLeast)) e.Done = false;
        // The guided view then moves back if it shows a step past the first pending one. For
        // example, after a strategy change on the run step, step 1 is pending again and becomes
        // the active step.
        if (guidedEnabled && activeSection > FirstPendingStep()) GoToStep(FirstPendingStep());
    }

    /// <summary>
    /// These two turn guided mode on and off.
    /// </summary>
    private void OnSelectAllClicked(object sender, RoutedEventArgs e) => SetGuidedMode(true);
    private void OnSelectNoneClicked(object sender, RoutedEventArgs e) => SetGuidedMode(false);

    // ---- runs ----------------------------------------------------------------------------------

    private async void OnApplyClicked(object sender, RoutedEventArgs e) => await RunStrategyAsync();
    /// <summary>
    /// Cancels the running job; cancelSource is null when no job runs, so nothing happens then.
    /// </summary>
    private void OnRestoreClicked(object sender, RoutedEventArgs e) => cancelSource?.Cancel();
    private async void OnRenameClicked(object sender, RoutedEventArgs e) => await SaveFilesAsync();
    private async void OnMoveClicked(object sender, RoutedEventArgs e) => await ExportAllAsync();

    /// <summary>Shows the last run again through the current filter and sort.</summary>
    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        // Filter and sort are applied again to the kept run, without running the strategy again.
        if (cachedPlan?.trades != null) ShowResults(cachedPlan);
    }

    /// <summary>Copies the summary and the shown trades as tab-separated text.</summary>
    private async void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        // Nothing is copied until a run has finished.
        if (cachedPlan?.trades == null || currentProfile == null) return;
        var lines = new List<string> { BuildSummary(currentProfile, cachedPlan) };
        // After the summary line, each shown trade becomes one tab-separated line, in filter and
        // sort order.
        lines.AddRange(FilterTrades(cachedPlan).Select(t => string.Join('\t', TradeCells(t))));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a top level or a clipboard, the text is dropped without notice.
        if (clipboard != null) await clipboard.SetTextAsync(string.Join(Environment.NewLine, lines));
    }

    /// <summary>Keeps the note as the selected strategy's reason.</summary>
    private void OnSortClicked(object sender, RoutedEventArgs e)
    {
        // The note is copied into inputBox before SaveReason is called.
        inputBox.Text = noteBox.Text;
        SaveReason();
    }

    /// <summary>Opens the selected strategy's script in the default editor.</summary>
    private void OnPauseClicked(object sender, RoutedEventArgs e)
    {
        // The strategy's name is passed to OpenUrl.
        if (SelectedProfile != null) MainWindow2.OpenUrl(SelectedProfile.GetName());
    }

    /// <summary>
    /// Runs one job at a time: the run button turns into a cancel button, the job reports to the
    /// status line, and a cancel ends it quietly.
    /// </summary>
    private async Task RunWithCancellationAsync(Func<CancellationToken, IProgress<string>, Task> job)
    {
        // A call made while a job runs returns at once, without starting its job.
        if (isBusy) return;
        using var source = new CancellationTokenSource();
        // Stored in the field so that OnRestoreClicked and closing the window can cancel this job.
        cancelSource = source;
        isBusy = true;
        object caption = runButton.Content;
        // The run button's caption changes while the job runs, and finally puts the old caption
        // back.
        runButton.Content = nameof(OnRestoreClicked);
        try
        {
            // Progress<T> posts each report to the context it was created on, here the UI thread,
            // so a job running elsewhere can still update the status line.
            await job(source.Token, new Progress<string>(s => statusText.Text = s));
        }
        catch (OperationCanceledException)
        {
            // A canceled job ends with a fixed status line instead of an error.
            statusText.Text = nameof(OnRestoreClicked);
        }
        catch (Exception ex)
        {
            statusText.Text = ex.Message;
        }
        finally
        {
            runButton.Content = caption;
            isBusy = false;
            // Cleared so a later cancel does nothing; the using then disposes the source.
            cancelSource = null;
        }
    }

    /// <summary>The last run with its strategy, and the file an export of it goes to.</summary>
    private bool TryGetSelection(out StrategyInfo profile, out FilterState session, out string target)
    {
        profile = currentProfile;
        session = cachedPlan;
        target = null;
        // Without a finished run, the status line says so and there is no export target.
        if (profile == null || session?.trades == null)
        {
            statusText.Text = nameof(cachedPlan);
            return false;
        }
        // The target is in the script storage folder, named after the strategy and the local time
        // to the second; no extension is added here.
        target = Path.Combine(IndicatorCache.GetStorageDirectory(), profile.GetShortName() + "_" +
            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// The plan of a run from the inputs: the bars of the chosen source, tick size and value, the
    /// costs of the settings and the quantity. Null (with the reason in the status line) when the
    /// data or a number is missing.
    /// </summary>
    private FilterState CreateRunSettings()
    {
        // Costs, starting capital and account are read from the settings at the moment of the run.
        AppSettings settings = settingsStore.GetSettings();
        var plan = new FilterState
        {
            commission = settings.BtCommissionPerSide,
            slippageTicks = settings.BtSlippageTicks,
            startingCapital = settings.BtStartingCapital,
            account = settings.TraderName,
        };
        // An unreadable or non-positive lot box gives 1, and anything under 1 is raised to 1, so
        // 0.5 gives 1.
        if (!TryReadPositive(lotBox, out double qty)) qty = 1;
        plan.qty = Math.Max(1, qty);
        string interval = SelectedUnitSymbol();
        List<Bar> bars;
        List<TradeTick> ticks = new();
        // Auto mode uses the chart's own bars and interval and ignores the interval box.
        if (modeAutoRadio.IsChecked == true)
        {
            Instrument instrument = instrumentSource?.ActiveInstrument;
            if (instrument == null) { statusText.Text = StringTable.TO(); return null; }
            // Bars and ticks are copied under the shared state lock, so both come from the same
            // moment.
            lock (settingsStore.GetState().Sync) (bars, ticks) = (instrument.GetSeries().GetBars(instrument.GetBarIntervalMs()), instrument.GetTicks().ToList());
            plan.path = instrument.GetInfo().Sym;
            plan.intervalMs = instrument.GetBarIntervalMs();
        }
        else if (modeSessionRadio.IsChecked == true)
        {
            // Each checked box carries its recorded document in Tag.
            List<Document> chosen = sessionPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (Document)c.Tag).ToList();
            if (chosen.Count == 0) { statusText.Text = StringTable.TP(); return null; }
            // The first chosen document supplies the symbol. Ticks from all chosen documents are
            // merged in time order and replayed into a fresh instrument, which builds bars at the
            // chosen interval.
            var replay = new Instrument(chosen[0].GetSymbol(), null);
            ticks = chosen.SelectMany(d => d.ReadTicks()).OrderBy(t => t.Ts).ToList();
            foreach (TradeTick t in ticks) replay.Apply(t);
            plan.intervalMs = CandleBuilder.ParseInterval(interval);
            bars = replay.GetSeries().GetBars(plan.intervalMs);
            plan.path = chosen[0].GetSymbol();
        }
        else
        {
            string symbol = (manualValueBox.Text ?? "").Trim();
            if (symbol.Length == 0) { statusText.Text = StringTable.TO(); return null; }
            // The end defaults to the current UTC time. The length is the number of days between
            // start and end when a valid start comes before the end, and otherwise the settings'
            // BarDays.
            DateTime end = TryReadDate(manualEndBox, out DateTime e) ? e : DateTime.UtcNow;
            double days = TryReadDate(manualStartBox, out DateTime s) && s < end ? (end - s).TotalDays : settings.BarDays;
            // Manual mode has no ticks, so its bars carry no delta.
            bars = CandleBuilder.GenerateBars(symbol, interval, 0, end, days);
            plan.path = symbol;
            plan.intervalMs = CandleBuilder.ParseInterval(interval);
        }
        // Any mode that yields no bars stops here.
        if (bars.Count == 0) { statusText.Text = StringTable.TO(); return null; }
        // Tick size and value must both be positive numbers typed in the boxes.
        if (!TryReadPositive(tickSizeText, out plan.tickSize) || !TryReadPositive(tickValueText, out plan.tickValue))
        {
            statusText.Text = StringTable.TO();
            return null;
        }
        // The first bar's time, which ShowResults uses as the start of the equity curve.
        plan.startedTicks = bars[0].Ts;
        // The bars take the boxes' tick size and value, and tape trades are matched to bars by
        // ToBars.
        plan.bars = IndicatorCache.ToBars(bars, ticks, new SymbolInfo(plan.path, plan.path, "", plan.tickSize, plan.tickValue, ""), plan.intervalMs);
        return plan;
    }

    /// <summary>
    /// A text without a time zone is taken as UTC, and the result stays in UTC.
    /// </summary>
    private static bool TryReadDate(TextBox box, out DateTime value) =>
        DateTime.TryParse((box.Text ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

    /// <summary>What a run reads (the bars and costs) and what it gives (the trades and their statistics).</summary>
    internal sealed class FilterState
    {
        public string path;
        /// <summary>
        /// A Unix ms time, the first bar's start.
        /// </summary>
        public long startedTicks;
        public long intervalMs;
        public Bars bars;
        /// <summary>
        /// qty starts at 1, and CreateRunSettings always sets it to 1 or more.
        /// </summary>
        public double tickSize, tickValue, commission, qty = 1, startingCapital;
        public int slippageTicks;
        public string account;
        /// <summary>
        /// Set by Backtest when the strategy could not be created or its run reported an error;
        /// null otherwise.
        /// </summary>
        public string error;
        /// <summary>
        /// Filled by Backtest; it stays null until a run has finished, which TryGetSelection and
        /// the copy handler check for.
        /// </summary>
        public List<JournalEntry> trades;
        public TradeStatistics statistics;
    }

    /// <summary>One run of the selected strategy over the plan's bars.</summary>
    private sealed class RunContext
    {
        public MainWindow Owner;
        public StrategyInfo Series;
        public FilterState Settings;

        public async Task RunAsync(CancellationToken token, IProgress<string> progress)
        {
            // The first report names the data and its bar count before the backtest starts.
            progress.Report(Settings.path + StringTable.hp() + Settings.bars.Count.ToString(CultureInfo.InvariantCulture));
            IndicatorCache cache = Owner.GetSettings();
            // Parameter values are read on the UI thread, before the work moves to a pool thread.
            Dictionary<string, double> values = Owner.CollectNumericValues(Series);
            // The token only keeps the backtest from starting after a cancel; it does not stop a
            // backtest that is already running.
            await Task.Run(() => Backtest(cache, Series, Settings, values), token);
            // A cancel that arrives while the backtest runs discards its result, and the previous
            // run stays shown.
            token.ThrowIfCancellationRequested();
            Owner.currentProfile = Series;
            Owner.cachedPlan = Settings;
            // A finished run marks the run step done.
            Owner.checks[RunStep].Done = true;
            Owner.ShowResults(Settings);
            progress.Report(Settings.error ?? BuildStatus(Settings));
        }
    }

    /// <summary>
    /// Path, trade count and signed net P&amp;L of all trades, not only the filtered ones.
    /// </summary>
    private static string BuildStatus(FilterState plan) =>
        plan.path + StringTable.hp() + plan.trades.Count.ToString(CultureInfo.InvariantCulture) + StringTable.hp() + FormatSignedNumber(plan.trades.Sum(t => t.Pnl));

    /// <summary>
    /// Runs the strategy over the plan's bars and turns its round trips into journal entries: each
    /// side pays the commission and the slippage, and the quantity scales the script's trades.
    /// </summary>
    private static void Backtest(IndicatorCache cache, StrategyInfo profile, FilterState plan, IReadOnlyDictionary<string, double> values)
    {
        // The list is replaced first, so even a failed run leaves an empty list of trades rather
        // than null.
        plan.trades = new List<JournalEntry>();
        Indicator instance = cache.CreateInstance(profile, out string error, values);
        // A null instance, or an indicator that is not a strategy, ends the run with empty
        // statistics and an error.
        if (instance is not Strategy strategy)
        {
            plan.error = error ?? StringTable.aeQ();
            plan.statistics = new TradeStatistics(plan.trades);
            return;
        }
        // Runs without ticks, so each bar is replayed from its OHLC alone.
        plan.error = IndicatorCache.Run(strategy, plan.bars, null).Error;
        // Point value is money per full price point; it is 1 unless tick size and value are both
        // positive.
        double pointValue = plan.tickSize > 0 && plan.tickValue > 0 ? plan.tickValue / plan.tickSize : 1;
        foreach (StrategyTrade t in strategy.Broker.Trades())
        {
            double qty = Math.Abs(t.Qty) * plan.qty;
            // Both sides pay commission and slippage. With commission 2.5, 1 tick of slippage,
            // tick 0.25 and tick value 12.5 (point value 50), each contract pays 15 per side, so 2
            // contracts pay 2 × 2 × 15 = 60.
            double costs = 2 * qty * (plan.commission + plan.slippageTicks * plan.tickSize * pointValue);
            // Entry and exit times are the start times of the trade's bars, in UTC.
            DateTime entry = DateTimeOffset.FromUnixTimeMilliseconds(plan.bars.Time[t.EntryBar]).UtcDateTime;
            DateTime exit = DateTimeOffset.FromUnixTimeMilliseconds(plan.bars.Time[t.ExitBar]).UtcDateTime;
            // Side comes from the sign of the script's quantity, and points are signed so that a
            // gain is positive for either side. P&L is the script's profit times the plan
            // quantity, less costs.
            plan.trades.Add(new JournalEntry
            {
                Account = plan.account,
                Sym = plan.path,
                Side = t.Qty > 0 ? StringTable.cp() : StringTable.cP(),
                Qty = qty,
                Entry = t.EntryPrice,
                Exit = t.ExitPrice,
                Points = Math.Sign(t.Qty) * (t.ExitPrice - t.EntryPrice),
                Pnl = t.Pnl * plan.qty - costs,
                Time = entry,
                DurationSec = (exit - entry).TotalSeconds,
                Setup = t.Tag,
                Notes = profile.GetShortName(),
            });
        }
        // Statistics cover every trade; ShowResults computes them again for the filtered set.
        plan.statistics = new TradeStatistics(plan.trades);
    }

    /// <summary>
    /// The trades the filter box keeps (text found in the side or the exit tag, any case), in the
    /// order of the sort box's column number (1-based; negative sorts descending).
    /// </summary>
    private IEnumerable<JournalEntry> FilterTrades(FilterState plan)
    {
        // An empty filter keeps every trade.
        string filter = (filterBox.Text ?? "").Trim();
        IEnumerable<JournalEntry> trades = plan.trades.Where(t => filter.Length == 0 ||
            t.Side.Contains(filter, StringComparison.OrdinalIgnoreCase) || t.Setup.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // An unreadable sort text, 0, or a column beyond the 11 cells leaves the filtered order
        // unchanged.
        if (!int.TryParse((sortBox.Text ?? "").Trim(), out int column) || column == 0 || Math.Abs(column) > columnWidths.Length)
            return trades;
        // Columns follow TradeCells: 1 side, 2 entry time, 3 entry, 4 quantity, 5 exit time
        // (sorted by entry time), 6 quantity, 7 exit, 8 P&L, 9 points, 10 duration, 11 setup. So
        // "-8" lists the largest profit first.
        Func<JournalEntry, IComparable> key = Math.Abs(column) switch
        {
            1 => t => t.Side, 2 or 5 => t => t.Time, 3 => t => t.Entry, 4 or 6 => t => t.Qty, 7 => t => t.Exit,
            8 => t => t.Pnl, 9 => t => t.Points, 10 => t => t.DurationSec, _ => t => t.Setup,
        };
        return column > 0 ? trades.OrderBy(key) : trades.OrderByDescending(key);
    }

    /// <summary>
    /// Eleven cells, matching columnWidths; the exit time is the entry time plus the duration.
    /// </summary>
    private static string[] TradeCells(JournalEntry t) =>
    [
        t.Side, FromUtc(t.Time).ToString(StringTable.Tp()), FormatNumber(t.Entry), FormatValue(t.Qty),
        FromUtc(t.Time.AddSeconds(t.DurationSec)).ToString(StringTable.Tp()), FormatValue(t.Qty), FormatNumber(t.Exit),
        FormatSignedNumber(t.Pnl), FormatNumber(t.Points), FormatDuration(TimeSpan.FromSeconds(t.DurationSec)), t.Setup,
    ];

    /// <summary>
    /// The value must not be of local kind, because a zero-offset DateTimeOffset rejects local
    /// times; Backtest's times are UTC.
    /// </summary>
    private static DateTime FromUtc(DateTime utc) => FromUnixMilliseconds(new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds());

    /// <summary>Summary, statistics, equity curve and trade list of a run, through the filter.</summary>
    private void ShowResults(FilterState plan)
    {
        RebuildHeader();
        // Statistics and the equity curve use the filtered trades, so the filter box also changes
        // the numbers.
        List<JournalEntry> shown = FilterTrades(plan).ToList();
        var stats = new TradeStatistics(shown);
        guidedPanel.Children.Clear();
        guidedPanel.Children.Add(new TextBlock { Text = currentProfile == null ? plan.path : BuildSummary(currentProfile, plan), FontWeight = FontWeight.SemiBold });
        if (plan.error != null) guidedPanel.Children.Add(new TextBlock { Text = plan.error, Foreground = Charting.Theme.Loss, TextWrapping = TextWrapping.Wrap });
        headerPanel.Children.Clear();
        BreakdownRow all = stats.Overall();
        headerPanel.Children.Add(BuildGrid(new List<string[]>
        {
            new[] { nameof(stats), nameof(all.Count) },
            new[] { nameof(all.Count), all.Count.ToString(CultureInfo.InvariantCulture) },
            new[] { nameof(all.WinRate), FormatPercent(all.Count > 0 ? all.WinRate : double.NaN) },
            new[] { nameof(all.Net), FormatSignedNumber(all.C()) },
            new[] { nameof(stats.ProfitFactor), FormatNumber(stats.ProfitFactor()) },
            new[] { nameof(stats.MaxDrawdown), FormatNumber(stats.MaxDrawdown()) },
            new[] { nameof(stats.LargestWin), FormatSignedNumber(stats.LargestWin()) },
            new[] { nameof(stats.LargestLoss), FormatSignedNumber(stats.LargestLoss()) },
            new[] { nameof(stats.AverageTrade), FormatDuration(TimeSpan.FromSeconds(stats.AverageTrade())) },
        }, new[] { 160, 120 }, 1));
        // The curve starts at the first bar's time with the starting capital and steps by each
        // shown trade's P&L at its exit time: 10000 followed by +200 and -50 gives 10000, 10200,
        // 10150.
        double equity = plan.startingCapital;
        var curve = new List<(long, double)> { (plan.startedTicks, equity) };
        foreach (JournalEntry t in shown.OrderBy(t => t.Time))
            curve.Add((new DateTimeOffset(t.Time.AddSeconds(t.DurationSec), TimeSpan.Zero).ToUnixTimeMilliseconds(), equity += t.Pnl));
        wizardState.SetData(curve, plan.startingCapital);
        gridPanel.Children.Clear();
        gridPanel.Children.Add(BuildHeaderRow());
        // Trades with zero or positive P&L use the profit color.
        foreach (JournalEntry t in shown)
            gridPanel.Children.Add(BuildRow(TradeCells(t), t.Pnl >= 0 ? Charting.Theme.Profit : Charting.Theme.Loss, false));
    }

    /// <summary>An export job's state: the window, the run and where it goes.</summary>
    private sealed class ExportContext
    {
        public MainWindow Window;
        public FilterState Session;
        public string Target;
    }

    /// <summary>Matches a text equal to Expected, ignoring case.</summary>
    private sealed class TextMatchFilter
    {
        /// <summary>
        /// Compared by ordinal value ignoring case; a null Expected matches only a null text.
        /// </summary>
        public string Expected;

        public bool Matches(string text) => string.Equals(text, Expected, StringComparison.OrdinalIgnoreCase);
    }
}
