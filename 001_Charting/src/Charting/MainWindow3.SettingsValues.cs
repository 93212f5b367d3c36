/*
 * Moves values between text typed in the settings window and the account plan, app settings, theme
 * colours and per-account prop state. Most numeric setters trim the text, parse it with the
 * invariant culture and keep the old value when parsing fails, while two string setters snap input
 * to a fixed set of table values. ApplyAndRefreshAsync runs the queued commit actions, applies
 * colours, saves, pushes the settings into the order, options, event-log and app-state services,
 * and then redraws the window. Small binding classes forward a TextBox's text or a switch's
 * checked state to a stored callback, and a license handler activates or deactivates the stored
 * key.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using App.Resources;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;

namespace Charting;

public sealed partial class MainWindow3
{
    private sealed partial class SettingsContext
    {
        /// <summary>
        /// This is the shape most numeric setters share. The text is trimmed and parsed with
        /// NumberStyles.Float in the invariant culture, so "1.5" and "1e3" pass but "1,5" fails
        /// because thousands separators are not allowed. Null, blank or unparsable text leaves the
        /// field unchanged.
        /// </summary>
        internal void SetStartBalance(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.StartBalance = parsed;
            }
        }
        internal string? GetProfitTarget() {
            return AccountPlan.ProfitTarget.ToString();
        }
        internal void SetProfitTarget(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.ProfitTarget = parsed;
            }
        }
        internal string? GetDrawdown() {
            return AccountPlan.Drawdown.ToString();
        }
        internal void SetDrawdown(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.Drawdown = parsed;
            }
        }
        internal string? GetDrawdownType() {
            return AccountPlan.DrawdownType;
        }
        internal void SetDrawdownType(string value) {
            // Case-insensitive match against table value aca; any other text, including a typo,
            // stores acB, so the field only ever holds one of those two values.
            AccountPlan.DrawdownType = value.Trim().ToLowerInvariant() == StringTable.aca() ? StringTable.aca() : StringTable.acB();
        }
        internal string? GetTrailStopsAt() {
            return AccountPlan.TrailStopsAt.ToString();
        }
        internal void SetTrailStopsAt(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.TrailStopsAt = parsed;
            }
        }
        internal string? GetDailyLossLimit() {
            return AccountPlan.DailyLossLimit.ToString();
        }
        internal void SetDailyLossLimit(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.DailyLossLimit = parsed;
            }
        }
        internal string? GetConsistencyPct() {
            return AccountPlan.ConsistencyPct.ToString();
        }
        internal void SetConsistencyPct(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                AccountPlan.ConsistencyPct = parsed;
            }
        }
        internal string? GetMinTradingDays() {
            return AccountPlan.MinTradingDays.ToString();
        }
        internal void SetMinTradingDays(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                // Parsed as a double and then cast, so fractions truncate toward zero: "2.9" gives
                // 2 and "-1.5" gives -1.
                AccountPlan.MinTradingDays = (int)parsed;
            }
        }
        internal string? GetPropLockBuffer() {
            return Settings.PropLockBuffer.ToString();
        }
        internal void SetPropLockBuffer(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.PropLockBuffer = parsed;
            }
        }
        internal void SetPeakEod(string value) {
            // Needs non-blank text and a selected account id other than table value E. The value
            // must not be null because Trim is called on it directly. Parsing uses the untrimmed
            // text, which Float still accepts since it allows leading and trailing whitespace.
            if (value.Trim().Length > 0 && Owner.appState.GetAccountId() != StringTable.E() && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                double peakBal;
                // The accounts map is read under the state's SyncRoot. Only the balance is copied
                // out, so StateFor and SaveState run outside the lock.
                lock (Owner.appState.GetState().SyncRoot)
                {
                    // Uses the live account balance when the account is known, otherwise the
                    // plan's StartBalance. StateFor receives this balance as its peak argument.
                    peakBal = Owner.appState.GetState().GetAccounts().TryGetValue(Owner.appState.GetAccountId(), out var account) ? account.Balance : AccountPlan.StartBalance;
                }
                PropAccountState state = Owner.appState.GetPropRules().StateFor(Owner.appState.GetAccountId(), AccountPlan, peakBal);
                state.PeakEod = parsed;
                // Marks the state as confirmed together with the overridden peak, and SaveState
                // persists both right away rather than waiting for Apply.
                state.Confirmed = true;
                Owner.appState.SaveState();
            }
        }
        internal void SetSessionStartBalance(string? value) {
            // Same flow as SetPeakEod, but null input is allowed. The null-conditional makes the
            // length test null, which compares as false, so nothing is changed.
            if (value?.Trim().Length > 0 && Owner.appState.GetAccountId() != StringTable.E() && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                double balance;
                lock (Owner.appState.GetState().SyncRoot)
                {
                    balance = Owner.appState.GetState().GetAccounts().TryGetValue(Owner.appState.GetAccountId(), out var account) ? account.Balance : AccountPlan.StartBalance;
                }
                PropAccountState state = Owner.appState.GetPropRules().StateFor(Owner.appState.GetAccountId(), AccountPlan, balance);
                state.SessionStartBalance = parsed;
                state.Confirmed = true;
                Owner.appState.SaveState();
            }
        }
        internal string? GetFractalHistoryDays() {
            return Settings.FractalHistoryDays.ToString();
        }
        internal void SetFractalHistoryDays(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                // Truncated and then kept within 0..400: "500" becomes 400, "-3" becomes 0 and
                // "12.7" becomes 12.
                Settings.FractalHistoryDays = Math.Clamp((int)parsed, 0, 400);
            }
        }
        internal string? GetImbalanceRatio() {
            return Settings.ImbalanceRatio.ToString();
        }
        internal void SetImbalanceRatio(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.ImbalanceRatio = parsed;
            }
        }
        internal string? GetImbalanceMinVolume() {
            return Settings.ImbalanceMinVolume.ToString();
        }
        internal void SetImbalanceMinVolume(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.ImbalanceMinVolume = parsed;
            }
        }
        internal string? GetBigTradeSize() {
            return Settings.BigTradeSize.ToString();
        }
        internal void SetBigTradeSize(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.BigTradeSize = parsed;
            }
        }
        internal string? GetColumnWidth() {
            return Settings.ColumnWidth.ToString();
        }
        internal void SetColumnWidth(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.ColumnWidth = parsed;
            }
        }
        internal string? GetRowHeight() {
            return Settings.RowHeight.ToString();
        }
        internal void SetRowHeight(string? value) {
            if (double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                Settings.RowHeight = parsed;
            }
        }
        internal string? GetUiStyle() {
            return Settings.UiStyle;
        }
        internal void SetUiStyle(string value) {
            string style = value.Trim().ToLowerInvariant();
            AppSettings settings = Settings;
            // Lower-cased text is kept only if it equals one of two table values under an ordinal
            // comparison. Anything else falls back to table value C.
            bool known = string.Equals(style, StringTable.lL(), StringComparison.Ordinal) || string.Equals(style, StringTable.ak(), StringComparison.Ordinal);
            settings.UiStyle = known ? style : StringTable.C();
        }
        internal string? GetBuyColor() {
            return Theme.Buy;
        }
        internal void SetBuyColor(string value) {
            // Colour setters only trim the text and store it without checking the format.
            Theme.Buy = value.Trim();
        }
        internal string? GetSellColor() {
            return Theme.Sell;
        }
        internal void SetSellColor(string value) {
            Theme.Sell = value.Trim();
        }
        internal string? GetTextColor() {
            return Theme.Text;
        }
        internal void SetTextColor(string value) {
            Theme.Text = value.Trim();
        }
        internal string? GetDimColor() {
            return Theme.Dim;
        }
        internal void SetDimColor(string value) {
            Theme.Dim = value.Trim();
        }
        internal string? GetLineColor() {
            return Theme.Line;
        }
        internal void SetLineColor(string value) {
            Theme.Line = value.Trim();
        }
        internal string? GetGridColor() {
            return Theme.Grid;
        }
        internal void SetGridColor(string value) {
            Theme.Grid = value.Trim();
        }
        internal string? GetBackgroundColor() {
            return Theme.Background;
        }
        internal void SetBackgroundColor(string value) {
            Theme.Background = value.Trim();
        }
        internal string? GetWarnColor() {
            return Theme.Warn;
        }
        internal void SetWarnColor(string value) {
            Theme.Warn = value.Trim();
        }
        internal async void ApplyAndRefreshAsync(object? sender, RoutedEventArgs e) {
            // Commit actions run before anything reads Settings, so whatever they write is in
            // place for the theme apply, the save and the service updates.
            foreach (Action commit in CommitActions)
            {
                commit();
            }
            try
            {
                // If applying the colours throws, the message is shown and the method returns. In
                // that case nothing is saved and no service is reconfigured.
                global::Charting.Theme.Apply(Settings.Colors);
            }
            catch (Exception ex)
            {
                ErrorText.Text = StringTable.aOY() + ex.Message;
                return;
            }
            // The save comes before the pushes, so the file matches what the services are about to
            // use. The later Set calls copy individual settings into the order, options-refresh
            // and event-log services, and each of those services is reloaded after its refresh
            // interval is set.
            Settings.Save();
            Owner.appState.GetOrders().SetDepthLevels(Settings.DepthLevels);
            Owner.appState.GetOrders().SetHistoryMinutes(Settings.HistoryMinutes);
            Owner.appState.GetOrders().SetBarDays(Settings.BarDays);
            Owner.appState.GetOrders().SetDailyBars(Settings.DailyBars);
            Owner.appState.GetOrders().SetLevelHours(Settings.LevelHours);
            Owner.appState.GetOrders().SetConnection(Settings.DataConnection);
            Owner.appState.GetOrders().SetHtfDays(Settings.FractalHistoryDays);
            Owner.appState.b().SetLicenseKey(Settings.GexLevelsLicenseKey);
            Owner.appState.GetPnl().SetRefreshSeconds(Settings.OptionsRefreshSeconds);
            Owner.appState.GetPnl().ReloadNow();
            Owner.appState.GetEventLog().SetRefreshSeconds(Settings.OptionsRefreshSeconds);
            Owner.appState.GetEventLog().Reload();
            // Awaits the app-state start before re-applying the currently selected symbol through
            // SetSymbol.
            await Owner.appState.StartAsync();
            Owner.appState.SetSymbol(Owner.appState.GetSelectedSymbol());
            // The status line shows the local time formatted with table string JT, followed by a
            // full visual refresh.
            ErrorText.Text = StringTable.aOy() + DateTime.Now.ToString(StringTable.JT()) + StringTable.aOZ();
            Owner.RefreshVisuals();
        }
        internal void OpenSettingsFile(object? sender, RoutedEventArgs e) {
            try
            {
                // UseShellExecute hands the settings path to the operating system, which opens it
                // with the default program for that file type. Any failure is shown as text in the
                // window.
                Process.Start(new ProcessStartInfo(Settings.FilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }
    }
    private sealed class TextBoxBinding
    {
        public Action<string> OnChanged;
        public TextBox Input;

        /// <summary>
        /// A null TextBox text is passed on as table value E, so the callback never receives null.
        /// </summary>
        internal void Notify() => OnChanged(Input.Text ?? StringTable.E());
    }
    private sealed class ToggleBinding
    {
        public Action<bool> OnToggled;
        public ToggleSwitch Toggle;

        /// <summary>
        /// IsChecked is a nullable bool, and comparing it with true maps both null and false to
        /// false.
        /// </summary>
        internal void Notify() => OnToggled(Toggle.IsChecked == true);
    }
    private sealed class CheckBoxBinding
    {
        public CheckBox CheckBox;
        public ToggleBinding Parent;

        /// <summary>
        /// Sends the check box state to the parent binding's OnToggled handler, so the check box
        /// and the switch share a single callback.
        /// </summary>
        internal void Notify() => Parent.OnToggled(CheckBox.IsChecked == true);
    }
    private sealed partial class LicenseHandlers
    {
        public SettingsContext Context;

        internal async void ActivateLicenseAsync(object? sender, RoutedEventArgs e)
        {
            // The returned URL, if there is one, is opened with MainWindow2.OpenUrl. A null result
            // does nothing.
            var url = await cgd.a(Context.Settings.LicenseKey);
            if (url is not null)
                MainWindow2.OpenUrl(url);
        }
        internal async void DeactivateLicenseAsync(object? sender, RoutedEventArgs e)
        {
            await cgd.B(Context.Settings.LicenseKey);
            // The stored key is cleared only after the awaited call has finished.
            Context.Settings.LicenseKey = StringTable.E();
            try
            {
                // Any exception from saving is ignored, so the confirmation alert is still shown.
                Context.Settings.Save();
            }
            catch
            {
            }
            Context.Owner.ShowAlert(StringTable.hO(), StringTable.aog(), global::Charting.Theme.Dim);
        }
    }
}
