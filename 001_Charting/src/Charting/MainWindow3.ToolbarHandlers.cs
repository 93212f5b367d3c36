/*
 * Small handler objects each capture one value and a host panel, so that the main window's
 * toolbar, settings, trading and journal controls can turn Click and SelectionChanged events into
 * chart calls and changes to appState's settings. Most settings handlers write one field, call
 * Save while swallowing any exception, and then call RefreshVisuals so the views redraw with the
 * new value. Toggle buttons show a boolean through a style class set with Classes.Set. That class
 * is always set from a fresh read of the stored value after each write. The journal panel rebuilds
 * its account filter from journal entries and exports a report for the range the calendar
 * currently shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using App.Resources;
using App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Flow.Protocol;
using Flow.Terminal;
using Flow.Terminal.Controls;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
	/// <summary>
	/// One instance per drawing-tool button, so that the same button both starts and stops its
	/// tool.
	/// </summary>
	private sealed class DrawToolToggle
	{
		public DrawTool Tool;
		public DrawToolsBar Host;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			// Toggle rule: if Tool is already the current tool, BeginDrawing gets DrawTool.None.
			// For example, a second click on a line tool turns drawing off instead of restarting
			// the tool.
			Host.Chart.BeginDrawing(Host.Chart.GetTools().GetCurrentTool() == Tool ? DrawTool.None : Tool);
		}
	}

	/// <summary>
	/// Unlike DrawToolToggle, this never turns drawing off: a click always passes Tool to
	/// BeginDrawing, even when that tool is already current.
	/// </summary>
	private sealed class DrawToolSelect
	{
		public DrawTool Tool;
		public DrawToolsBar Host;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Host.Chart.BeginDrawing(Tool);
		}
	}

	/// <summary>
	/// Holds a caption so it can be written into ConfirmButton later, at whatever moment Apply is
	/// called.
	/// </summary>
	private sealed class ContentSetter
	{
		public string Text;
		public DrawToolsBar Host;

		internal void Apply()
		{
			Host.ConfirmButton.Content = Text;
		}
	}

	private sealed class PresetApplyHandler
	{
		public string PresetName;
		public DrawToolsBar Host;

		/// <summary>
		/// SetColor takes the stored name. InvalidateVisual is then called so the chart repaints
		/// with the new color instead of waiting for the next unrelated redraw.
		/// </summary>
		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Host.Chart.GetTools().SetColor(PresetName);
			Host.Chart.InvalidateVisual();
		}
	}

	/// <summary>
	/// Shared state for building and driving the settings form. Each selection handler reads its
	/// option array at its box's SelectedIndex, so each array needs at least as many entries as its
	/// box has items, in the same order.
	/// </summary>
	private sealed class SettingsPanel2
	{
		public MainWindow3 Owner;
		public WrapPanel ButtonPanel;
		/// <summary>
		/// Next free row of FormGrid. AddSettingRow places a row here and then advances it.
		/// </summary>
		public int RowIndex;
		public Grid FormGrid;
		public string[] WaveShapeOptions;
		public ComboBox WaveShapeBox;
		public int[] WaveForwardValues;
		public ComboBox WaveForwardBox;
		public string[] WaveMatchOptions;
		public ComboBox WaveMatchBox;
		public string[] WaveSessionOptions;
		public ComboBox WaveSessionBox;
		public int[] MonsterDayValues;
		public ComboBox MonsterDaysBox;
		public ComboBox WallModeBox;
		/// <summary>
		/// This array is offset by one from WallModeBox: box index 0 has no reach value, and index
		/// n maps to WallReachValues[n - 1].
		/// </summary>
		public double[] WallReachValues;
		public ComboBox PresetBox;

		/// <summary>
		/// Wraps getter and setter in a ToggleButtonHandler, adds the button to ButtonPanel and
		/// returns it. The getter and setter are typically the Get/Set pairs below.
		/// </summary>
		internal Button CreateToggleButton(string text, Func<bool> getter, Action<bool> setter)
		{
			ToggleButtonHandler handler = new ToggleButtonHandler
			{
				Panel = this,
				ApplyValue = setter,
				ReadValue = getter
			};
			Button button = new Button { Content = text };
			button.Classes.Add(StringTable.X());
			handler.Button = button;
			// Sets the style class before any click, so the button opens matching the stored
			// setting.
			handler.Button.Classes.Set(StringTable.V(), handler.ReadValue());
			handler.Button.Click += handler.OnClick;
			ButtonPanel.Children.Add(handler.Button);
			return handler.Button;
		}

		internal bool GetWaveSpaghetti()
		{
			return Owner.appState.GetSettings().WaveSpaghetti;
		}

		/// <summary>
		/// The spaghetti, color, background and stats setters change the setting and push it
		/// straight into summaryView, but they do not call Save. ToggleButtonHandler calls
		/// RefreshVisuals after each of them.
		/// </summary>
		internal void SetWaveSpaghetti(bool value)
		{
			Owner.appState.GetSettings().WaveSpaghetti = value;
			Owner.summaryView.SetSpaghetti(value);
		}

		internal bool GetWaveColor()
		{
			return Owner.appState.GetSettings().WaveColor;
		}

		internal void SetWaveColor(bool value)
		{
			Owner.appState.GetSettings().WaveColor = value;
			Owner.summaryView.SetPalette(value);
		}

		internal bool GetWaveBackground()
		{
			return Owner.appState.GetSettings().WaveBackground;
		}

		internal void SetWaveBackground(bool value)
		{
			Owner.appState.GetSettings().WaveBackground = value;
			Owner.summaryView.SetWaveBackground(value);
		}

		internal bool GetWaveStats()
		{
			return Owner.appState.GetSettings().WaveStats;
		}

		internal void SetWaveStats(bool value)
		{
			Owner.appState.GetSettings().WaveStats = value;
			Owner.summaryView.SetPanelStats(value);
		}

		internal bool GetWaveStatic()
		{
			return Owner.appState.GetSettings().WaveStatic;
		}

		/// <summary>
		/// Only this toggle setter persists immediately. It does not update summaryView.
		/// </summary>
		internal void SetWaveStatic(bool value)
		{
			Owner.appState.GetSettings().WaveStatic = value;
			// A failed Save is swallowed, so the new value still lives in memory for the rest of
			// the session.
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Puts a label in column 0 and the control in column 1 of the current row, then advances
		/// RowIndex. Rows therefore appear in call order.
		/// </summary>
		internal void AddSettingRow(string text, Control control)
		{
			TextBlock label = new TextBlock
			{
				Text = text,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 3, 12, 3)
			};
			label.Classes.Add(StringTable.R());
			Grid.SetRow(label, RowIndex);
			FormGrid.Children.Add(label);
			control.Margin = new Thickness(0, 3);
			control.HorizontalAlignment = HorizontalAlignment.Stretch;
			Grid.SetRow(control, RowIndex);
			Grid.SetColumn(control, 1);
			FormGrid.Children.Add(control);
			RowIndex++;
		}

		internal void OnWaveShapeChanged(object sender, SelectionChangedEventArgs e)
		{
			// Math.Max(0, …) turns SelectedIndex −1 (nothing selected) into the first option, so
			// an empty selection stores WaveShapeOptions[0] rather than throwing.
			Owner.appState.GetSettings().WaveShape = WaveShapeOptions[Math.Max(0, WaveShapeBox.SelectedIndex)];
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnWaveForwardChanged(object sender, SelectionChangedEventArgs e)
		{
			Owner.appState.GetSettings().WaveForward = WaveForwardValues[Math.Max(0, WaveForwardBox.SelectedIndex)];
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnWaveMatchChanged(object sender, SelectionChangedEventArgs e)
		{
			Owner.appState.GetSettings().WaveMatch = WaveMatchOptions[Math.Max(0, WaveMatchBox.SelectedIndex)];
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnWaveSessionChanged(object sender, SelectionChangedEventArgs e)
		{
			Owner.appState.GetSettings().WaveSession = WaveSessionOptions[Math.Max(0, WaveSessionBox.SelectedIndex)];
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnMonsterDaysChanged(object sender, SelectionChangedEventArgs e)
		{
			Owner.appState.GetSettings().MonsterDays = MonsterDayValues[Math.Max(0, MonsterDaysBox.SelectedIndex)];
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnWallModeChanged(object sender, SelectionChangedEventArgs e)
		{
			// Worked case: index 0 picks the StringTable.BE() mode and leaves WallReach unchanged.
			// Index 2 picks the StringTable.aCs() mode and sets WallReach to WallReachValues[1].
			int index = Math.Max(0, WallModeBox.SelectedIndex);
			Owner.appState.GetSettings().WallMode = index == 0 ? StringTable.BE() : StringTable.aCs();
			if (index > 0)
			{
				Owner.appState.GetSettings().WallReach = WallReachValues[index - 1];
			}
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal void OnPresetChanged(object sender, SelectionChangedEventArgs e)
		{
			// While Owner.isBusy is set, selection changes write nothing, save nothing and skip
			// the refresh.
			if (Owner.isBusy)
			{
				return;
			}
			// Finds the first preset whose Name equals the selected item, so with duplicate names
			// the earliest one wins.
			FractalPresetDef preset = Owner.appState.GetSettings().FractalPresets.FirstOrDefault(MatchesSelectedPreset);
			if (preset == null)
			{
				// When nothing matches, fixed defaults are used: 86400-second aggregation and 200
				// days. FractalWave keeps its previous value in this case.
				Owner.appState.GetSettings().WavePreset = StringTable.E();
				Owner.appState.GetSettings().WaveAggSec = 86400;
				Owner.appState.GetSettings().WaveDays = 200;
			}
			else
			{
				Owner.appState.GetSettings().WavePreset = preset.Name;
				// TfSec is bucketed down to 3600, 900 or 300. For example, 7200 becomes 3600, 1800
				// becomes 900, and 60 becomes 300.
				Owner.appState.GetSettings().WaveAggSec = preset.TfSec >= 3600 ? 3600 : preset.TfSec >= 900 ? 900 : 300;
				// Days and Wave are clamped to at least 1. A preset with Days = 0 therefore stores
				// 1.
				Owner.appState.GetSettings().WaveDays = Math.Max(1, preset.Days);
				Owner.appState.GetSettings().FractalWave = Math.Max(1, preset.Wave);
			}
			try
			{
				Owner.appState.GetSettings().Save();
			}
			catch
			{
			}
			Owner.RefreshVisuals();
		}

		internal bool MatchesSelectedPreset(FractalPresetDef preset)
		{
			return preset.Name == PresetBox.SelectedItem as string;
		}

		internal void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignored while the window is collapsed, and also when languageSelector holds no
			// string item. Otherwise the underlying from itemView and the selected string go to
			// SetSymbolAndWindow together.
			if (Owner.isCollapsed)
			{
				return;
			}
			if (Owner.languageSelector.SelectedItem is not string selected)
			{
				return;
			}
			Owner.appState.GetPnl().SetSymbolAndWindow(Owner.itemView.GetUnderlying(), selected);
		}

		internal void OnRefreshAccountClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.GetPnl().ReloadNow();
		}

		/// <summary>
		/// Resets itemView first, then redraws or refreshes the curve, summary and detail views.
		/// </summary>
		internal void OnResetAllClick(object sender, RoutedEventArgs e)
		{
			Owner.itemView.ResetView();
			Owner.curvePanel.Redraw();
			Owner.summaryView.Refresh();
			Owner.detailView.Reset();
		}
	}

	private sealed class ProfileActionHandler
	{
		public string Name;
		public SettingsPanel2 Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Panel.Owner.ApplyOptionsView(Name);
		}
	}

	private sealed class StringActionHandler
	{
		public string Name;
		public SettingsPanel2 Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Panel.Owner.ApplyBalanceCurves(Name);
		}
	}

	/// <summary>
	/// Shared click logic for every button made by CreateToggleButton.
	/// </summary>
	private sealed class ToggleButtonHandler
	{
		public Action<bool> ApplyValue;
		public Func<bool> ReadValue;
		public Button Button;
		public SettingsPanel2 Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			// Writes the inverse of the current value, then reads it back for the style class. If
			// the setter stores something different, the button follows the stored state rather
			// than the requested one.
			ApplyValue(!ReadValue());
			Button.Classes.Set(StringTable.V(), ReadValue());
			Panel.Owner.RefreshVisuals();
		}
	}

	private sealed class StringCommandHandler
	{
		public string Name;
		public SettingsPanel2 Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Panel.Owner.ApplyUnderlying(Name);
		}
	}

	/// <summary>
	/// Holds the trading controls. Each toggle keeps its style class in step with the matching
	/// setting.
	/// </summary>
	private sealed class TradeSettingsPanel
	{
		public MainWindow3 Owner;
		public Button BracketToggle;
		public TextBox BracketStopBox;
		public TextBox BracketTargetBox;
		public Button RiskToggle;
		public TextBox RiskUsdBox;
		public StackPanel TooltipPanel;
		public Button BeToggle;
		public Button TrailToggle;

		internal void OnDecrementClick(object sender, RoutedEventArgs e)
		{
			// The lot count is passed to SetPeriod unclamped. For example, 1 becomes 0, so
			// SetPeriod is where any limit on the value is enforced.
			Owner.SetPeriod(Owner.appState.GetQuantityLots() - 1);
		}

		internal void OnIncrementClick(object sender, RoutedEventArgs e)
		{
			Owner.SetPeriod(Owner.appState.GetQuantityLots() + 1);
		}

		internal void OnSetTickClick(object sender, RoutedEventArgs e)
		{
			// Text that is not an integer falls back to the current lot count, so SetPeriod
			// receives the unchanged value.
			Owner.SetPeriod(int.TryParse(Owner.periodTextBox.Text, out int value) ? value : Owner.appState.GetQuantityLots());
		}

		/// <summary>
		/// The order is submitted only after TryApplyAsync returns true for the same signed
		/// direction. The method is async void, so an exception here is not returned to the caller.
		/// </summary>
		internal async void OnStepDownClick(object sender, RoutedEventArgs e)
		{
			if (await Owner.TryApplyAsync(-1))
			{
				Owner.appState.SubmitMarketOrder(-1);
			}
		}

		internal async void OnStepUpClick(object sender, RoutedEventArgs e)
		{
			if (await Owner.TryApplyAsync(1))
			{
				Owner.appState.SubmitMarketOrder(1);
			}
		}

		internal void OnPrimaryClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.FlattenPosition();
		}

		internal void OnSecondaryClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.CancelSymbolOrders();
		}

		internal void OnBracketToggleClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.GetSettings().BracketEnabled = !Owner.appState.GetSettings().BracketEnabled;
			BracketToggle.Classes.Set(StringTable.V(), Owner.appState.GetSettings().BracketEnabled);
		}

		internal void OnBracketStopCommit(object sender, RoutedEventArgs e)
		{
			// Only non-negative integers are accepted. The box is then always rewritten from the
			// stored value, so typing "-5" or "abc" reverts it to the previous tick count.
			if (int.TryParse(BracketStopBox.Text, out int ticks) && ticks >= 0)
			{
				Owner.appState.GetSettings().BracketStopTicks = ticks;
			}
			BracketStopBox.Text = Owner.appState.GetSettings().BracketStopTicks.ToString();
		}

		internal void OnBracketTargetCommit(object sender, RoutedEventArgs e)
		{
			if (int.TryParse(BracketTargetBox.Text, out int ticks) && ticks >= 0)
			{
				Owner.appState.GetSettings().BracketTargetTicks = ticks;
			}
			BracketTargetBox.Text = Owner.appState.GetSettings().BracketTargetTicks.ToString();
		}

		internal void OnRiskSizingToggleClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.GetSettings().RiskSizing = !Owner.appState.GetSettings().RiskSizing;
			RiskToggle.Classes.Set(StringTable.V(), Owner.appState.GetSettings().RiskSizing);
			Owner.UpdateRiskLabel();
		}

		internal void OnRiskUsdCommit(object sender, RoutedEventArgs e)
		{
			// Parsed with the invariant culture and must be greater than 0. "0" or "1,5" is
			// rejected, and the box then shows the old RiskUsd in the StringTable.cL() format.
			if (double.TryParse(RiskUsdBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amount) && amount > 0)
			{
				Owner.appState.GetSettings().RiskUsd = amount;
			}
			RiskUsdBox.Text = Owner.appState.GetSettings().RiskUsd.ToString(StringTable.cL(), CultureInfo.InvariantCulture);
			Owner.UpdateRiskLabel();
		}

		internal void OnRiskRefreshClick(object sender, RoutedEventArgs e)
		{
			Owner.UpdateRiskLabel();
		}

		/// <summary>
		/// Builds the tooltip from five break-even and trailing settings placed between fixed
		/// fragments. The toggle handlers call it after each change so the text matches the
		/// settings.
		/// </summary>
		internal void UpdateTooltip()
		{
			string tip = StringTable.aCT() + Owner.appState.GetSettings().BeOffsetTicks
				+ StringTable.aCt() + Owner.appState.GetSettings().BeTriggerTicks
				+ StringTable.aCU() + Owner.appState.GetSettings().TrailDistanceTicks
				+ StringTable.aCu() + Owner.appState.GetSettings().TrailTriggerTicks
				+ StringTable.aCV() + Owner.appState.GetSettings().TrailStepTicks
				+ StringTable.aCv();
			ToolTip.SetTip(TooltipPanel, tip);
		}

		internal void OnBeToggleClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.GetSettings().BeEnabled = !Owner.appState.GetSettings().BeEnabled;
			BeToggle.Classes.Set(StringTable.V(), Owner.appState.GetSettings().BeEnabled);
			UpdateTooltip();
		}

		internal void OnTrailToggleClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.GetSettings().TrailEnabled = !Owner.appState.GetSettings().TrailEnabled;
			TrailToggle.Classes.Set(StringTable.V(), Owner.appState.GetSettings().TrailEnabled);
			UpdateTooltip();
		}

		internal void OnReloadClick(object sender, RoutedEventArgs e)
		{
			Owner.appState.StartInBackground();
		}
	}

	private sealed class IndexSetHandler
	{
		public int Index;
		public TradeSettingsPanel Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Panel.Owner.SetPeriod(Index);
		}
	}

	/// <summary>
	/// Drives the journal calendar: an account filter combo, period filter buttons, report export
	/// and opening the journal folder.
	/// </summary>
	private sealed class JournalPanel
	{
		public JournalCalendar Chart;
		public List<Button> FilterButtons;
		public MainWindow3 Owner;
		public ComboBox FilterBox;

		internal void RefreshFilterItems()
		{
			// The StringTable.aCW() entry always comes first. Distinct account values taken from
			// the entries follow it, after removing those IsNotDefault rejects.
			List<string> items = new List<string> { StringTable.aCW() };
			items.AddRange(Owner.appState.GetJournal().Entries()
				.Select(DelegateCache.Instance.GetJournalAccount)
				.Where(DelegateCache.Instance.IsNotDefault)
				.Distinct());
			string selected = FilterBox.SelectedItem as string;
			FilterBox.ItemsSource = items;
			// Keeps the previous selection if that account is still listed. Otherwise it falls
			// back to the first entry.
			FilterBox.SelectedItem = selected != null && items.Contains(selected) ? selected : StringTable.aCW();
		}

		internal void OnLoaded(object sender, EventArgs e)
		{
			RefreshFilterItems();
		}

		internal void OnFilterChanged(object sender, SelectionChangedEventArgs e)
		{
			string selected = FilterBox.SelectedItem as string;
			// A missing selection or the aCW() entry sets Account to StringTable.E().
			// OnExportClick treats that value as having no specific account.
			Chart.Account = selected != null && selected != StringTable.aCW() ? selected : StringTable.E();
			Chart.InvalidateVisual();
		}

		internal async void OnExportClick(object sender, RoutedEventArgs e)
		{
			(List<JournalEntry> entries, DateTime fromTime, DateTime toTime) = Chart.GetEntriesWithRange();
			// An empty range only logs a message, so no file picker opens.
			if (entries.Count == 0)
			{
				Owner.appState.GetState().Log(StringTable.Nq(), StringTable.aOo());
				return;
			}
			string account = Chart.Account;
			string accountName = account == StringTable.E() ? StringTable.oS() : account;
			double? balance = null;
			// The accounts map is read under a lock on that same object. Name and Balance are
			// taken only when a specific account has an entry, so balance stays null otherwise.
			lock (Owner.appState.GetState().GetAccounts())
			{
				if (account != StringTable.E() && Owner.appState.GetState().GetAccounts().TryGetValue(account, out AccountUpdate update))
				{
					accountName = update.Name;
					balance = update.Balance;
				}
			}
			// The suggested name joins a prefix, the account part with spaces replaced by '-', and
			// both range dates in the StringTable.ado() format, separated by FV() and closed by
			// aOq().
			FilePickerSaveOptions options = new FilePickerSaveOptions
			{
				Title = StringTable.aOP(),
				DefaultExtension = StringTable.aOp(),
				SuggestedFileName = StringTable.aOQ()
					+ (account == StringTable.E() ? StringTable.gm() : accountName.Replace(' ', '-'))
					+ StringTable.FV() + fromTime.ToString(StringTable.ado())
					+ StringTable.FV() + toTime.ToString(StringTable.ado())
					+ StringTable.aOq(),
				FileTypeChoices = new[]
				{
					new FilePickerFileType(StringTable.aOR()) { Patterns = new[] { StringTable.aOr() } }
				}
			};
			IStorageFile file = await Owner.StorageProvider.SaveFilePickerAsync(options);
			// A cancelled picker gives a null file. A file without a local path gives a null path.
			// Both cases return without writing.
			string path = file?.TryGetLocalPath();
			if (path == null)
			{
				return;
			}
			try
			{
				// The file is rendered, the success is logged, and then it is opened with the
				// shell. Any exception in these steps is logged with its message instead of
				// propagating.
				ReportWriter.RenderReport(path, entries, Owner.appState.GetSettings().TraderName, accountName, fromTime, toTime, balance);
				Owner.appState.GetState().Log(StringTable.Ji(), StringTable.aOS() + path);
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Owner.appState.GetState().Log(StringTable.Nq(), StringTable.aOs() + ex.Message);
			}
		}

		internal void OnOpenFolderClick(object sender, RoutedEventArgs e)
		{
			try
			{
				// Opens the journal folder through the shell. Any failure is silently ignored.
				Process.Start(new ProcessStartInfo(Owner.appState.GetJournal().GetJournalFolder()) { UseShellExecute = true });
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// One instance per period button. Its Name must equal that button's Tag.
	/// </summary>
	private sealed class FilterSelectHandler
	{
		public string Name;
		public JournalPanel Panel;

		internal void OnClick(object sender, RoutedEventArgs e)
		{
			Panel.Chart.Period = Name;
			foreach (Button button in Panel.FilterButtons)
			{
				// Marks only the button whose Tag equals Name. The (string) cast throws if any Tag
				// is set to a non-string value.
				button.Classes.Set(StringTable.V(), (string)button.Tag == Name);
			}
			Panel.Chart.InvalidateVisual();
		}
	}

	private sealed partial class InputFieldsHolder
	{
		/// <summary>
		/// Groups the panel, culture, owner and input controls so that code sharing this holder can
		/// reach the same fields.
		/// </summary>
		public WrapPanel Panel;
		public CultureInfo Culture;
		public MainWindow3 Owner;
		public TextBox FirstBox;
		public TextBox BalanceBox;
		public TextBox FeeBox;
		public TextBox FourthBox;
		public CheckBox EnableCheck;
	}
}
