/*
 * Holds the terminal's user preferences as one JSON-serialized object and moves them between
 * memory and a settings file. Load reads the file, or starts from property defaults when it is
 * absent, then merges in any hotkeys it lacks and runs numbered upgrade steps gated by
 * StyleVersion, saving after each step. Save writes the whole object back to FilePath. ChartStyle,
 * ThemeColors, FractalPresetDef and ExtraChart are nested value bags serialized inside it, and
 * ThemeColors exposes computed checks that the upgrade steps use to spot older colour schemes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Resources;
using Charting;
using Flow.Terminal.Controls;

namespace Flow.Terminal;

/// <summary>
/// Plain settable properties with initializers, so a missing JSON property keeps its initializer
/// value after deserialization. A brand-new instance has StyleVersion 0, so it passes through every
/// upgrade step in Load, which can change defaults such as the chart candle type.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Shared by Load and Save. Apart from indentation these are default System.Text.Json options,
    /// so property names are written as declared and matched case-sensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string BridgeHost { get; set; } = StringTable.an();
    /// <summary>
    /// The default port comes from the protocol definition rather than a literal, so it follows
    /// that constant.
    /// </summary>
    public int BridgePort { get; set; } = Flow.Protocol.ProtocolInfo.DefaultPort;
    /// <summary>
    /// Load's version-10 step compares this against the same StringTable entry to tell whether the
    /// user has changed it.
    /// </summary>
    public string Token { get; set; } = StringTable.aN();
    public bool UseSimulator { get; set; } = true;
    public string DataConnection { get; set; } = StringTable.E();
    public List<string> Watchlist { get; set; } = new() { StringTable.aO(), StringTable.ao(), StringTable.aP(), StringTable.ap(), StringTable.aQ(), StringTable.aq(), StringTable.aR() };
    /// <summary>
    /// Uses the same StringTable entry as the first Watchlist item and the default ExtraChart
    /// symbol.
    /// </summary>
    public string LastSymbol { get; set; } = StringTable.aO();
    public string LastAccount { get; set; } = StringTable.E();
    public int DepthLevels { get; set; } = 40;
    public int HistoryMinutes { get; set; } = 120;
    public int BarDays { get; set; } = 5;
    public string ChartView { get; set; } = StringTable.ar();
    public int CandleSeconds { get; set; } = 60;   // 5s/15s/1m/3m/5m/10m/15m/30m/60m/4h
    /// <summary>Show the options key levels as chart lines AND alert lines. Default on.</summary>
    public bool ShowOptionsLevelsOnChart { get; set; } = true;

    // Fractal analysis — panel/palette + history window.
    public string FractalLens { get; set; } = StringTable.aS();  // Fractal | Wave (overlay off)
    public int FractalLength { get; set; } = 200;     // Fractal tab length slider (0–500)
    /// <summary>
    /// No initializer, so this and FractalDays start at 0 until the user or a loaded file sets
    /// them.
    /// </summary>
    public int FractalWave { get; set; }
    public int FractalDays { get; set; }
    public int FractalHistoryDays { get; set; } = 300;
    public string FractalPreset { get; set; } = StringTable.E();   // remembered last preset choice
    public int WaveAggSec { get; set; } = 86400;
    public int WaveDays { get; set; } = 200;
    public string WavePreset { get; set; } = StringTable.E(); // mirrors FractalPreset for Wave preset row
    // 3 saveable Fractal presets (tf,wave,days), editable via dbl-click.
    public List<FractalPresetDef> FractalPresets { get; set; } = new()
    {
        new FractalPresetDef { Name = StringTable.@as(), TfSec = 3600, Wave = 7,  Days = 100 },
        new FractalPresetDef { Name = StringTable.aT(),    TfSec = 900,  Wave = 10, Days = 100 },
        new FractalPresetDef { Name = StringTable.at(),    TfSec = 300,  Wave = 5,  Days = 100 }
    };
    public bool FractalShading { get; set; } = true;     // confluence/range shading + L/H labels
    public string FractalClusters { get; set; } = StringTable.aU();
    public bool ShowCvd { get; set; } = true;
    public double CvdWidth { get; set; } = 420;
    public string CvdCompare { get; set; } = StringTable.E();
    public string PriceCompare { get; set; } = StringTable.E();
    public string PriceCompareMode { get; set; } = StringTable.au();
    public string LicenseKey { get; set; } = StringTable.E();
    public string GexLevelsLicenseKey { get; set; } = StringTable.E();
    public string GexLevelsBaseUrl { get; set; } = StringTable.aV();
    public string FreeFlowApiKey { get; set; } = StringTable.E();
    public string FreeFlowBaseUrl { get; set; } = StringTable.E();
    public int OptionsRefreshSeconds { get; set; } = 60;  // options-panel auto-refresh (0 = manual only)
    /// <summary>
    /// Starts empty. Load's version-8 step adds a layout only to a list that already has entries.
    /// </summary>
    public List<WsLayout> Workspaces { get; set; } = new();
    /// <summary>
    /// Starts at 0. The shown code never checks it against Workspaces.Count.
    /// </summary>
    public int WorkspaceIndex { get; set; }
    public List<string> OptionsUnderlyings { get; set; } = new() { StringTable.av(), StringTable.aW(), StringTable.aw(), StringTable.aX(), StringTable.ax(), StringTable.aY(), StringTable.ay(), StringTable.aZ() };
    /// <summary>
    /// The comparer is set only on this constructed instance. The keys are the lookup side and the
    /// values come from the same StringTable entries as OptionsUnderlyings.
    /// </summary>
    public Dictionary<string, string> OptionsMap { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.aO()] = StringTable.av(), [StringTable.aP()] = StringTable.av(),
        [StringTable.ao()] = StringTable.aW(), [StringTable.az()] = StringTable.aW(),
        [StringTable.BA()] = StringTable.ax(), [StringTable.Ba()] = StringTable.ax(),
        [StringTable.aQ()] = StringTable.aY(), [StringTable.BB()] = StringTable.aY(),
        [StringTable.Bb()] = StringTable.ay(), [StringTable.BC()] = StringTable.aZ(),
    };
    /// <summary>
    /// Same entry as the first OptionsUnderlyings item and the value mapped from LastSymbol's
    /// default in OptionsMap.
    /// </summary>
    public string LastUnderlying { get; set; } = StringTable.av();
    public int RatioSmoothing { get; set; } = 100;      // % of toward-target applied per refresh
    public bool RatioTickRound { get; set; } = true;    // convert estimates to /ES|/GC|/NQ ticks
    /// <summary>
    /// Load's version-8 step resets any value other than this default or the am() entry back to
    /// this default.
    /// </summary>
    public string OptionsView { get; set; } = StringTable.aM();  // Dashboard | P/C Ratio | Wave | Maps | Walls | Skew | Flow
    public bool WaveSpaghetti { get; set; } = true;     // all nodes fanned vs a single best line
    public string WaveShape { get; set; } = StringTable.Bc();    // Line | Dots | Blend (fan rendering)
    public bool WaveColor { get; set; } = true;         // direction-coloured fan
    public bool WaveBackground { get; set; } = true;    // coloured regime background band
    public bool WaveStats { get; set; } = true;         // R² / slope / big-move stats line
    public int WaveForward { get; set; } = 1;           // nodes of real forward path shown (0 = off)
    public string WaveMatch { get; set; } = StringTable.BD();    // match score: Nodes | Expected Move
    public string WaveSession { get; set; } = StringTable.Bd();  // All | RTH | Overnight bar filter
    public bool WaveStatic { get; set; } = true;        // freeze the wave at its history-window snapshot, don't roll with live
    public int MonsterDays { get; set; } = 200;         // Skew/GEX monster history window (forward-capture start)
    public string WallMode { get; set; } = StringTable.BE();      // Both | Resistance | Support (wall tiers)
    /// <summary>
    /// No initializer, so it starts at 0.
    /// </summary>
    public double WallReach { get; set; }
    /// <summary>
    /// Load's version-9 step lifts an old stored value of exactly 250 to this 3000 default.
    /// </summary>
    public int DailyBars { get; set; } = 3000;          // daily fractal analysis window (bars back)
    public string BalanceCurves { get; set; } = StringTable.Be(); // daily fractal tab's Left panel: Normal Profiles | Volume Profile | VPC
    // Expected-move band widths, in sigma units. OrderFlow drives the range the order flow
    // currently cites (points and %) and the Options tab's planning card; Wall drives the +/-
    // lines on the dealer walls in the fan; Outer drives the outer +/- range drawn around
    // Forward and OptionsPrice.
    public double IvSigmaOrderFlow { get; set; } = 1.0;
    /// <summary>
    /// Wall and Outer default wider than OrderFlow: 1.0 &lt; 1.25 &lt; 1.5 sigma.
    /// </summary>
    public double IvSigmaWall { get; set; } = 1.25;
    public double IvSigmaOuter { get; set; } = 1.5;
    // EM callout labels on the order-flow chart (green/red per range, solid line + label each).
    public bool ShowIvLevels { get; set; } = true;
    public int DefaultQty { get; set; } = 1;
    /// <summary>
    /// An int array rather than a list; it serializes as a JSON number array of four entries by
    /// default.
    /// </summary>
    public int[] QtyPresets { get; set; } = { 1, 2, 3, 5 };
    public double DailyLossLimit { get; set; } = 1000;
    public bool ConfirmMarketOrders { get; set; }
    public int BracketStopTicks { get; set; } = 40;
    public int BracketTargetTicks { get; set; } = 80;
    public bool BracketEnabled { get; set; }
    public bool ShowTpo { get; set; }
    public int ActiveDesk { get; set; }
    public bool VpShowVwap { get; set; }

    public bool AutoFlattenOnLossLimit { get; set; }
    public bool JournalRequired { get; set; } = true;
    /// <summary>
    /// One default-constructed plan is present from the start, so a new settings file has one
    /// entry.
    /// </summary>
    public List<Flow.Core.PropPlan> PropPlans { get; set; } = new() { new Flow.Core.PropPlan() };
    public double PropLockBuffer { get; set; } = 100;

    public bool ShowBubbles { get; set; } = true;
    public bool ShowProfile { get; set; } = true;
    public bool ShowOptFlow { get; set; } = true;
    public bool ShowHeatmap { get; set; } = true;
    public int HeatmapBucketMs { get; set; } = 500;
    public double HeatmapHours { get; set; } = 6;
    public double HeatmapClipPct { get; set; } = 99.5;
    public double HeatmapOpacity { get; set; } = 0.85;
    public bool HeatmapBidAsk { get; set; } = true;
    public double BigTradeMinVolume { get; set; } = 90;    // min cumulative sweep volume to qualify
    public double BigTradeSinglePrint { get; set; } = 30;
    public int BigTradeWindowMs { get; set; } = 100;
    public int BigTradeMaxSpanTicks { get; set; } = 10;
    public double BubbleMinPx { get; set; } = 10;
    public double BubbleMaxPx { get; set; } = 34;
    public double ProfileValueArea { get; set; } = 70;
    public int LevelHours { get; set; } = 72;
    public bool RecordTicks { get; set; } = true;

    public string ZoneTools { get; set; } = StringTable.E();

    public string FredApiKey { get; set; } = StringTable.E();
    public string EiaApiKey { get; set; } = StringTable.E();
    public string SecContact { get; set; } = StringTable.E();
    public string MacroFund { get; set; } = StringTable.BF();
    public string MacroTab { get; set; } = StringTable.Bf();

    public List<DeskConfig> Desks { get; set; } = new();

    public int TpoPeriodMinutes { get; set; } = 30;
    public string TpoSession { get; set; } = StringTable.Bd();
    public bool VpPrevRth { get; set; } = true;
    public bool VpOvn { get; set; } = true;
    public bool VpRth { get; set; } = true;
    public double VpWidthPct { get; set; } = 25;
    public bool VpLabels { get; set; } = true;
    public string VpLeftMode { get; set; } = StringTable.BG();   // Low | Middle | High
    public double VpSmoothTicks { get; set; } = 0.6;   // bin span in ticks
    public bool VpExtendPrev { get; set; } = true;     // Extend toggle
    public List<Flow.Terminal.Controls.CustomVp> CustomVps { get; set; } = new();

    public double OptFlowMinPremium { get; set; } = 25000; // $ premium floor per trade
    public bool FpStackedZones { get; set; } = true;
    public int FpStackMin { get; set; } = 3;
    public bool FpNakedPoc { get; set; } = true;
    public bool FpUnfinished { get; set; } = true;
    public bool FpValueArea { get; set; } = true;
    public bool FpDeltaOutliers { get; set; } = true;
    /// <summary>
    /// A stored file replaces this whole dictionary. Load then copies back any default key the file
    /// lacks, so new default actions reach old files without overwriting the user's bindings.
    /// </summary>
    public Dictionary<string, string> Hotkeys { get; set; } = new()
    {
        [StringTable.Bg()] = StringTable.BH(), [StringTable.Bh()] = StringTable.BI(), [StringTable.Bi()] = StringTable.E(), [StringTable.BJ()] = StringTable.E(), [StringTable.Bj()] = StringTable.E(),
        [StringTable.BK()] = StringTable.Bk(), [StringTable.BL()] = StringTable.Bl(),
        [StringTable.BM()] = StringTable.Bm(), [StringTable.BN()] = StringTable.Bn(),
        [StringTable.BO()] = StringTable.Bo(), [StringTable.BP()] = StringTable.Bp(), [StringTable.BQ()] = StringTable.Bq(), [StringTable.BR()] = StringTable.Br(),
        [StringTable.BS()] = StringTable.Bs(), [StringTable.BT()] = StringTable.Bt(),
        [StringTable.BU()] = StringTable.Bu(), [StringTable.BV()] = StringTable.Bv(),
        [StringTable.BW()] = StringTable.Bw(), [StringTable.BX()] = StringTable.Bx(),
        [StringTable.BY()] = StringTable.By(), [StringTable.BZ()] = StringTable.Bz(),
        [StringTable.bA()] = StringTable.E(),
    };
    public bool AlertsEnabled { get; set; } = true;
    public bool AlertSound { get; set; } = true;
    public string AlertSoundName { get; set; } = StringTable.ba();  // Bell | Chime | Radar | Ping | Siren | Alarm | Custom
    public string AlertSoundFile { get; set; } = StringTable.E();
    public int AlertVolume { get; set; } = 70;                // 0..100
    public int AlertTouchTicks { get; set; } = 2;
    public int AlertRearmTicks { get; set; } = 8;
    public int AlertCooldownSec { get; set; } = 120;
    public bool AlertOptionsLevels { get; set; } = true;
    public bool AlertFractalLevels { get; set; } = true;
    public bool AlertSessionLevels { get; set; } = true;
    public bool BeEnabled { get; set; }
    public int BeTriggerTicks { get; set; } = 20;
    public int BeOffsetTicks { get; set; } = 1;
    public bool TrailEnabled { get; set; }
    public int TrailTriggerTicks { get; set; } = 40;
    public int TrailDistanceTicks { get; set; } = 20;
    public int TrailStepTicks { get; set; } = 4;
    public bool RiskSizing { get; set; }
    public double RiskUsd { get; set; } = 200;
    public bool ShowNews { get; set; } = true;
    /// <summary>"All Countries" = every country's events; otherwise comma/space-separated ISO codes (US, CA...).</summary>
    public string NewsCountries { get; set; } = StringTable.bB();
    public bool NewsIncludeMedium { get; set; }
    public int NewsBlockBeforeMin { get; set; } = 2;
    public int NewsBlockAfterMin { get; set; } = 2;
    public bool NewsBlockEnabled { get; set; }
    public bool McpEnabled { get; set; } = true;
    public int McpPort { get; set; } = 47012;
    public List<string> IndicatorsEnabled { get; set; } = new();
    /// <summary>
    /// The outer dictionary is case-insensitive on this constructed instance. The inner
    /// dictionaries are created by whatever code fills them.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> IndicatorInputs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool BtLimitOnTouch { get; set; }
    public int BtLatencyMs { get; set; }
    public double BtQueueAhead { get; set; }
    public double BtImpactTicks { get; set; }
    public bool BtDropBadBars { get; set; }
    public double BtCommissionPerSide { get; set; } = 2;  // per-side commission USD
    public int BtSlippageTicks { get; set; } = 1;
    public double BtStartingCapital { get; set; } = 50000;
    public double BtHalfSpreadTicks { get; set; } = 0.5;
    public string BtRollMode { get; set; } = StringTable.bb();   // None | BackAdjusted
    public bool BtGuided { get; set; } = true;
    /// <summary>
    /// Case-insensitive on the constructed instance; starts empty.
    /// </summary>
    public Dictionary<string, string> BtReasons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string LseApiKey { get; set; } = StringTable.E();
    public bool TelegramEnabled { get; set; }
    public string TelegramToken { get; set; } = StringTable.E();
    public string TelegramChatId { get; set; } = StringTable.E();
    public bool TelegramFills { get; set; } = true;
    public bool TelegramNewsHeadsUp { get; set; } = true;
    public string TraderName { get; set; } = StringTable.E();

    public bool FlowAlertStacked { get; set; } = true;
    public bool FlowAlertAbsorption { get; set; } = true;
    public bool FlowAlertBigIntoLevel { get; set; } = true;
    public bool FlowAlertCvdDivergence { get; set; } = true;

    public double FlowAbsorbShare { get; set; } = 0.25;

    public int FlowAbsorbTicks { get; set; } = 4;

    public int FlowLevelTicks { get; set; } = 4;

    public int FlowCvdLookback { get; set; } = 20;
    public int FlowAlertCooldownSec { get; set; } = 60;
    public List<string> JournalSetups { get; set; } = new()
        { StringTable.bC(), StringTable.bc(), StringTable.bD(), StringTable.bd(), StringTable.bE(), StringTable.be(), StringTable.bF(), StringTable.bf(), StringTable.bG() };
    public int BarSeconds { get; set; } = 60;
    public double ImbalanceRatio { get; set; } = 3;
    public double ImbalanceMinVolume { get; set; } = 10;
    public double BigTradeSize { get; set; } = 20;
    public double ColumnWidth { get; set; } = 96;
    public double RowHeight { get; set; } = 15;
    public bool ShowDeltaRow { get; set; } = true;
    /// <summary>
    /// Colour and chart-style objects are created with their own defaults. Load's version-6 and
    /// version-7 steps overwrite some of their fields in place.
    /// </summary>
    public ThemeColors Colors { get; set; } = new();
    public ChartStyle Chart { get; set; } = new();
    public string UiStyle { get; set; } = StringTable.C();
    public string ClusterSymbol { get; set; } = StringTable.E();
    public int ClusterTfSec { get; set; } = 1800;
    public int ClusterWave { get; set; } = 7;
    public int ClusterDays { get; set; } = 365;
    public bool ClusterLevels { get; set; } = true;
    public bool ClusterZones { get; set; } = true;
    public bool ClusterLabels { get; set; } = true;
    public bool ClusterStats { get; set; } = true;
    public bool ClusterSessions { get; set; } = true;
    public bool LseFractalHistory { get; set; } = true;

    public string ChartLayout { get; set; } = StringTable.bg();

    /// <summary>
    /// Three default extra charts. Two share one symbol with different timeframes: 300 and 15
    /// seconds.
    /// </summary>
    public List<ExtraChart> ExtraCharts { get; set; } = new()
    {
        new() { Symbol = StringTable.ao(), TfSec = 60 },
        new() { Symbol = StringTable.aO(), TfSec = 300 },
        new() { Symbol = StringTable.aO(), TfSec = 15 },
    };

    /// <summary>
    /// Records which upgrade steps in Load have already run; the highest step sets it to 10. A new
    /// file or a file without the property reads 0 and gets every step.
    /// </summary>
    public int StyleVersion { get; set; }
    /// <summary>
    /// Left false for new files. Load's version-10 step sets it for existing files that already
    /// hold a changed token or a key.
    /// </summary>
    public bool OnboardingDone { get; set; }

    /// <summary>
    /// Not written to JSON, so the location is never stored inside the file itself. Load sets it to
    /// the path it read from, and Save writes back there.
    /// </summary>
    [JsonIgnore] public string FilePath { get; private set; } = DefaultPath;
    /// <summary>
    /// Set only in Load's catch. It is private and a field, so System.Text.Json neither writes nor
    /// reads it.
    /// </summary>
    private bool _unread;
    /// <summary>
    /// Computed on each access under the user's ApplicationData folder. The subfolder name depends
    /// on Charting.Program.Debug, and the file name is fixed.
    /// </summary>
    public static string DefaultPath { get =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Charting.Program.Debug ? StringTable.ai() : StringTable.d(),
            StringTable.aJ()); }
    /// <summary>
    /// Returns a usable instance in every case except a failed first write. When the file is
    /// missing, the final Save creates it, and any exception from that call propagates to the
    /// caller.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        // A null argument falls back to the default location, so Load() and Load(DefaultPath)
        // behave the same.
        path ??= DefaultPath;
        AppSettings s;
        // Any read or parse failure is swallowed and yields a fresh default instance. That
        // instance never saves, so the unread file is not overwritten with defaults.
        try
        {
            // A file whose JSON is the literal null deserializes to null and becomes a default
            // instance without the unread flag, so the upgrade steps below write defaults over it.
            s = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new()
                : new AppSettings();
        }
        catch { s = new AppSettings { _unread = true }; }
        // Set before any Save call so the upgrade steps write to the path that was read, not
        // DefaultPath.
        s.FilePath = path;
        // Re-add any default hotkeys an older settings file doesn't have yet.
        foreach (var (k, v) in new AppSettings().Hotkeys)
            if (!s.Hotkeys.ContainsKey(k)) s.Hotkeys[k] = v;
        // The steps run in ascending order, and each is gated on the version before it. A file at
        // version 4 runs steps 5 through 10, and each step saves right after bumping the number.
        // An interrupted run therefore resumes at the next step, and save errors are ignored here.
        if (s.StyleVersion < 1)
        {
            // Only the exact aj() value changes. Because a new ChartStyle starts with aj(), new
            // settings also end up with aK().
            if (s.Chart.CandleType == StringTable.aj()) s.Chart.CandleType = StringTable.aK();
            s.StyleVersion = 1;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        // Forces Grid off once for every file below version 2, whatever the user had set.
        if (s.StyleVersion < 2)
        {
            s.Chart.Grid = false;
            s.StyleVersion = 2;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 3)
        {
            s.Chart.Vwap = false;
            s.StyleVersion = 3;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        // Worked example: a stored 100 becomes 120 here, then step 5 raises any value under 300 to
        // 300, so it ends at 300.
        if (s.StyleVersion < 4)
        {
            if (s.FractalHistoryDays == 100)
                s.FractalHistoryDays = 120;
            s.StyleVersion = 4;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 5)
        {
            if (s.FractalHistoryDays < 300)
                s.FractalHistoryDays = 300;
            s.StyleVersion = 5;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 6)
        {
            // Only one exact style value is replaced; any other stored UiStyle is kept.
            if (s.UiStyle == StringTable.ak())
                s.UiStyle = StringTable.C();
            // Resets eight chrome colours to the current defaults only when all three of
            // IsClassicChrome's fields match. Buy, Sell, Profit, Loss and Warn are left alone
            // here.
            if (s.Colors.IsClassicChrome)
            {
                var fresh = new ThemeColors();
                s.Colors.Background = fresh.Background;
                s.Colors.Panel = fresh.Panel;
                s.Colors.Line = fresh.Line;
                s.Colors.Grid = fresh.Grid;
                s.Colors.Text = fresh.Text;
                s.Colors.Dim = fresh.Dim;
                s.Colors.Faint = fresh.Faint;
                s.Colors.Accent = fresh.Accent;
            }
            s.StyleVersion = 6;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 7)
        {
            // Fresh instances supply the current default colours. Matching schemes are overwritten
            // field by field, so colours outside these checks keep user values.
            var dark = new ThemeColors();
            // The version-6 step may already have replaced a classic scheme, so by this point this
            // branch mostly catches the slate scheme. It also copies Warn, Loss and Profit, which
            // step 6 did not.
            if (s.Colors.IsClassicChrome || s.Colors.IsSlateChrome)
            {
                s.Colors.Background = dark.Background;
                s.Colors.Panel = dark.Panel;
                s.Colors.Line = dark.Line;
                s.Colors.Grid = dark.Grid;
                s.Colors.Text = dark.Text;
                s.Colors.Dim = dark.Dim;
                s.Colors.Faint = dark.Faint;
                s.Colors.Accent = dark.Accent;
                s.Colors.Warn = dark.Warn;
                s.Colors.Loss = dark.Loss;
                s.Colors.Profit = dark.Profit;
            }
            // Checked independently of the chrome test, so only Buy and Sell change when the
            // gold/violet pair matches exactly.
            if (s.Colors.IsGoldViolet)
            {
                s.Colors.Buy = dark.Buy;
                s.Colors.Sell = dark.Sell;
            }
            var chartDark = new ChartStyle();
            // Each colour is replaced only when it equals one specific old value; a custom colour
            // is left as it is.
            if (s.Chart.OnColor == StringTable.aL()) s.Chart.OnColor = chartDark.OnColor;
            if (s.Chart.IbColor == StringTable.al()) s.Chart.IbColor = chartDark.IbColor;
            s.StyleVersion = 7;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 8)
        {
            // The dT() name check stops a second copy from being added. An empty workspace list
            // gets nothing.
            if (s.Workspaces.Count > 0
                && !s.Workspaces.Any(w => w.Name == StringTable.dT()))
                s.Workspaces.Add(LayoutCatalog.CreateWideSplit());
            if (s.OptionsView != StringTable.aM() && s.OptionsView != StringTable.am())
                s.OptionsView = StringTable.aM();
            // Applies the same rule as OptionsView to each desk's Content: anything other than the
            // two allowed views becomes aM().
            foreach (var desk in s.Desks)
            {
                var view = desk.Content;
                if (view != StringTable.aM() && view != StringTable.am())
                    desk.Content = StringTable.aM();
            }
            s.StyleVersion = 8;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 9)
        {
            // Only the exact old value 250 changes; any other user choice is kept.
            if (s.DailyBars == 250)
                s.DailyBars = 3000;
            s.StyleVersion = 9;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        if (s.StyleVersion < 10)
        {
            // The file-existence test makes a brand-new install keep OnboardingDone false. An
            // existing file counts as set up if the token differs from its default or either key
            // is non-empty.
            if (File.Exists(path) && (s.Token != StringTable.aN()
                || s.GexLevelsLicenseKey.Length > 0
                || s.LseApiKey.Length > 0))
            {
                s.OnboardingDone = true;
            }
            s.StyleVersion = 10;
            if (File.Exists(path)) { try { s.Save(); } catch { } }
        }
        // Runs for a missing file, since the upgrade steps save only when the file exists. A file
        // that failed to parse still exists, so it is never overwritten here.
        if (!File.Exists(path)) s.Save();
        return s;
    }
    /// <summary>
    /// This creates the folder if needed and overwrites the whole file with the current state,
    /// indented. It throws on I/O errors; the callers in Load decide whether to ignore them.
    /// Settings whose file could not be read do nothing here.
    /// </summary>
    public void Save()
    {
        if (_unread) return;
        // FilePath always has a directory part when it comes from DefaultPath. Creating an
        // existing directory does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Serializes every public property, including nested objects, and replaces the whole file
        // rather than merging with it.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
/// <summary>
/// Serialized under AppSettings.Chart. Load's upgrade steps rewrite CandleType, Grid, Vwap, OnColor
/// and IbColor on older files.
/// </summary>
public sealed class ChartStyle
{
    /// <summary>
    /// A new instance starts with aj(), which Load's version-1 step changes to aK() for any
    /// settings below version 1.
    /// </summary>
    public string CandleType { get; set; } = StringTable.aj();
    public bool LogScale { get; set; }
    public int PnfReversal { get; set; } = 3;
    public double BrickSize { get; set; }
    public string Up { get; set; } = StringTable.E();
    public string Down { get; set; } = StringTable.E();
    public string Wick { get; set; } = StringTable.E();
    public string Background { get; set; } = StringTable.E();
    public bool Volume { get; set; } = true;
    public double VolumeHeight { get; set; } = 74;
    /// <summary>
    /// Defaults to false, and the version-2 and version-3 steps also force this and Vwap to false
    /// once on older files.
    /// </summary>
    public bool Grid { get; set; }
    public bool Vwap { get; set; }
    public string VwapColor { get; set; } = StringTable.E();
    public string VwapBandSigmas { get; set; } = StringTable.bH();
    public bool VwapBands { get; set; }
    public bool LastPriceLine { get; set; } = true;
    public bool Crosshair { get; set; } = true;
    public double RightMargin { get; set; } = 60;
    public double AxisFontSize { get; set; } = 10;
    public bool OptionsNote { get; set; }
    public bool SessionLevels { get; set; } = true;
    public bool SessPd { get; set; } = true;
    public bool SessOn { get; set; } = true;
    public bool SessIb { get; set; } = true;
    public int IbMinutes { get; set; } = 60;
    public string PdColor { get; set; } = StringTable.bh();
    public string OnColor { get; set; } = StringTable.bI();
    public string IbColor { get; set; } = StringTable.bi();
}
/// <summary>
/// A saved Fractal preset. FractalPreset and WavePreset refer to it by Name, and its Id is Name and
/// is not serialized.
/// </summary>
public sealed class FractalPresetDef
{
    public string Name { get; set; } = StringTable.E();
    /// <summary>A preset is known by its name (FractalPreset and WavePreset hold it).</summary>
    [JsonIgnore] public string Id => Name;
    /// <summary>
    /// These defaults of 900, 10 and 100 match the second built-in preset in
    /// AppSettings.FractalPresets.
    /// </summary>
    public int TfSec { get; set; } = 900;
    public int Wave { get; set; } = 10;
    public int Days { get; set; } = 100;
}
/// <summary>
/// One extra chart: a symbol plus a timeframe in seconds. The defaults match AppSettings.LastSymbol
/// and a 60-second bar.
/// </summary>
public sealed class ExtraChart
{
    public string Symbol { get; set; } = StringTable.aO();
    public int TfSec { get; set; } = 60;                      // 5s|15s|1m|3m|5m|10m|15m|30m|60m|4h
}
/// <summary>
/// The colour palette, held as strings from the string table. Load compares them for exact equality
/// to detect older schemes, so the representation must stay stable.
/// </summary>
public sealed class ThemeColors
{
    public string Background { get; set; } = StringTable.bm();
    public string Panel { get; set; } = StringTable.bN();
    public string Line { get; set; } = StringTable.bn();
    public string Grid { get; set; } = StringTable.bO();
    public string Text { get; set; } = StringTable.bo();
    public string Dim { get; set; } = StringTable.bP();
    public string Faint { get; set; } = StringTable.bp();
    /// <summary>
    /// Buy shares its default entry with Text, Accent with Sell, and Warn with Loss.
    /// </summary>
    public string Buy { get; set; } = StringTable.bo();
    public string Sell { get; set; } = StringTable.bQ();
    public string Accent { get; set; } = StringTable.bQ();
    public string Profit { get; set; } = StringTable.bR();
    public string Loss { get; set; } = StringTable.bq();

    public string Warn { get; set; } = StringTable.bq();

    /// <summary>
    /// Not serialized and computed from the current colours. The comparison is an exact,
    /// case-sensitive string match on Background, Panel and Line.
    /// </summary>
    [JsonIgnore]
    public bool IsClassicChrome =>
        Background == StringTable.bJ() && Panel == StringTable.bj() && Line == StringTable.bK();

    /// <summary>
    /// Matches on Background and Panel only, so Line can differ.
    /// </summary>
    [JsonIgnore]
    public bool IsSlateChrome =>
        Background == StringTable.bk() && Panel == StringTable.bL();

    /// <summary>
    /// Matches only when both Buy and Sell equal their specific values; Load's version-7 step then
    /// resets just those two.
    /// </summary>
    [JsonIgnore]
    public bool IsGoldViolet =>
        Buy == StringTable.bl() && Sell == StringTable.bM();
}
