/*
 * Runs a window for choosing a script profile, editing its parameters and picking a data source,
 * all in Avalonia. RefreshProfiles rebuilds the profile list from GetSettings(). It then calls
 * RebuildParameters and LoadReason, so the editors and the saved text always follow the current
 * selection. Parameter values and per-profile text are persisted through
 * settingsStore.GetSettings(), and any failure in Save is ignored. Three radio modes (auto,
 * session, manual) decide which source panel UpdateVisibility shows. ReorganizeSections splits a
 * panel into four group panels, and SetGuidedMode later moves three of those between step slots
 * and mainPanel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Flow.Core;

namespace Charting;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds two separate stores: GetSettings() below returns its Reports, while
    /// settingsStore.GetSettings() returns the persisted settings that get saved.
    /// </summary>
    private readonly TradeManager settingsStore;
    private readonly ComboBox profileCombo;
    private readonly StackPanel parameterPanel;
    private readonly TextBox inputBox;
    private readonly RadioButton modeAutoRadio;
    private readonly RadioButton modeSessionRadio;
    private readonly RadioButton modeManualRadio;
    private readonly ComboBox unitCombo;
    private readonly TextBox manualValueBox;
    private readonly TextBox manualStartBox;
    private readonly TextBox manualEndBox;
    private readonly ComboBox exchangeCombo;
    private readonly CheckBox showTicksCheck;
    private readonly TextBlock ticksLabel;
    private readonly StackPanel manualPanel;
    private readonly TextBlock symbolInfoText;
    private readonly ComboBox timeframeCombo;
    private readonly ComboBox symbolCombo;
    private readonly StackPanel sessionPanel;
    private readonly ComboBox pairCombo;
    private readonly StackPanel autoPanel;
    private readonly StackPanel manualModePanel;
    private readonly TextBox nameBox;
    private readonly TextBox valueBox;
    private readonly TextBox minBox;
    private readonly TextBox maxBox;
    private readonly TextBox stepBox;
    private readonly TextBox offsetBox;
    private readonly TextBox tickSizeText;
    private readonly TextBox tickValueText;
    private readonly TextBox notesBox;
    private readonly CheckBox autoCheck;
    private readonly CheckBox reverseCheck;
    private readonly ComboBox strategyCombo;
    private readonly Button runButton;
    private readonly TextBlock statusText;
    private readonly TabControl tabs;
    private readonly StackPanel guidedPanel;
    private readonly StackPanel stagePanelOne;
    private readonly StackPanel stagePanelTwo;
    private readonly StackPanel stagePanelThree;
    private readonly StackPanel headerPanel;
    private readonly StackPanel notesPanel;
    private readonly StackPanel gridPanel;
    private readonly ChartControl wizardState = ChartControl.Create();
    private readonly StackPanel footerPanel;
    private readonly StackPanel actionsFooterPanel;
    private readonly StackPanel notesFooterPanel;
    private readonly Dictionary<string, TextBox> fieldBoxes = new Dictionary<string, TextBox>();
    private readonly ComboBox optionCombo;
    private readonly TextBox limitBox;
    private readonly TextBox endDateBox;
    private readonly TextBox lotBox;
    private readonly TextBox filterBox;
    private readonly TextBox sortBox;
    private readonly TextBox noteBox;
    private FilterState cachedPlan;
    private StrategyInfo currentProfile;
    private Dictionary<string, double> parameterValues = new();
    private CancellationTokenSource? cancelSource;
    /// <summary>
    /// The four group panels below hold the children that ReorganizeSections distributes, and
    /// SetGuidedMode moves the first three between layouts.
    /// </summary>
    private readonly StackPanel trainingPanel = new StackPanel
    {
        Spacing = 10.0
    };
    private readonly StackPanel warmupPanel = new StackPanel
    {
        Spacing = 10.0
    };
    private readonly StackPanel signalPanel = new StackPanel
    {
        Spacing = 10.0
    };
    private readonly StackPanel reservePanel = new StackPanel
    {
        Spacing = 10.0
    };
    private StackPanel? mainPanel;
    private readonly DockPanel idlePanel;
    private Control activeContent;
    private readonly ContentControl contentHost;
    private bool guidedEnabled;
    private ToggleButton guidedToggle;
    private ToggleButton manualToggle;
    private string lastSymbol;
    private readonly StackPanel fieldsPanel;
    private const int MaxSectionCount = 13;
    private readonly Panel[] sectionSlots;
    private readonly StackPanel[] panels;
    private readonly SeriesKind[] stages;
    private readonly List<Entry> checks;
    private readonly StackPanel bottomPanel;
    private readonly ContentControl detailHost;
    private readonly StackPanel guidedStepsPanel;
    private readonly Control[] stepControls;
    private readonly Button nextButton;
    private readonly Button backButton;
    /// <summary>
    /// The step last shown in guided mode, which SetGuidedMode passes to GoToStep when guided mode
    /// is turned back on.
    /// </summary>
    private int activeSection;
    private bool isBusy;
    private Dictionary<string, double> cachedValues;
    private double baselineValue;
    private readonly Dictionary<string, TextBox> inputBoxes = new Dictionary<string, TextBox>();
    private readonly StackPanel advancedPanel;
    private readonly TextBox minLotBox;
    private readonly TextBox domainBox;
    private readonly TextBox ipBox;
    private readonly TextBox bufferBox;
    private readonly TextBox deltaBox;
    private readonly TextBox offsetValueBox;
    private readonly ComboBox modeBox;

    /// <summary>
    /// Returns the Reports object, which supplies the profile list and the stored per-profile
    /// parameter inputs, not the saved window settings.
    /// </summary>
    private IndicatorCache GetSettings()
    {
        return settingsStore.Reports;
    }

    private void ReorganizeSections(StackPanel panel)
    {
        // Copies the children first, because the panel is cleared below and each child must leave
        // it before it can join a group panel.
        List<Control> list = panel.Children.ToList();
        // The first bottom-docked child, the child whose tooltip equals StringTable.dgn(), and
        // runButton act as boundaries; each boundary child starts the next group rather than
        // ending the previous one.
        int num = list.FindIndex((Control e) => DockPanel.GetDock(e) == Dock.Bottom);
        int num2 = list.FindIndex((Control e) => ToolTip.GetTip(e)?.Equals(StringTable.dgn()) == true);
        int num3 = list.IndexOf(runButton);
        panel.Children.Clear();
        // Example: with 10 children, a bottom-docked child at 2, the tooltip child at 5 and
        // runButton at 8, children 0–1 go to training, 2–4 to warmup, 5–7 to signal and 8–9 to
        // reserve. If a boundary is missing its index is -1, so the group before it gets nothing.
        for (int i = 0; i < list.Count; i++)
        {
            ((i < num) ? trainingPanel : ((i < num2) ? warmupPanel : ((i < num3) ? signalPanel : reservePanel))).Children.Add(list[i]);
        }

        // Expects the panel to hold the raw controls; afterwards it holds only the four group
        // panels, in this order.
        panel.Children.Add(trainingPanel);
        panel.Children.Add(warmupPanel);
        panel.Children.Add(signalPanel);
        panel.Children.Add(reservePanel);
    }

    private static void MoveToPanel(Control control, Panel target, int index = -1)
    {
        (control.Parent as Panel)?.Children.Remove(control);
        // The index is checked after removal, so a move within the same panel uses the reduced
        // count. An index of -1 or one past the end appends instead; for example, index 5 on a
        // panel with 2 children appends.
        if (index >= 0 && index <= target.Children.Count)
        {
            target.Children.Insert(index, control);
        }
        else
        {
            target.Children.Add(control);
        }
    }

    private Control BuildToggleRow()
    {
        guidedToggle = new ToggleButton
        {
            Content = StringTable.TK()
        };
        manualToggle = new ToggleButton
        {
            Content = StringTable.Tk()
        };
        ToolTip.SetTip(guidedToggle, StringTable.TL());
        ToolTip.SetTip(manualToggle, StringTable.Tl());
        // These two toggles switch between guided and manual layout through the click handlers,
        // and SetGuidedMode keeps them mutually exclusive.
        guidedToggle.Click += OnSelectAllClicked;
        manualToggle.Click += OnSelectNoneClicked;
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
        };
        if (Charting.Theme.IsDefaultStyle)
        {
            stackPanel.Children.Add(new TextBlock
            {
                Text = StringTable.fF(),
                Classes = { StringTable.aC() },
                FontSize = 18.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2.0, 0.0, 14.0, 0.0)
            });
        }

        stackPanel.Children.Add(guidedToggle);
        stackPanel.Children.Add(manualToggle);
        return stackPanel;
    }

    /// <summary>
    /// Moves the first three group panels and statusText between the step slots and mainPanel, and
    /// swaps the host content to match.
    /// </summary>
    private void SetGuidedMode(bool guided)
    {
        guidedEnabled = guided;
        guidedToggle.IsChecked = guided;
        manualToggle.IsChecked = !guided;
        if (guided)
        {
            // Slots 1 to 3 receive the groups; slot 0 is not used here.
            MoveToPanel(trainingPanel, sectionSlots[1], -1);
            MoveToPanel(warmupPanel, sectionSlots[2], -1);
            MoveToPanel(signalPanel, sectionSlots[3], -1);
            MoveToPanel(statusText, guidedStepsPanel);
            contentHost.Content = activeContent;
            // Reopens the step that was active before, instead of starting over.
            GoToStep(activeSection);
        }
        else
        {
            // Reinserts the groups at 0, 1 and 2 in order, so each insert index is valid and the
            // original order is restored at the top of mainPanel.
            MoveToPanel(trainingPanel, mainPanel, 0);
            MoveToPanel(warmupPanel, mainPanel, 1);
            MoveToPanel(signalPanel, mainPanel, 2);
            // Puts statusText back as the second child of the reserve group.
            MoveToPanel(statusText, reservePanel, 1);
            contentHost.Content = idlePanel;
        }

        // Writes only when the stored flag differs, so repeated calls do not save again. A failed
        // Save is swallowed, and the in-memory flag keeps the new value.
        if (settingsStore.GetSettings().BtGuided != guided)
        {
            settingsStore.GetSettings().BtGuided = guided;
            try
            {
                settingsStore.GetSettings().Save();
            }
            catch
            {
            }
        }
    }

    private static TabItem CreateTab(string header, Control content)
    {
        return new TabItem
        {
            Header = new TextBlock
            {
                Text = header,
                FontSize = 13.0
            },
            Content = new Border
            {
                Padding = new Thickness(4.0, 10.0, 4.0, 4.0),
                Child = content
            }
        };
    }

    /// <summary>
    /// Null when nothing is selected or when the selected item's Tag is not a StrategyInfo.
    /// </summary>
    private StrategyInfo? SelectedProfile => (profileCombo.SelectedItem as ComboBoxItem)?.Tag as StrategyInfo;

    private void ScheduleRefresh()
    {
        // Queues the rebuild on the UI thread, so callers on other threads can request it without
        // touching controls directly.
        Dispatcher.UIThread.Post(new Action(RefreshProfiles), default(DispatcherPriority));
    }

    private void RefreshProfiles()
    {
        ProfileItemMatcher matcher = new ProfileItemMatcher();
        // Captures the current profile name before ItemsSource is replaced, because the old
        // ComboBoxItem is not in the new list.
        matcher.ProfileKey = SelectedProfile?.GetName();
        // Keeps only profiles whose ScriptKind is 28. Each item shows the name, then a second line
        // with the joined tags when HasErrors() is true, or otherwise a formatted summary of
        // description, parameter count, type and name.
        List<ComboBoxItem> list = GetSettings().GetIndicators().Where((StrategyInfo e) => e.ScriptKind == 28).Select(delegate(StrategyInfo e)
        {
            StackPanel content = new StackPanel
            {
                Spacing = 4.0
            };
            content.Children.Add(new TextBlock
            {
                Classes = { StringTable.Tj() },
                TextTrimming = TextTrimming.CharacterEllipsis,
                Text = e.GetName()
            });
            content.Children.Add(new TextBlock
            {
                FontSize = 11.0,
                Foreground = Charting.Theme.BrushFromRgb(125, 140, 155),
                Text = e.HasErrors() ? string.Join(StringTable.ci(), e.GetTags()) : StringTable.th(e.GetDescription(), e.GetParameterCount(), e.GetTypeName(), e.GetName())
            });

            return new ComboBoxItem
            {
                MinHeight = 54.0,
                Padding = new Thickness(10.0, 8.0, 8.0, 8.0),
                Tag = e,
                Content = content,
            };
        }).ToList();
        profileCombo.ItemsSource = list;
        // Reselects the item accepted by MatchesProfileKey for the previous name, and falls back
        // to the first item. On an empty list the selection becomes null.
        profileCombo.SelectedItem = (list.FirstOrDefault(matcher.MatchesProfileKey) ?? list.FirstOrDefault());
        if (list.Count == 0)
        {
            statusText.Text = StringTable.TM();
        }

        // Both calls read SelectedProfile, so they must run after the selection is set above.
        RebuildParameters();
        LoadReason();
    }

    /// <summary>
    /// Reads the whole file and checks for the StringTable.Tm() marker. Any exception, such as a
    /// missing or locked file, yields false.
    /// </summary>
    internal static bool FileContainsMarker(string path)
    {
        try
        {
            return File.ReadAllText(path).Contains(StringTable.Tm());
        }
        catch
        {
            return false;
        }
    }

    private void LoadReason()
    {
        string value;
        // Text is keyed by the profile's short name. With no profile or no stored entry, the box
        // gets StringTable.E().
        inputBox.Text = ((SelectedProfile != null && settingsStore.GetSettings().BtReasons.TryGetValue(SelectedProfile!.GetShortName(), out value)) ? value : StringTable.E());
    }

    private void SaveReason()
    {
        StrategyInfo profile = SelectedProfile;
        if (profile != null)
        {
            // Stores the trimmed text under the short name, so LoadReason restores it on the next
            // selection. A failed Save leaves the value only in memory.
            settingsStore.GetSettings().BtReasons[profile!.GetShortName()] = (inputBox.Text ?? StringTable.E()).Trim();
            try
            {
                settingsStore.GetSettings().Save();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Rebuilds one editor per parameter of the selected profile. Every exit path calls
    /// RefreshFields, so that dependent state is updated even when no editors are built.
    /// </summary>
    private void RebuildParameters()
    {
        SelectionContext selection = new SelectionContext();
        selection.Window = this;
        parameterPanel.Children.Clear();
        fieldBoxes.Clear();
        selection.Profile = SelectedProfile;
        if (selection.Profile == null)
        {
            RefreshFields();
            return;
        }

        // A profile that has tags shows them as a warning instead of any editors.
        if (selection.Profile.GetTags().Count > 0)
        {
            parameterPanel.Children.Add(new TextBlock
            {
                Foreground = Charting.Theme.Warn,
                Text = string.Join(StringTable.ci(), selection.Profile.GetTags()),
                TextWrapping = TextWrapping.Wrap
            });
            RefreshFields();
            return;
        }

        if (selection.Profile.Parameters.Count == 0)
        {
            parameterPanel.Children.Add(new TextBlock
            {
                Classes = { StringTable.R() },
                Text = StringTable.TN()
            });
            RefreshFields();
            return;
        }

        foreach ((string optionName, string label, Type optionType, object defaultValue) in selection.Profile.Parameters)
        {
            ProfileOptionContext option = new ProfileOptionContext();
            option.Selection = selection;
            option.OptionName = optionName;
            option.OptionType = optionType;
            // The stored input for this profile and option wins over the parameter's default,
            // which is formatted with FormatValue. Each handler object keeps its option context,
            // so its event handler knows which option to write.
            option.Value = GetSettings().GetIndicatorInput(option.Selection.Profile.GetShortName(), option.OptionName) ?? FormatValue(defaultValue);
            Control control;
            if (option.OptionType == typeof(bool))
            {
                ToggleHandler handler = new ToggleHandler();
                handler.Option = option;
                handler.CheckBox = new CheckBox
                {
                    IsChecked = handler.Option.Value.Equals(StringTable.Tn(), StringComparison.OrdinalIgnoreCase)
                };
                handler.CheckBox.IsCheckedChanged += handler.OnToggleChanged;
                control = handler.CheckBox;
            }
            else if (option.OptionType.IsEnum)
            {
                SelectionHandler handler = new SelectionHandler();
                handler.Option = option;
                string[] names = Enum.GetNames(handler.Option.OptionType);
                handler.ComboBox = new ComboBox
                {
                    ItemsSource = names,
                    SelectedItem = (names.FirstOrDefault(handler.Option.MatchesName) ?? names[0]),
                    MinWidth = 120.0
                };
                handler.ComboBox.SelectionChanged += handler.OnSelectionChanged;
                control = handler.ComboBox;
            }
            else
            {
                NumericInputHandler handler = new NumericInputHandler();
                handler.Descriptor = option;
                handler.InputBox = new TextBox
                {
                    Text = handler.Descriptor.Value,
                    MinWidth = 120.0
                };
                // Numeric and other text values are applied when the box loses focus, not on every
                // keystroke.
                handler.InputBox.LostFocus += handler.HandleApply;
                control = handler.InputBox;
            }

            parameterPanel.Children.Add(MainWindow3.CreateLabeledRow(label, control));
        }

        RefreshFields();
    }

    /// <summary>
    /// Builds a name-to-number map from stored inputs or defaults, for int, double and bool
    /// parameters only; other types, including enums, are left out.
    /// </summary>
    private Dictionary<string, double> CollectNumericValues(StrategyInfo profile)
    {
        Dictionary<string, double> dictionary = new Dictionary<string, double>();
        foreach ((string key, string _, Type type, object value) in profile.Parameters)
        {
            if (type == typeof(int) || type == typeof(double) || type == typeof(bool))
            {
                string text = GetSettings().GetIndicatorInput(profile.GetShortName(), key) ?? FormatValue(value);
                if (type == typeof(bool))
                {
                    // Example: a bool stored as StringTable.Tn() in any case maps to 1.0, and
                    // anything else maps to 0.0.
                    dictionary[key] = (text.Equals(StringTable.Tn(), StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0);
                }
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
                {
                    dictionary[key] = result;
                }
            }
        }

        return dictionary;
    }

    private void UpdateVisibility()
    {
        bool flag = modeAutoRadio.IsChecked == true;
        bool flag2 = modeManualRadio.IsChecked == true;
        autoPanel.IsVisible = flag;
        // This panel is shown only when neither the auto nor the manual radio is checked.
        manualModePanel.IsVisible = (!flag && !flag2);
        manualPanel.IsVisible = flag2;
        if (flag2)
        {
            ShowSymbolInfo((manualValueBox.Text ?? StringTable.E()).Trim());
            return;
        }

        Instrument instrument = instrumentSource?.ActiveInstrument;
        if (flag)
        {
            if (instrument == null)
            {
                symbolInfoText.Text = StringTable.TO();
            }
            else
            {
                int num;
                // Counts the bars while holding the state's Sync lock, so the series is not read
                // while other code holding the same lock changes it.
                lock (settingsStore.GetState().Sync)
                {
                    num = instrument.GetSeries().GetBars(instrument.GetBarIntervalMs()).Count;
                }

                symbolInfoText.Text = $"{instrument.GetInfo().Sym}" + StringTable.hp() + num.ToString(StringTable.PO()) + StringTable.To();
            }

            if (instrument != null)
            {
                // Copies the instrument's tick size and value into the boxes; ShowTicks skips any
                // non-positive value.
                ShowTicks(instrument.GetInfo().TickSize, instrument.GetInfo().TickValue);
            }
        }
        else if (symbolCombo.SelectedItem is string symbol)
        {
            ShowSymbolInfo(symbol);
        }
    }

    private void RefreshSymbols()
    {
        TextMatchFilter filter = new TextMatchFilter();
        // Lists each symbol once across all recordings.
        List<string> list = (from e in Document.ListRecordings(null)
            select e.GetSymbol()).Distinct().ToList();
        symbolCombo.ItemsSource = list;
        filter.Expected = instrumentSource?.ActiveInstrument?.GetInfo().Sym ?? StringTable.E();
        // Preselects the active instrument's symbol when the filter finds it, and otherwise the
        // first symbol.
        symbolCombo.SelectedItem = (list.FirstOrDefault(filter.Matches) ?? list.FirstOrDefault());
        if (list.Count == 0)
        {
            // The hint is appended without clearing the panel first; RefreshSessions clears the
            // panel on its next run.
            sessionPanel.Children.Add(new TextBlock
            {
                Classes = { StringTable.R() },
                TextWrapping = TextWrapping.Wrap,
                Text = StringTable.TP()
            });
        }
    }

    private void RefreshSessions()
    {
        // Clears the previous symbol's checkboxes first; with no symbol selected, the panel stays
        // empty.
        sessionPanel.Children.Clear();
        object selectedItem = symbolCombo.SelectedItem;
        string symbol = selectedItem as string;
        if (symbol == null)
        {
            return;
        }

        // Sessions for the symbol are listed in order of GetStartTime(), and all start checked.
        foreach (var item in (from x in Document.ListRecordings(null)
                where x.GetSymbol() == symbol
                select x).OrderBy(x => x.GetStartTime()))
        {
            sessionPanel.Children.Add(new CheckBox
            {
                Content = item.GetStartTime().ToString(StringTable.Tp()) + StringTable.TQ() + (item.GetSize() / 33L).ToString(StringTable.PO()) + StringTable.Tq(),
                Tag = item,
                IsChecked = true
            });
        }

        // Updates the symbol info only in session mode, so the other modes keep their own info
        // text.
        if (modeSessionRadio.IsChecked == true)
        {
            ShowSymbolInfo(symbol);
        }
    }

    private void SetSessionChecks(bool isChecked)
    {
        // Only CheckBox children change, so a hint TextBlock in the panel is skipped.
        foreach (CheckBox item in sessionPanel.Children.OfType<CheckBox>())
        {
            item.IsChecked = isChecked;
        }
    }

    private void ShowTicks(double tickSize, double tickValue)
    {
        // Values of zero or below leave the box as it is, so an instrument without tick data does
        // not overwrite what the user typed.
        if (tickSize > 0.0)
        {
            tickSizeText.Text = FormatValue(tickSize);
        }

        if (tickValue > 0.0)
        {
            tickValueText.Text = FormatValue(tickValue);
        }
    }

    /// <summary>
    /// Replaces each control character with a space and keeps the length; for example, "a\tb"
    /// becomes "a b".
    /// </summary>
    private static string NormalizeKey(string text)
    {
        return new string((from he in text
            select (!char.IsControl(he)) ? he : ' ').ToArray());
    }

    /// <summary>
    /// Binary search on an ascending array that returns the first index whose element is not less
    /// than value, or Length if every element is smaller.
    /// </summary>
    private static int LowerBound(int[] sorted, int value)
    {
        int num = 0;
        int num2 = sorted.Length;
        // Example: for [1,3,3,7] and value 3, the midpoints 2, 1 and 0 narrow the range to index
        // 1; value 4 gives 3 and value 9 gives 4.
        while (num < num2)
        {
            int num3 = (num + num2) / 2;
            if (sorted[num3] < value)
            {
                num = num3 + 1;
            }
            else
            {
                num2 = num3;
            }
        }

        return num;
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected, so it is clamped to 0 and the first entry's
    /// second element is used.
    /// </summary>
    private string SelectedUnitSymbol() => themeNames[Math.Max(0, unitCombo.SelectedIndex)].Item2;

    /// <summary>
    /// Uses the largest unit that fits and truncates with integer division: 5,400,000 ms gives 1
    /// with the hour suffix, 90,000 gives 1 with the minute suffix, and 999 gives 0 with the second
    /// suffix.
    /// </summary>
    private static string FormatDuration(long milliseconds)
    {
        if (milliseconds >= 60000)
        {
            if (milliseconds >= 3600000)
            {
                return $"{milliseconds / 3600000}" + StringTable.lI();
            }

            return $"{milliseconds / 60000}" + StringTable.Dg();
        }

        return $"{milliseconds / 1000}" + StringTable.DF();
    }

    private static bool TryReadPositive(TextBox box, out double value)
    {
        // Trims the text and parses it with the invariant culture. Zero is accepted. For a
        // negative number the method returns false, but value still holds the parsed negative
        // number.
        return double.TryParse((box.Text ?? StringTable.E()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0.0;
    }
}
