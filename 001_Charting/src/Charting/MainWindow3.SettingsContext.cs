/*
 * Builds the rows of the settings screen and handles the paper-account buttons for MainWindow3.
 * InputFieldsHolder adds label and text box pairs to its Panel, then reads those boxes back when a
 * paper account is opened, reset or deleted through Owner.appState, logging the outcome.
 * SettingsContext lays out each setting either as a plain grid row or, when CompactLayout is set,
 * inside a card started by AddSection. Each setting is wired to a pair of same-named methods: the
 * getter is read once to fill the control, and the setter is stored in a binding whose Notify is
 * queued in CommitActions. The setters trim, clamp or split the text before writing it into
 * Settings or AccountPlan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Flow.Core;
using Flow.Terminal;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
    private sealed partial class InputFieldsHolder
    {
        /// <summary>
        /// Appends a label and a text box to Panel as two separate children, so the panel's own
        /// layout decides how they pair up; the box is returned so the caller can keep it and read
        /// it later with ReadNumber.
        /// </summary>
        internal TextBox AddRow(string aLabel, string aValue, double aWidth)
        {
            string text = aLabel;
            // Only the first character is upper-cased, and only under the default style, so
            // "balance" becomes "Balance". The length check keeps an empty label from throwing on
            // index 0.
            if (global::Charting.Theme.IsDefaultStyle && aLabel.Length > 0)
            {
                text = char.ToUpperInvariant(aLabel[0]) + aLabel.Substring(1);
            }
            // The left margin is 16 or 10 depending on the same Theme.IsDefaultStyle check used for casing.
            Panel.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(global::Charting.Theme.IsDefaultStyle ? 16 : 10, 0.0, 6.0, 0.0) });
            // The box starts with aValue as its text, and aWidth fixes its width instead of
            // letting it stretch.
            TextBox item = new TextBox { Text = aValue, Width = aWidth };
            Panel.Children.Add(item);
            return item;
        }

        /// <summary>
        /// Parses with the holder's Culture and returns aFallback on any failure, including a null
        /// or empty Text, so callers never see an exception from bad input.
        /// </summary>
        internal double ReadNumber(TextBox tb, double aFallback)
        {
            // NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding
            // spaces, but no group separators. With a culture that uses ',' for grouping, "50,000"
            // fails and the fallback is returned.
            return double.TryParse(tb.Text, NumberStyles.Float, Culture, out var aResult) ? aResult : aFallback;
        }

        internal void StartPaperAccount(object sender, RoutedEventArgs e)
        {
            // Every input is normalised before the call. A blank name falls back to a string-table
            // default and is otherwise trimmed. Balance is at least 1 (default 50000), fee at
            // least 0 (default 2.1), and the fourth value is cast to int and floored at 0. An
            // unset check box counts as false. For example, balance "0", fee "-3" and fourth "2.7"
            // give 1, 0 and 2.
            PaperAccount account = Owner.appState.OpenPaperAccount(string.IsNullOrWhiteSpace(FirstBox.Text) ? StringTable.aCw() : FirstBox.Text.Trim(), Math.Max(1.0, ReadNumber(BalanceBox, 50000.0)), Math.Max(0.0, ReadNumber(FeeBox, 2.1)), Math.Max(0, (int)ReadNumber(FourthBox, 0.0)), EnableCheck.IsChecked.GetValueOrDefault());
            // The owner's selectedIndex is set to -1 once the account set changes;
            // DeletePaperAccount does the same, while ResetPaperAccount leaves it as it is.
            Owner.selectedIndex = -1;
            // The log text is built around the returned account's Name, so it shows the name as
            // OpenPaperAccount stored it, not the raw box text.
            Owner.appState.GetState().Log(StringTable.Ji(), StringTable.aCX() + account.Name + StringTable.aCx());
        }

        internal void ResetPaperAccount(object sender, RoutedEventArgs e)
        {
            // Reset and delete both check first and show a message instead of acting when the
            // check fails. The same key from GetAccountId() is passed to the check and to the action.
            if (!Owner.appState.GetTradeJournal().IsPaperAccount(Owner.appState.GetAccountId()))
            {
                // Nq with aCY is the same log pair DeletePaperAccount writes when the account is
                // not a paper account.
                Owner.appState.GetState().Log(StringTable.Nq(), StringTable.aCY());
                return;
            }
            // The reset goes through the trade journal, while deletion below goes through
            // appState. The success log uses Ji, the category the other two handlers use.
            Owner.appState.GetTradeJournal().ResetAccount(Owner.appState.GetAccountId());
            Owner.appState.GetState().Log(StringTable.Ji(), StringTable.aCy());
        }

        internal void DeletePaperAccount(object sender, RoutedEventArgs e)
        {
            if (!Owner.appState.GetTradeJournal().IsPaperAccount(Owner.appState.GetAccountId()))
            {
                Owner.appState.GetState().Log(StringTable.Nq(), StringTable.aCY());
                return;
            }
            // GetAccountId() is read again here instead of being kept from the check. The check
            // and the delete therefore each see whatever id appState holds at that moment.
            Owner.appState.DeletePaperAccount(Owner.appState.GetAccountId());
            Owner.selectedIndex = -1;
            Owner.appState.GetState().Log(StringTable.Ji(), StringTable.aCZ());
        }
    }

    private sealed partial class SettingsContext
    {
        /// <summary>
        /// Chooses between the two layouts. When false, rows go straight into ContentPanel; when
        /// true, AddSection opens a card and later rows fill that card.
        /// </summary>
        public bool CompactLayout;

        /// <summary>
        /// Target for every row added. In compact mode AddSection replaces it with the newest
        /// card's body, so it always points at the section being filled.
        /// </summary>
        public StackPanel ContentPanel;

        /// <summary>
        /// One entry per compact section, holding the group from GetProductGroup, the header and
        /// subtitle parsed from the title, and the card itself. The card is recorded here rather
        /// than added to ContentPanel.
        /// </summary>
        public List<(string, string, string, Control)> SectionRows;

        /// <summary>
        /// Each AddTextSetting call appends exactly one Notify delegate, one per row, in the order
        /// the rows were built.
        /// </summary>
        public List<Action> CommitActions;

        /// <summary>
        /// The setting methods below read and write this object's members directly, so every setter
        /// call changes it in place.
        /// </summary>
        public AppSettings Settings;

        public MainWindow3 Owner;

        public CheckBox FirstCheck;

        public CheckBox SecondCheck;

        public TextBlock TitleLabel;

        public TextBlock NoteLabel;

        /// <summary>
        /// Target of the PlanName, AccountMatch and StartBalance methods, kept apart from Settings.
        /// </summary>
        public PropPlan AccountPlan;

        /// <summary>
        /// This field is named like the Charting.Theme type, so inside this class the type has to
        /// be written as global::Charting.Theme.
        /// </summary>
        public ThemeColors Theme;

        public TextBlock ErrorText;

        /// <summary>
        /// Starts a section. In plain layout it only adds a bold heading with a 12-pixel top
        /// margin. In compact layout it builds a card and makes the card's body the new
        /// ContentPanel. Call it before the rows of its section, because in compact mode rows added
        /// earlier stay in the previous card.
        /// </summary>
        internal void AddSection(string title)
        {
            if (!CompactLayout)
            {
                ContentPanel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, Margin = new Thickness(0.0, 12.0, 0.0, 0.0) });
                return;
            }
            (string header, string subtitle) = MainWindow3.ParseSymbolAndExpiry(title);
            // The 14-pixel spacing separates the rows inside the card; the card is left-aligned
            // and capped at 900 pixels wide.
            StackPanel body = new StackPanel { Spacing = 14.0 };
            Border card = new Border { Classes = { StringTable.ac() }, Padding = new Thickness(24.0, 20.0), Child = body, MaxWidth = 900.0, HorizontalAlignment = HorizontalAlignment.Left };
            // The full title, not the parsed header, goes to GetProductGroup, so grouping depends
            // on the unsplit text.
            SectionRows.Add((MainWindow3.GetProductGroup(title), header, subtitle, card));
            // Rows added after this go into the new card. The outer panel is no longer reachable
            // through this field.
            ContentPanel = body;
        }

        /// <summary>
        /// Builds a text row for one string setting. The getter runs once, here, to fill the box.
        /// The setter is stored as the binding's OnChanged and is only reached through the Notify
        /// delegate queued in CommitActions.
        /// </summary>
        internal void AddTextSetting(string label, Func<string> getter, Action<string> setter)
        {
            TextBoxBinding binding = new TextBoxBinding();
            binding.OnChanged = setter;
            binding.Input = new TextBox { Text = getter() };
            // Whether a row is masked depends only on its label text as judged by IsMaskedSetting.
            // Masked boxes show '•' for each character and get an extra style class.
            if (MainWindow3.IsMaskedSetting(label))
            {
                binding.Input.PasswordChar = '•';
                binding.Input.Classes.Add(StringTable.OE());
            }
            if (!CompactLayout)
            {
                // The column layout comes from a string-table definition. The label sits in the
                // default column 0 and the input is moved to column 1.
                Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.aCz()) };
                row.Children.Add(new TextBlock { Classes = { StringTable.R() }, Text = label, VerticalAlignment = VerticalAlignment.Center });
                Grid.SetColumn(binding.Input, 1);
                row.Children.Add(binding.Input);
                ContentPanel.Children.Add(row);
            }
            else
            {
                // The false argument is what tells this row apart from the toggle rows, which pass
                // true to CreateLabeledRow.
                ContentPanel.Children.Add(MainWindow3.CreateLabeledRow(label, binding.Input, false));
            }
            // Without this the row would be shown but edits would never reach the setter.
            CommitActions.Add(binding.Notify);
        }

        /// <summary>
        /// Despite the shared name, this overload builds a boolean control. A check box is used in
        /// plain layout and a right-aligned toggle switch in compact layout. Either way the getter
        /// is read once and the setter is wrapped in a ToggleBinding.
        /// </summary>
        internal void AddTextSetting(string label, Func<bool> getter, Action<bool> setter)
        {
            ToggleBinding binding = new ToggleBinding();
            binding.OnToggled = setter;
            if (!CompactLayout)
            {
                // In plain layout the ToggleBinding's Toggle is never set. The check box lives in
                // a CheckBoxBinding that points back to it as Parent, and that wrapper's Notify is
                // the one queued.
                CheckBoxBinding checkBinding = new CheckBoxBinding();
                checkBinding.Parent = binding;
                checkBinding.CheckBox = new CheckBox { Content = label, IsChecked = getter(), Foreground = global::Charting.Theme.Text };
                CommitActions.Add(checkBinding.Notify);
                ContentPanel.Children.Add(checkBinding.CheckBox);
                return;
            }
            // OnContent and OffContent get the same string-table text, so the switch's caption
            // does not change with its state; MinWidth 0 lets it shrink to its content.
            binding.Toggle = new ToggleSwitch { IsChecked = getter(), OnContent = StringTable.E(), OffContent = StringTable.E(), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 0.0 };
            CommitActions.Add(binding.Notify);
            ContentPanel.Children.Add(MainWindow3.CreateLabeledRow(label, binding.Toggle, true));
        }

        /// <summary>
        /// Click handler that only forwards to Owner.ShowOnboarding; sender and event arguments are
        /// ignored.
        /// </summary>
        internal void StartSession(object sender, RoutedEventArgs e)
        {
            Owner.ShowOnboarding();
        }

        /// <summary>
        /// Click handler that only forwards to Owner.StartTour; sender and event arguments are
        /// ignored.
        /// </summary>
        internal void StopSession(object sender, RoutedEventArgs e)
        {
            Owner.StartTour();
        }

        /// <summary>
        /// From here on, each setting has a parameterless getter and a one-argument setter with the
        /// same name. The pair is passed to AddTextSetting as a Func and an Action, and the
        /// delegate types pick the right overload.
        /// </summary>
        internal bool UseSimulator()
        {
            return Settings.UseSimulator;
        }

        internal void UseSimulator(bool value)
        {
            Settings.UseSimulator = value;
        }

        internal string BridgeHost()
        {
            return Settings.BridgeHost;
        }

        internal void BridgeHost(string value)
        {
            // Leading and trailing spaces are dropped before saving, as in the other free-text
            // setters.
            Settings.BridgeHost = value.Trim();
        }

        internal string BridgePort()
        {
            return Settings.BridgePort.ToString();
        }

        internal void BridgePort(string value)
        {
            // The stored port goes in as ParseNumber's second argument, and the result is cast to
            // int. Unlike McpPort, no range is applied.
            Settings.BridgePort = (int)MainWindow3.ParseNumber(value, Settings.BridgePort);
        }

        internal string DataConnection()
        {
            return Settings.DataConnection;
        }

        internal void DataConnection(string value)
        {
            Settings.DataConnection = value.Trim();
        }

        internal string Token()
        {
            return Settings.Token;
        }

        internal void Token(string value)
        {
            Settings.Token = value.Trim();
        }

        internal string Watchlist()
        {
            // Shows the list joined with a string-table separator. The setter splits only on ',',
            // so an edited list is parsed by commas whatever the separator looks like.
            return string.Join(StringTable.le(), Settings.Watchlist);
        }

        internal void Watchlist(string value)
        {
            // Empty entries are dropped and each one is trimmed, so " ES, NQ,,CL " becomes [ES,
            // NQ, CL]. Input with no commas becomes a one-item list, or an empty list if blank.
            Settings.Watchlist = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        internal string DepthLevels()
        {
            return Settings.DepthLevels.ToString();
        }

        internal void DepthLevels(string value)
        {
            Settings.DepthLevels = (int)MainWindow3.ParseNumber(value, Settings.DepthLevels);
        }

        internal string HistoryMinutes()
        {
            return Settings.HistoryMinutes.ToString();
        }

        internal void HistoryMinutes(string value)
        {
            Settings.HistoryMinutes = (int)MainWindow3.ParseNumber(value, Settings.HistoryMinutes);
        }

        internal string BarDays()
        {
            return Settings.BarDays.ToString();
        }

        internal void BarDays(string value)
        {
            Settings.BarDays = (int)MainWindow3.ParseNumber(value, Settings.BarDays);
        }

        internal string DailyBars()
        {
            return Settings.DailyBars.ToString();
        }

        internal void DailyBars(string value)
        {
            // The cast truncates toward zero before clamping, so "9000" gives 5000 and "-4" gives
            // 0.
            Settings.DailyBars = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.DailyBars), 0, 5000);
        }

        internal string LevelHours()
        {
            return Settings.LevelHours.ToString();
        }

        internal void LevelHours(string value)
        {
            // Kept within 0 to 168 after truncation to int; "200" is stored as 168.
            Settings.LevelHours = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.LevelHours), 0, 168);
        }

        internal string GexLevelsLicenseKey()
        {
            return Settings.GexLevelsLicenseKey;
        }

        internal void GexLevelsLicenseKey(string value)
        {
            Settings.GexLevelsLicenseKey = value.Trim();
        }

        internal string OptionsRefreshSeconds()
        {
            return Settings.OptionsRefreshSeconds.ToString();
        }

        internal void OptionsRefreshSeconds(string value)
        {
            // Floored at 20, so "5" is stored as 20 and larger values pass through.
            Settings.OptionsRefreshSeconds = Math.Max(20, (int)MainWindow3.ParseNumber(value, Settings.OptionsRefreshSeconds));
        }

        internal string OptionsUnderlyings()
        {
            return string.Join(StringTable.le(), Settings.OptionsUnderlyings);
        }

        internal void OptionsUnderlyings(string value)
        {
            // Same comma splitting as Watchlist, then each entry goes through DelegateCache's
            // ToUpperTitle before storing.
            Settings.OptionsUnderlyings = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(DelegateCache.Instance.ToUpperTitle).ToList();
        }

        internal string OptionsMap()
        {
            // Each map entry is rendered by FormatPair and the pieces are joined with the same
            // separator as the list settings.
            return string.Join(StringTable.le(), Settings.OptionsMap.Select(DelegateCache.Instance.FormatPair));
        }

        internal void OptionsMap(string value)
        {
            // Entries are split into pairs and invalid pairs are dropped. Keys compare
            // case-insensitively, so entries whose keys differ only in case are merged and the
            // last one is kept.
            Settings.OptionsMap = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(DelegateCache.Instance.SplitKeyValue).Where(DelegateCache.Instance.IsValidPair).GroupBy(DelegateCache.Instance.GetUpperKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => DelegateCache.Instance.GetUpperValue(g.Last()), StringComparer.OrdinalIgnoreCase);
        }

        internal string DailyLossLimit()
        {
            return Settings.DailyLossLimit.ToString();
        }

        internal void DailyLossLimit(string value)
        {
            Settings.DailyLossLimit = MainWindow3.ParseNumber(value, Settings.DailyLossLimit);
        }

        internal bool AutoFlattenOnLossLimit()
        {
            return Settings.AutoFlattenOnLossLimit;
        }

        internal void AutoFlattenOnLossLimit(bool value)
        {
            Settings.AutoFlattenOnLossLimit = value;
        }

        internal bool ConfirmMarketOrders()
        {
            return Settings.ConfirmMarketOrders;
        }

        internal void ConfirmMarketOrders(bool value)
        {
            Settings.ConfirmMarketOrders = value;
        }

        internal string DefaultQty()
        {
            return Settings.DefaultQty.ToString();
        }

        internal void DefaultQty(string value)
        {
            // Truncation and then a floor of 1: "0.5" becomes 0 and is then raised to 1, so the
            // quantity is never below one.
            Settings.DefaultQty = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.DefaultQty));
        }

        internal string BigTradeMinVolume()
        {
            return Settings.BigTradeMinVolume.ToString();
        }

        internal void BigTradeMinVolume(string value)
        {
            Settings.BigTradeMinVolume = MainWindow3.ParseNumber(value, Settings.BigTradeMinVolume);
        }

        internal string BigTradeSinglePrint()
        {
            return Settings.BigTradeSinglePrint.ToString();
        }

        internal void BigTradeSinglePrint(string value)
        {
            Settings.BigTradeSinglePrint = MainWindow3.ParseNumber(value, Settings.BigTradeSinglePrint);
        }

        internal string BigTradeWindowMs()
        {
            return Settings.BigTradeWindowMs.ToString();
        }

        internal void BigTradeWindowMs(string value)
        {
            // A floor of 0 only; there is no upper bound on the window.
            Settings.BigTradeWindowMs = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.BigTradeWindowMs));
        }

        internal string BigTradeMaxSpanTicks()
        {
            return Settings.BigTradeMaxSpanTicks.ToString();
        }

        internal void BigTradeMaxSpanTicks(string value)
        {
            // Floored at 1 after truncation, so "0" or a negative value is stored as 1.
            Settings.BigTradeMaxSpanTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.BigTradeMaxSpanTicks));
        }

        internal string BubbleMinPx()
        {
            return Settings.BubbleMinPx.ToString();
        }

        internal void BubbleMinPx(string value)
        {
            Settings.BubbleMinPx = MainWindow3.ParseNumber(value, Settings.BubbleMinPx);
        }

        internal string BubbleMaxPx()
        {
            return Settings.BubbleMaxPx.ToString();
        }

        internal void BubbleMaxPx(string value)
        {
            Settings.BubbleMaxPx = MainWindow3.ParseNumber(value, Settings.BubbleMaxPx);
        }

        internal string ProfileValueArea()
        {
            return Settings.ProfileValueArea.ToString();
        }

        internal void ProfileValueArea(string value)
        {
            // Kept between 50 and 95, with no cast, so fractional values such as 70.5 survive.
            Settings.ProfileValueArea = Math.Clamp(MainWindow3.ParseNumber(value, Settings.ProfileValueArea), 50.0, 95.0);
        }

        internal string VpSmoothTicks()
        {
            // Formatted with the invariant culture, so the decimal point is '.' whatever the UI
            // culture; the integer-valued getters and ProfileValueArea use the current culture
            // instead.
            return Settings.VpSmoothTicks.ToString(CultureInfo.InvariantCulture);
        }

        internal void VpSmoothTicks(string value)
        {
            Settings.VpSmoothTicks = Math.Clamp(MainWindow3.ParseNumber(value, Settings.VpSmoothTicks), 0.0, 10.0);
        }

        internal string VpLeftMode()
        {
            return Settings.VpLeftMode;
        }

        internal void VpLeftMode(string value)
        {
            // A two-value setting: after trimming and lower-casing, input equal to aBz() is kept
            // as aBz(), and anything else, including empty text, becomes BG().
            Settings.VpLeftMode = value.Trim().ToLowerInvariant() == StringTable.aBz() ? StringTable.aBz() : StringTable.BG();
        }

        internal string OptFlowMinPremium()
        {
            return Settings.OptFlowMinPremium.ToString();
        }

        internal void OptFlowMinPremium(string value)
        {
            Settings.OptFlowMinPremium = MainWindow3.ParseNumber(value, Settings.OptFlowMinPremium);
        }

        internal bool FpStackedZones()
        {
            return Settings.FpStackedZones;
        }

        internal void FpStackedZones(bool value)
        {
            Settings.FpStackedZones = value;
        }

        internal string FpStackMin()
        {
            return Settings.FpStackMin.ToString();
        }

        internal void FpStackMin(string value)
        {
            // Floored at 2, so "1" is stored as 2.
            Settings.FpStackMin = Math.Max(2, (int)MainWindow3.ParseNumber(value, Settings.FpStackMin));
        }

        internal bool FpNakedPoc()
        {
            return Settings.FpNakedPoc;
        }

        internal void FpNakedPoc(bool value)
        {
            Settings.FpNakedPoc = value;
        }

        internal bool FpUnfinished()
        {
            return Settings.FpUnfinished;
        }

        internal void FpUnfinished(bool value)
        {
            Settings.FpUnfinished = value;
        }

        internal bool FpValueArea()
        {
            return Settings.FpValueArea;
        }

        internal void FpValueArea(bool value)
        {
            Settings.FpValueArea = value;
        }

        internal bool FpDeltaOutliers()
        {
            return Settings.FpDeltaOutliers;
        }

        internal void FpDeltaOutliers(bool value)
        {
            Settings.FpDeltaOutliers = value;
        }

        internal string TpoSession()
        {
            return Settings.TpoSession;
        }

        internal void TpoSession(string value)
        {
            // Same two-way choice as VpLeftMode: a match with acA() keeps acA(), and all other
            // text becomes Bd().
            Settings.TpoSession = value.Trim().ToLowerInvariant() == StringTable.acA() ? StringTable.acA() : StringTable.Bd();
        }

        internal string TpoPeriodMinutes()
        {
            return Settings.TpoPeriodMinutes.ToString();
        }

        internal void TpoPeriodMinutes(string value)
        {
            // Truncated, then kept between 5 and 120; "3" becomes 5 and "240" becomes 120.
            Settings.TpoPeriodMinutes = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.TpoPeriodMinutes), 5, 120);
        }

        internal string HeatmapBucketMs()
        {
            return Settings.HeatmapBucketMs.ToString();
        }

        internal void HeatmapBucketMs(string value)
        {
            // Kept between 100 and 10000 after truncation, so "50" becomes 100.
            Settings.HeatmapBucketMs = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.HeatmapBucketMs), 100, 10000);
        }

        internal string HeatmapHours()
        {
            return Settings.HeatmapHours.ToString(CultureInfo.InvariantCulture);
        }

        internal void HeatmapHours(string value)
        {
            // Stays a double, kept between 0.25 and 24; "0.1" becomes 0.25.
            Settings.HeatmapHours = Math.Clamp(MainWindow3.ParseNumber(value, Settings.HeatmapHours), 0.25, 24.0);
        }

        internal string HeatmapClipPct()
        {
            return Settings.HeatmapClipPct.ToString(CultureInfo.InvariantCulture);
        }

        internal void HeatmapClipPct(string value)
        {
            // Kept between 50 and 100 as a double.
            Settings.HeatmapClipPct = Math.Clamp(MainWindow3.ParseNumber(value, Settings.HeatmapClipPct), 50.0, 100.0);
        }

        internal string HeatmapOpacity()
        {
            return Settings.HeatmapOpacity.ToString(CultureInfo.InvariantCulture);
        }

        internal void HeatmapOpacity(string value)
        {
            // Floored at 0.05 rather than 0, so the heatmap's opacity setting can never be zero.
            Settings.HeatmapOpacity = Math.Clamp(MainWindow3.ParseNumber(value, Settings.HeatmapOpacity), 0.05, 1.0);
        }

        internal bool HeatmapBidAsk()
        {
            return Settings.HeatmapBidAsk;
        }

        internal void HeatmapBidAsk(bool value)
        {
            Settings.HeatmapBidAsk = value;
        }

        internal bool AlertsEnabled()
        {
            return Settings.AlertsEnabled;
        }

        internal void AlertsEnabled(bool value)
        {
            Settings.AlertsEnabled = value;
        }

        internal bool AlertSound()
        {
            return Settings.AlertSound;
        }

        internal void AlertSound(bool value)
        {
            Settings.AlertSound = value;
        }

        internal void PreviewAlertSound(object sender, RoutedEventArgs e)
        {
            // Plays with the name, volume and file currently held in Settings. Edits still waiting
            // in a binding are not included until their setter has run.
            SoundPlayer.Play(Settings.AlertSoundName, Settings.AlertVolume, Settings.AlertSoundFile);
        }

        internal string AlertVolume()
        {
            return Settings.AlertVolume.ToString();
        }

        internal void AlertVolume(string value)
        {
            // Truncated and kept between 0 and 100; "150" becomes 100.
            Settings.AlertVolume = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.AlertVolume), 0, 100);
        }

        internal string AlertSoundFile()
        {
            return Settings.AlertSoundFile;
        }

        internal void AlertSoundFile(string value)
        {
            // Spaces are trimmed first, then double quotes at either end, so ' "C:\a b.wav" '
            // becomes C:\a b.wav; spaces inside the quotes stay.
            Settings.AlertSoundFile = value.Trim().Trim('"');
        }

        internal bool AlertOptionsLevels()
        {
            return Settings.AlertOptionsLevels;
        }

        internal void AlertOptionsLevels(bool value)
        {
            Settings.AlertOptionsLevels = value;
        }

        internal bool AlertFractalLevels()
        {
            return Settings.AlertFractalLevels;
        }

        internal void AlertFractalLevels(bool value)
        {
            Settings.AlertFractalLevels = value;
        }

        internal bool AlertSessionLevels()
        {
            return Settings.AlertSessionLevels;
        }

        internal void AlertSessionLevels(bool value)
        {
            Settings.AlertSessionLevels = value;
        }

        internal bool BeEnabled()
        {
            return Settings.BeEnabled;
        }

        internal void BeEnabled(bool value)
        {
            Settings.BeEnabled = value;
        }

        internal string BeTriggerTicks()
        {
            return Settings.BeTriggerTicks.ToString();
        }

        internal void BeTriggerTicks(string value)
        {
            Settings.BeTriggerTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.BeTriggerTicks));
        }

        internal string BeOffsetTicks()
        {
            return Settings.BeOffsetTicks.ToString();
        }

        internal void BeOffsetTicks(string value)
        {
            // Has no floor, unlike the trigger and trail tick values, so zero and negative offsets
            // are stored as parsed.
            Settings.BeOffsetTicks = (int)MainWindow3.ParseNumber(value, Settings.BeOffsetTicks);
        }

        internal bool TrailEnabled()
        {
            return Settings.TrailEnabled;
        }

        internal void TrailEnabled(bool value)
        {
            Settings.TrailEnabled = value;
        }

        internal string TrailTriggerTicks()
        {
            return Settings.TrailTriggerTicks.ToString();
        }

        internal void TrailTriggerTicks(string value)
        {
            Settings.TrailTriggerTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.TrailTriggerTicks));
        }

        internal string TrailDistanceTicks()
        {
            return Settings.TrailDistanceTicks.ToString();
        }

        internal void TrailDistanceTicks(string value)
        {
            Settings.TrailDistanceTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.TrailDistanceTicks));
        }

        internal string TrailStepTicks()
        {
            return Settings.TrailStepTicks.ToString();
        }

        internal void TrailStepTicks(string value)
        {
            Settings.TrailStepTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.TrailStepTicks));
        }

        internal string FredApiKey()
        {
            return Settings.FredApiKey;
        }

        internal void FredApiKey(string value)
        {
            Settings.FredApiKey = value.Trim();
        }

        internal string EiaApiKey()
        {
            return Settings.EiaApiKey;
        }

        internal void EiaApiKey(string value)
        {
            Settings.EiaApiKey = value.Trim();
        }

        internal string SecContact()
        {
            return Settings.SecContact;
        }

        internal void SecContact(string value)
        {
            Settings.SecContact = value.Trim();
        }

        internal string LseApiKey()
        {
            return Settings.LseApiKey;
        }

        internal void LseApiKey(string value)
        {
            Settings.LseApiKey = value.Trim();
        }

        internal bool LseFractalHistory()
        {
            return Settings.LseFractalHistory;
        }

        internal void LseFractalHistory(bool value)
        {
            Settings.LseFractalHistory = value;
        }

        internal bool ShowNews()
        {
            return Settings.ShowNews;
        }

        internal void ShowNews(bool value)
        {
            Settings.ShowNews = value;
        }

        internal string NewsCountries()
        {
            return Settings.NewsCountries;
        }

        internal void NewsCountries(string value)
        {
            // Trimmed and upper-cased with the invariant culture; no splitting or validation is
            // done here.
            Settings.NewsCountries = value.Trim().ToUpperInvariant();
        }

        internal bool NewsIncludeMedium()
        {
            return Settings.NewsIncludeMedium;
        }

        internal void NewsIncludeMedium(bool value)
        {
            Settings.NewsIncludeMedium = value;
        }

        internal bool NewsBlockEnabled()
        {
            return Settings.NewsBlockEnabled;
        }

        internal void NewsBlockEnabled(bool value)
        {
            Settings.NewsBlockEnabled = value;
        }

        internal string NewsBlockBeforeMin()
        {
            return Settings.NewsBlockBeforeMin.ToString();
        }

        internal void NewsBlockBeforeMin(string value)
        {
            Settings.NewsBlockBeforeMin = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.NewsBlockBeforeMin));
        }

        internal string NewsBlockAfterMin()
        {
            return Settings.NewsBlockAfterMin.ToString();
        }

        internal void NewsBlockAfterMin(string value)
        {
            Settings.NewsBlockAfterMin = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.NewsBlockAfterMin));
        }

        internal bool McpEnabled()
        {
            return Settings.McpEnabled;
        }

        internal void McpEnabled(bool value)
        {
            Settings.McpEnabled = value;
        }

        internal string McpPort()
        {
            return Settings.McpPort.ToString();
        }

        internal void McpPort(string value)
        {
            // Kept within 1024 to 65535 after truncation. 65535 is the highest TCP port, and "80"
            // is stored as 1024.
            Settings.McpPort = Math.Clamp((int)MainWindow3.ParseNumber(value, Settings.McpPort), 1024, 65535);
        }

        internal bool TelegramEnabled()
        {
            return Settings.TelegramEnabled;
        }

        internal void TelegramEnabled(bool value)
        {
            Settings.TelegramEnabled = value;
        }

        internal string TelegramToken()
        {
            return Settings.TelegramToken;
        }

        internal void TelegramToken(string value)
        {
            Settings.TelegramToken = value.Trim();
        }

        internal string TelegramChatId()
        {
            return Settings.TelegramChatId;
        }

        internal void TelegramChatId(string value)
        {
            Settings.TelegramChatId = value.Trim();
        }

        internal bool TelegramFills()
        {
            return Settings.TelegramFills;
        }

        internal void TelegramFills(bool value)
        {
            Settings.TelegramFills = value;
        }

        internal bool TelegramNewsHeadsUp()
        {
            return Settings.TelegramNewsHeadsUp;
        }

        internal void TelegramNewsHeadsUp(bool value)
        {
            Settings.TelegramNewsHeadsUp = value;
        }

        internal string TraderName()
        {
            return Settings.TraderName;
        }

        internal void TraderName(string value)
        {
            Settings.TraderName = value.Trim();
        }

        internal bool FlowAlertStacked()
        {
            return Settings.FlowAlertStacked;
        }

        internal void FlowAlertStacked(bool value)
        {
            Settings.FlowAlertStacked = value;
        }

        internal bool FlowAlertAbsorption()
        {
            return Settings.FlowAlertAbsorption;
        }

        internal void FlowAlertAbsorption(bool value)
        {
            Settings.FlowAlertAbsorption = value;
        }

        internal string FlowAbsorbShare()
        {
            return Settings.FlowAbsorbShare.ToString(CultureInfo.InvariantCulture);
        }

        internal void FlowAbsorbShare(string value)
        {
            // Kept between 0.05 and 1 as a double; "0" becomes 0.05.
            Settings.FlowAbsorbShare = Math.Clamp(MainWindow3.ParseNumber(value, Settings.FlowAbsorbShare), 0.05, 1.0);
        }

        internal string FlowAbsorbTicks()
        {
            return Settings.FlowAbsorbTicks.ToString();
        }

        internal void FlowAbsorbTicks(string value)
        {
            Settings.FlowAbsorbTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.FlowAbsorbTicks));
        }

        internal bool FlowAlertBigIntoLevel()
        {
            return Settings.FlowAlertBigIntoLevel;
        }

        internal void FlowAlertBigIntoLevel(bool value)
        {
            Settings.FlowAlertBigIntoLevel = value;
        }

        internal string FlowLevelTicks()
        {
            return Settings.FlowLevelTicks.ToString();
        }

        internal void FlowLevelTicks(string value)
        {
            Settings.FlowLevelTicks = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.FlowLevelTicks));
        }

        internal bool FlowAlertCvdDivergence()
        {
            return Settings.FlowAlertCvdDivergence;
        }

        internal void FlowAlertCvdDivergence(bool value)
        {
            Settings.FlowAlertCvdDivergence = value;
        }

        internal string FlowCvdLookback()
        {
            return Settings.FlowCvdLookback.ToString();
        }

        internal void FlowCvdLookback(string value)
        {
            // Floored at 5, so shorter lookbacks are raised to 5.
            Settings.FlowCvdLookback = Math.Max(5, (int)MainWindow3.ParseNumber(value, Settings.FlowCvdLookback));
        }

        internal string FlowAlertCooldownSec()
        {
            return Settings.FlowAlertCooldownSec.ToString();
        }

        internal void FlowAlertCooldownSec(string value)
        {
            // A floor of 0 only, so "-10" is stored as 0.
            Settings.FlowAlertCooldownSec = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.FlowAlertCooldownSec));
        }

        internal string AlertTouchTicks()
        {
            return Settings.AlertTouchTicks.ToString();
        }

        internal void AlertTouchTicks(string value)
        {
            Settings.AlertTouchTicks = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.AlertTouchTicks));
        }

        internal string AlertRearmTicks()
        {
            return Settings.AlertRearmTicks.ToString();
        }

        internal void AlertRearmTicks(string value)
        {
            // Floored at 1, while AlertTouchTicks above allows 0.
            Settings.AlertRearmTicks = Math.Max(1, (int)MainWindow3.ParseNumber(value, Settings.AlertRearmTicks));
        }

        internal string AlertCooldownSec()
        {
            return Settings.AlertCooldownSec.ToString();
        }

        internal void AlertCooldownSec(string value)
        {
            Settings.AlertCooldownSec = Math.Max(0, (int)MainWindow3.ParseNumber(value, Settings.AlertCooldownSec));
        }

        internal string PlanName()
        {
            // From here the pairs target AccountPlan instead of Settings, using the same trim rule
            // for text.
            return AccountPlan.Name;
        }

        internal void PlanName(string value)
        {
            AccountPlan.Name = value.Trim();
        }

        internal string AccountMatch()
        {
            return AccountPlan.AccountMatch;
        }

        internal void AccountMatch(string value)
        {
            AccountPlan.AccountMatch = value.Trim();
        }

        internal string StartBalance()
        {
            // Formatted with the current culture, unlike the invariant-culture getters above.
            return AccountPlan.StartBalance.ToString();
        }
    }
}
