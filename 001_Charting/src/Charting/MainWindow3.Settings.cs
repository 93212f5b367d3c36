/*
 * Builds the settings and tools page by filling a SettingsContext with section headers and
 * labelled text rows, then passing its SectionRows and a footer of action buttons to BuildPage.
 * Each AddTextSetting call takes a label, a member that supplies the row's text (as the Get* names
 * and the empty-string lambdas show) and a member that takes the edited text. Where one context
 * member is passed twice, it fills both roles. Hotkeys, fractal presets, the alert sound and
 * licensing use small helper objects that hold per-row state and reach the shared context through
 * Owner or Context. The page, its controls and its context are created anew on every call, from
 * whatever appState returns at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Flow.Terminal;

namespace Charting;

/// <summary>The settings and tools page: every setting row of SettingsContext, in cards grouped by section.</summary>
public sealed partial class MainWindow3 : Window
{
    /// <summary>
    /// Returns a complete page control; nothing built here is cached, so calling it twice gives two
    /// independent pages with separate contexts and helpers.
    /// </summary>
    private Control BuildToolsPage()
    {
        // The same settings object becomes ctx.Settings below, so the rows and the footer actions
        // work on this instance rather than on a copy taken here.
        var settings = appState.GetSettings();
        // Guarantees at least one prop plan, so that PropPlans[0] in the AccountPlan fallback
        // cannot throw on an empty list; this also adds a default plan to settings that had none.
        if (settings.PropPlans.Count == 0) settings.PropPlans.Add(new Flow.Core.PropPlan());
        // Compact layout, empty row and commit lists, the owning window and the current colors are
        // fixed here before any row is added. AccountPlan is the plan FindPlan returns for the
        // current account id, or the first plan when it returns null. ErrorText is a single status
        // line shared by every action and placed in the footer at the end.
        var ctx = new SettingsContext
        {
            CompactLayout = true,
            SectionRows = new List<(string, string, string, Control)>(),
            CommitActions = new List<Action>(),
            Settings = settings,
            Owner = this,
            ContentPanel = new StackPanel(),
            AccountPlan = appState.FindPlan(appState.GetAccountId()) ?? settings.PropPlans[0],
            Theme = settings.Colors,
            ErrorText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) },
        };
        // Sections and rows are added in one fixed sequence, and SectionRows, which BuildPage
        // receives at the end, is the list they are collected into.
        ctx.AddSection(StringTable.SettingsSectionConnection());
        ctx.AddTextSetting(StringTable.SettingLabel("UseSimulator"), ctx.UseSimulator, ctx.UseSimulator);
        ctx.AddTextSetting(StringTable.SettingLabel("BridgeHost"), ctx.BridgeHost, ctx.BridgeHost);
        ctx.AddTextSetting(StringTable.SettingLabel("BridgePort"), ctx.BridgePort, ctx.BridgePort);
        ctx.AddTextSetting(StringTable.SettingLabel("DataConnection"), ctx.DataConnection, ctx.DataConnection);
        ctx.AddTextSetting(StringTable.SettingLabel("Token"), ctx.Token, ctx.Token);
        ctx.AddTextSetting(StringTable.SettingLabel("Watchlist"), ctx.Watchlist, ctx.Watchlist);
        ctx.AddSection(StringTable.SettingsSectionData());
        ctx.AddTextSetting(StringTable.SettingLabel("DepthLevels"), ctx.DepthLevels, ctx.DepthLevels);
        ctx.AddTextSetting(StringTable.SettingLabel("HistoryMinutes"), ctx.HistoryMinutes, ctx.HistoryMinutes);
        ctx.AddTextSetting(StringTable.SettingLabel("BarDays"), ctx.BarDays, ctx.BarDays);
        ctx.AddTextSetting(StringTable.SettingLabel("DailyBars"), ctx.DailyBars, ctx.DailyBars);
        ctx.AddTextSetting(StringTable.SettingLabel("LevelHours"), ctx.LevelHours, ctx.LevelHours);
        ctx.AddTextSetting(StringTable.SettingLabel("GexLevelsLicenseKey"), ctx.GexLevelsLicenseKey, ctx.GexLevelsLicenseKey);
        ctx.AddTextSetting(StringTable.SettingLabel("OptionsRefreshSeconds"), ctx.OptionsRefreshSeconds, ctx.OptionsRefreshSeconds);
        ctx.AddTextSetting(StringTable.SettingLabel("OptionsUnderlyings"), ctx.OptionsUnderlyings, ctx.OptionsUnderlyings);
        ctx.AddTextSetting(StringTable.SettingLabel("OptionsMap"), ctx.OptionsMap, ctx.OptionsMap);
        ctx.AddSection(StringTable.SettingsSectionTrading());
        ctx.AddTextSetting(StringTable.SettingLabel("DailyLossLimit"), ctx.DailyLossLimit, ctx.DailyLossLimit);
        ctx.AddTextSetting(StringTable.SettingLabel("AutoFlattenOnLossLimit"), ctx.AutoFlattenOnLossLimit, ctx.AutoFlattenOnLossLimit);
        ctx.AddTextSetting(StringTable.SettingLabel("ConfirmMarketOrders"), ctx.ConfirmMarketOrders, ctx.ConfirmMarketOrders);
        ctx.AddTextSetting(StringTable.SettingLabel("DefaultQty"), ctx.DefaultQty, ctx.DefaultQty);
        // The command strings serve both as the key passed to SettingLabel and as the HotkeyName
        // of each row's helper. The array order is therefore the order of the hotkey rows on the
        // page.
        foreach (var command in new[] { StringTable.HotkeyCancelEntries(), StringTable.HotkeyCancelSymbolOrders(), StringTable.HotkeyFlatten(), StringTable.HotkeyBuy(), StringTable.HotkeySell(),
            StringTable.HotkeyResetView(), StringTable.HotkeyToggleCvd(), StringTable.HotkeyToggleBracket(), StringTable.HotkeyQtyUp(), StringTable.HotkeyQtyDown(), StringTable.HotkeyViewCandle(),
            StringTable.HotkeyViewBar(), StringTable.HotkeyDeleteDrawing(), StringTable.HotkeyDrawTrend(), StringTable.HotkeyDrawHLine(), StringTable.HotkeyDrawRect(), StringTable.HotkeyDrawFib(),
            StringTable.HotkeyDrawLong(), StringTable.HotkeyDrawShort(), StringTable.HotkeyDrawMeasure(), StringTable.HotkeyDrawText(), StringTable.HotkeyToggleSnap() })
        {
            // A separate HotkeyRow per command is needed because the row's text delegates take no
            // command argument. Each instance keeps its own HotkeyName and reaches the shared
            // context through Owner.
            var hotkey = new HotkeyRow { HotkeyName = command, Owner = ctx };
            // GetHotkey and SetHotkey are bound to this particular instance, so each row reads and
            // writes only its own command's binding.
            ctx.AddTextSetting(StringTable.SettingLabel(command), hotkey.GetHotkey, hotkey.SetHotkey);
        }
        // Order-flow rows all use the same member for reading and writing, like the connection,
        // data and trading rows above.
        ctx.AddSection(StringTable.SettingsSectionOrderFlow());
        ctx.AddTextSetting(StringTable.SettingLabel("BigTradeMinVolume"), ctx.BigTradeMinVolume, ctx.BigTradeMinVolume);
        ctx.AddTextSetting(StringTable.SettingLabel("BigTradeSinglePrint"), ctx.BigTradeSinglePrint, ctx.BigTradeSinglePrint);
        ctx.AddTextSetting(StringTable.SettingLabel("BigTradeWindowMs"), ctx.BigTradeWindowMs, ctx.BigTradeWindowMs);
        ctx.AddTextSetting(StringTable.SettingLabel("BigTradeMaxSpanTicks"), ctx.BigTradeMaxSpanTicks, ctx.BigTradeMaxSpanTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("BubbleMinPx"), ctx.BubbleMinPx, ctx.BubbleMinPx);
        ctx.AddTextSetting(StringTable.SettingLabel("BubbleMaxPx"), ctx.BubbleMaxPx, ctx.BubbleMaxPx);
        ctx.AddTextSetting(StringTable.SettingLabel("ProfileValueArea"), ctx.ProfileValueArea, ctx.ProfileValueArea);
        ctx.AddTextSetting(StringTable.SettingLabel("VpSmoothTicks"), ctx.VpSmoothTicks, ctx.VpSmoothTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("VpLeftMode"), ctx.VpLeftMode, ctx.VpLeftMode);
        ctx.AddTextSetting(StringTable.SettingLabel("OptFlowMinPremium"), ctx.OptFlowMinPremium, ctx.OptFlowMinPremium);
        ctx.AddTextSetting(StringTable.SettingLabel("FpStackedZones"), ctx.FpStackedZones, ctx.FpStackedZones);
        ctx.AddTextSetting(StringTable.SettingLabel("FpStackMin"), ctx.FpStackMin, ctx.FpStackMin);
        ctx.AddTextSetting(StringTable.SettingLabel("FpNakedPoc"), ctx.FpNakedPoc, ctx.FpNakedPoc);
        ctx.AddTextSetting(StringTable.SettingLabel("FpUnfinished"), ctx.FpUnfinished, ctx.FpUnfinished);
        ctx.AddTextSetting(StringTable.SettingLabel("FpValueArea"), ctx.FpValueArea, ctx.FpValueArea);
        ctx.AddTextSetting(StringTable.SettingLabel("FpDeltaOutliers"), ctx.FpDeltaOutliers, ctx.FpDeltaOutliers);
        ctx.AddTextSetting(StringTable.SettingLabel("TpoSession"), ctx.TpoSession, ctx.TpoSession);
        ctx.AddTextSetting(StringTable.SettingLabel("TpoPeriodMinutes"), ctx.TpoPeriodMinutes, ctx.TpoPeriodMinutes);
        ctx.AddTextSetting(StringTable.SettingLabel("HeatmapBucketMs"), ctx.HeatmapBucketMs, ctx.HeatmapBucketMs);
        ctx.AddTextSetting(StringTable.SettingLabel("HeatmapHours"), ctx.HeatmapHours, ctx.HeatmapHours);
        ctx.AddTextSetting(StringTable.SettingLabel("HeatmapClipPct"), ctx.HeatmapClipPct, ctx.HeatmapClipPct);
        ctx.AddTextSetting(StringTable.SettingLabel("HeatmapOpacity"), ctx.HeatmapOpacity, ctx.HeatmapOpacity);
        ctx.AddTextSetting(StringTable.SettingLabel("HeatmapBidAsk"), ctx.HeatmapBidAsk, ctx.HeatmapBidAsk);
        ctx.AddSection(StringTable.SettingsSectionAlerts());
        ctx.AddTextSetting(StringTable.SettingLabel("AlertsEnabled"), ctx.AlertsEnabled, ctx.AlertsEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertSound"), ctx.AlertSound, ctx.AlertSound);
        // The sound name is chosen from a combo box rather than typed. Its items are
        // SoundPlayer.SoundNames, and it starts on the saved AlertSoundName.
        var sound = new AlertSoundHandler { SoundComboBox = new ComboBox { ItemsSource = SoundPlayer.SoundNames, SelectedItem = settings.AlertSoundName }, Owner = ctx };
        // The handler is attached after SelectedItem is set in the initializer, so any selection
        // change raised while the box is being built is not seen by OnSoundSelected.
        sound.SoundComboBox.SelectionChanged += sound.OnSoundSelected;
        // The combo row bypasses AddTextSetting. CreateLabeledRow gives it a label, and the result
        // goes straight into ctx.ContentPanel.
        ctx.ContentPanel.Children.Add(CreateLabeledRow(StringTable.SettingLabel("AlertSoundName"), sound.SoundComboBox));
        ctx.AddTextSetting(StringTable.SettingLabel("AlertVolume"), ctx.AlertVolume, ctx.AlertVolume);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertSoundFile"), ctx.AlertSoundFile, ctx.AlertSoundFile);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertOptionsLevels"), ctx.AlertOptionsLevels, ctx.AlertOptionsLevels);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertFractalLevels"), ctx.AlertFractalLevels, ctx.AlertFractalLevels);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertSessionLevels"), ctx.AlertSessionLevels, ctx.AlertSessionLevels);
        ctx.AddSection(StringTable.SettingsSectionProtection());
        ctx.AddTextSetting(StringTable.SettingLabel("BeEnabled"), ctx.BeEnabled, ctx.BeEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("BeTriggerTicks"), ctx.BeTriggerTicks, ctx.BeTriggerTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("BeOffsetTicks"), ctx.BeOffsetTicks, ctx.BeOffsetTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("TrailEnabled"), ctx.TrailEnabled, ctx.TrailEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("TrailTriggerTicks"), ctx.TrailTriggerTicks, ctx.TrailTriggerTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("TrailDistanceTicks"), ctx.TrailDistanceTicks, ctx.TrailDistanceTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("TrailStepTicks"), ctx.TrailStepTicks, ctx.TrailStepTicks);
        ctx.AddSection(StringTable.SettingsSectionServices());
        ctx.AddTextSetting(StringTable.SettingLabel("FredApiKey"), ctx.FredApiKey, ctx.FredApiKey);
        ctx.AddTextSetting(StringTable.SettingLabel("EiaApiKey"), ctx.EiaApiKey, ctx.EiaApiKey);
        ctx.AddTextSetting(StringTable.SettingLabel("SecContact"), ctx.SecContact, ctx.SecContact);
        ctx.AddTextSetting(StringTable.SettingLabel("LseApiKey"), ctx.LseApiKey, ctx.LseApiKey);
        ctx.AddTextSetting(StringTable.SettingLabel("LseFractalHistory"), ctx.LseFractalHistory, ctx.LseFractalHistory);
        ctx.AddTextSetting(StringTable.SettingLabel("ShowNews"), ctx.ShowNews, ctx.ShowNews);
        ctx.AddTextSetting(StringTable.SettingLabel("NewsCountries"), ctx.NewsCountries, ctx.NewsCountries);
        ctx.AddTextSetting(StringTable.SettingLabel("NewsIncludeMedium"), ctx.NewsIncludeMedium, ctx.NewsIncludeMedium);
        ctx.AddTextSetting(StringTable.SettingLabel("NewsBlockEnabled"), ctx.NewsBlockEnabled, ctx.NewsBlockEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("NewsBlockBeforeMin"), ctx.NewsBlockBeforeMin, ctx.NewsBlockBeforeMin);
        ctx.AddTextSetting(StringTable.SettingLabel("NewsBlockAfterMin"), ctx.NewsBlockAfterMin, ctx.NewsBlockAfterMin);
        ctx.AddTextSetting(StringTable.SettingLabel("McpEnabled"), ctx.McpEnabled, ctx.McpEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("McpPort"), ctx.McpPort, ctx.McpPort);
        ctx.AddTextSetting(StringTable.SettingLabel("TelegramEnabled"), ctx.TelegramEnabled, ctx.TelegramEnabled);
        ctx.AddTextSetting(StringTable.SettingLabel("TelegramToken"), ctx.TelegramToken, ctx.TelegramToken);
        ctx.AddTextSetting(StringTable.SettingLabel("TelegramChatId"), ctx.TelegramChatId, ctx.TelegramChatId);
        ctx.AddTextSetting(StringTable.SettingLabel("TelegramFills"), ctx.TelegramFills, ctx.TelegramFills);
        ctx.AddTextSetting(StringTable.SettingLabel("TelegramNewsHeadsUp"), ctx.TelegramNewsHeadsUp, ctx.TelegramNewsHeadsUp);
        ctx.AddTextSetting(StringTable.SettingLabel("TraderName"), ctx.TraderName, ctx.TraderName);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAlertStacked"), ctx.FlowAlertStacked, ctx.FlowAlertStacked);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAlertAbsorption"), ctx.FlowAlertAbsorption, ctx.FlowAlertAbsorption);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAbsorbShare"), ctx.FlowAbsorbShare, ctx.FlowAbsorbShare);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAbsorbTicks"), ctx.FlowAbsorbTicks, ctx.FlowAbsorbTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAlertBigIntoLevel"), ctx.FlowAlertBigIntoLevel, ctx.FlowAlertBigIntoLevel);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowLevelTicks"), ctx.FlowLevelTicks, ctx.FlowLevelTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAlertCvdDivergence"), ctx.FlowAlertCvdDivergence, ctx.FlowAlertCvdDivergence);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowCvdLookback"), ctx.FlowCvdLookback, ctx.FlowCvdLookback);
        ctx.AddTextSetting(StringTable.SettingLabel("FlowAlertCooldownSec"), ctx.FlowAlertCooldownSec, ctx.FlowAlertCooldownSec);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertTouchTicks"), ctx.AlertTouchTicks, ctx.AlertTouchTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertRearmTicks"), ctx.AlertRearmTicks, ctx.AlertRearmTicks);
        ctx.AddTextSetting(StringTable.SettingLabel("AlertCooldownSec"), ctx.AlertCooldownSec, ctx.AlertCooldownSec);
        // From here on, most rows pass two different members, a Get* for the shown text and a Set*
        // for the edited text.
        ctx.AddSection(StringTable.SettingsSectionPropPlan());
        ctx.AddTextSetting(StringTable.SettingLabel("PlanName"), ctx.PlanName, ctx.PlanName);
        ctx.AddTextSetting(StringTable.SettingLabel("AccountMatch"), ctx.AccountMatch, ctx.AccountMatch);
        // StartBalance is read through ctx.StartBalance but written through the separate
        // SetStartBalance.
        ctx.AddTextSetting(StringTable.SettingLabel("StartBalance"), ctx.StartBalance, ctx.SetStartBalance);
        // The getter always returns string.Empty, so the PeakEod and SessionStartBalance rows
        // start blank whatever is currently stored; they only take input for their setters.
        ctx.AddTextSetting(StringTable.SettingLabel("PeakEod"), () => string.Empty, ctx.SetPeakEod);
        ctx.AddTextSetting(StringTable.SettingLabel("SessionStartBalance"), () => string.Empty, ctx.SetSessionStartBalance);
        ctx.AddTextSetting(StringTable.SettingLabel("ProfitTarget"), ctx.GetProfitTarget, ctx.SetProfitTarget);
        ctx.AddTextSetting(StringTable.SettingLabel("Drawdown"), ctx.GetDrawdown, ctx.SetDrawdown);
        ctx.AddTextSetting(StringTable.SettingLabel("DrawdownType"), ctx.GetDrawdownType, ctx.SetDrawdownType);
        ctx.AddTextSetting(StringTable.SettingLabel("TrailStopsAt"), ctx.GetTrailStopsAt, ctx.SetTrailStopsAt);
        // A second DailyLossLimit row, separate from the one in the trading section: this one is
        // read and written through GetDailyLossLimit and SetDailyLossLimit.
        ctx.AddTextSetting(StringTable.SettingLabel("DailyLossLimit"), ctx.GetDailyLossLimit, ctx.SetDailyLossLimit);
        ctx.AddTextSetting(StringTable.SettingLabel("ConsistencyPct"), ctx.GetConsistencyPct, ctx.SetConsistencyPct);
        ctx.AddTextSetting(StringTable.SettingLabel("MinTradingDays"), ctx.GetMinTradingDays, ctx.SetMinTradingDays);
        ctx.AddTextSetting(StringTable.SettingLabel("PropLockBuffer"), ctx.GetPropLockBuffer, ctx.SetPropLockBuffer);
        ctx.AddSection(StringTable.SettingsSectionChart());
        // One history-days row comes first, followed by a row for each fractal preset.
        ctx.AddTextSetting(StringTable.SettingLabel("FractalHistoryDays"), ctx.GetFractalHistoryDays, ctx.SetFractalHistoryDays);
        // Only presets already in settings.FractalPresets get a row, all under the same
        // FractalPresets label. With an empty list, this section shows no preset rows.
        foreach (var preset in settings.FractalPresets)
        {
            // Wrapping each preset in its own FractalPresetRow gives ToText and ParseText a fixed
            // target, so editing one row changes only that preset.
            var row = new FractalPresetRow { Preset = preset };
            ctx.AddTextSetting(StringTable.SettingLabel("FractalPresets"), row.ToText, row.ParseText);
        }
        ctx.AddTextSetting(StringTable.SettingLabel("ImbalanceRatio"), ctx.GetImbalanceRatio, ctx.SetImbalanceRatio);
        ctx.AddTextSetting(StringTable.SettingLabel("ImbalanceMinVolume"), ctx.GetImbalanceMinVolume, ctx.SetImbalanceMinVolume);
        ctx.AddTextSetting(StringTable.SettingLabel("BigTradeSize"), ctx.GetBigTradeSize, ctx.SetBigTradeSize);
        ctx.AddTextSetting(StringTable.SettingLabel("ColumnWidth"), ctx.GetColumnWidth, ctx.SetColumnWidth);
        ctx.AddTextSetting(StringTable.SettingLabel("RowHeight"), ctx.GetRowHeight, ctx.SetRowHeight);
        ctx.AddSection(StringTable.SettingsSectionStyle());
        ctx.AddTextSetting(StringTable.SettingLabel("UiStyle"), ctx.GetUiStyle, ctx.SetUiStyle);
        ctx.AddTextSetting(StringTable.SettingLabel("BuyColor"), ctx.GetBuyColor, ctx.SetBuyColor);
        ctx.AddTextSetting(StringTable.SettingLabel("SellColor"), ctx.GetSellColor, ctx.SetSellColor);
        ctx.AddTextSetting(StringTable.SettingLabel("TextColor"), ctx.GetTextColor, ctx.SetTextColor);
        ctx.AddTextSetting(StringTable.SettingLabel("DimColor"), ctx.GetDimColor, ctx.SetDimColor);
        ctx.AddTextSetting(StringTable.SettingLabel("LineColor"), ctx.GetLineColor, ctx.SetLineColor);
        ctx.AddTextSetting(StringTable.SettingLabel("GridColor"), ctx.GetGridColor, ctx.SetGridColor);
        ctx.AddTextSetting(StringTable.SettingLabel("BackgroundColor"), ctx.GetBackgroundColor, ctx.SetBackgroundColor);
        ctx.AddTextSetting(StringTable.SettingLabel("WarnColor"), ctx.GetWarnColor, ctx.SetWarnColor);
        // Activation and deactivation need the shared context, so one LicenseHandlers instance
        // serves both buttons.
        var license = new LicenseHandlers { Context = ctx };
        // A horizontal panel, so buttons appear left to right in the order AddButton is called,
        // spaced 6 apart.
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The local function captures footer. Every button it makes gets the class from
        // StringTable.X() and the given click handler.
        void AddButton(string label, EventHandler<Avalonia.Interactivity.RoutedEventArgs> onClick)
        {
            var button = new Button { Content = label };
            button.Classes.Add(StringTable.X());
            button.Click += onClick;
            footer.Children.Add(button);
        }
        // Every handler must fit the void-returning EventHandler<RoutedEventArgs> shape, so the
        // asynchronous ones, such as ApplyAndRefreshAsync, are started by the click but never
        // awaited by the button.
        AddButton(StringTable.SettingsApply(), ctx.ApplyAndRefreshAsync);
        AddButton(StringTable.SettingsOpenFile(), ctx.OpenSettingsFile);
        AddButton(StringTable.LicenseActivate(), license.ActivateLicenseAsync);
        AddButton(StringTable.LicenseDeactivate(), license.DeactivateLicenseAsync);
        AddButton(StringTable.OnboardingOpen(), ctx.StartSession);
        AddButton(StringTable.TourStart(), ctx.StopSession);
        AddButton(StringTable.AlertSoundPreview(), ctx.PreviewAlertSound);
        // ErrorText goes last, so any message it shows sits to the right of all the buttons.
        footer.Children.Add(ctx.ErrorText);
        // BuildPage gets the collected rows, the footer and the assembly's version text. When the
        // assembly name has no version, the null-conditional yields null and StringTable.E() is
        // used instead.
        return BuildPage(ctx.SectionRows, footer, typeof(MainWindow3).Assembly.GetName().Version?.ToString() ?? StringTable.E());
    }

    /// <summary>The fractal preset editor, opened from the trading page's preset button.</summary>
    private Task ChartController() => ShowFractalPresetDialog();
}
