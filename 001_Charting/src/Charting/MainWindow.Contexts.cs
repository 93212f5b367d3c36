/*
 * Nested private classes hold the state that MainWindow's asynchronous steps, event handlers and
 * LINQ predicates close over: the window, the selected StrategyInfo, the FilterState session,
 * name-keyed totals, progress reporters and cancellation tokens. Some classes are fields only.
 * Others add small members: status-text writers, predicates on intervals, symbols, counts and
 * profile keys, and handlers for dialog buttons, step rows and option controls. The two RunAsync
 * methods take the trades returned by FilterTrades for a session and write them to an output next
 * to Target. Holder classes each wrap one context reference.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;

namespace Charting
{
    public sealed partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Groups one page load's progress reporter, cancellation token, a list of string arrays
        /// and an ExportContext.
        /// </summary>
        private sealed class PageLoadState
        {
            public Progress<string> Progress;
            public CancellationToken CancellationToken;
            public List<string[]> Lines;
            public ExportContext Context;
        }

        /// <summary>
        /// Fields only: the window, strategy and session, a name-keyed map of doubles, a label and
        /// a count for one report.
        /// </summary>
        private sealed class ReportBuilder
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
            public string Label;
            public int Count;
        }

        /// <summary>
        /// Index, Total, Written and Skipped are plain integers with no logic here, so whoever uses
        /// this context must keep them updated.
        /// </summary>
        private sealed class ExportContext2
        {
            public MainWindow Window;
            public FilterState Session;
            public List<Dictionary<string, double>> Rows;
            public StrategyInfo Profile;
            public int Index;
            public int Total;
            public int Written;
            public int Skipped;
            public Action<string> StatusWriter;

            /// <summary>
            /// Assigns directly to the window's statusText control, so it must be called on the UI
            /// thread; its signature fits the Action&lt;string&gt; StatusWriter field.
            /// </summary>
            internal void SetStatusText(string text)
            {
                Window.statusText.Text = text;
            }
        }

        private sealed class ImportContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public string Target;

            /// <summary>Saves the shown trades of the last run as a journal (JSON lines and CSV) beside the scripts.</summary>
            internal Task RunAsync(CancellationToken token, IProgress<string> progress)
            {
                var journal = new JournalStore(Target);
                // Trades are appended one at a time, in the order FilterTrades yields them for
                // this session.
                foreach (Flow.Terminal.JournalEntry trade in Window.FilterTrades(Session)) journal.Append(trade);
                // The progress value is the store's folder path, not a single file name.
                progress.Report(journal.GetFolderPath());
                // Nothing is awaited: all the work runs synchronously on the caller's thread and
                // the token is never checked.
                return Task.CompletedTask;
            }
        }

        private sealed class ImportHolder
        {
            public ImportContext Import;
        }

        private sealed class RefreshContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public string Target;

            /// <summary>Writes the PDF report of the last run's shown trades.</summary>
            internal async Task RunAsync(CancellationToken token, IProgress<string> progress)
            {
                // ToList enumerates FilterTrades once, and the same list is used for the end time
                // and for rendering.
                var trades = Window.FilterTrades(Session).ToList();
                // startedTicks is read as Unix milliseconds and converted to UTC; for example,
                // 60000 gives one minute after the Unix epoch.
                var from = DateTimeOffset.FromUnixTimeMilliseconds(Session.startedTicks).UtcDateTime;
                // The end is the latest trade exit, Time plus DurationSec; a trade at 10:00
                // lasting 90 seconds ends at 10:01:30. With no trades the range collapses to from,
                // which avoids calling Max on an empty sequence, where it would throw.
                var to = trades.Count > 0 ? trades.Max(t => t.Time.AddSeconds(t.DurationSec)) : from;
                // Target carries no extension; the report path is Target with ".pdf" appended.
                var path = Target + ".pdf";
                // A null input text becomes an empty string, so the renderer always gets a
                // non-null notes value.
                var notes = Window.inputBox.Text ?? "";
                // Rendering runs on the thread pool. Passing the token to Task.Run only stops the
                // task from starting if cancellation was already requested.
                await Task.Run(() => ReportWriter.RenderReport(path, trades, Session.account, Profile.GetShortName(), from, to, Session.startingCapital, notes), token);
                // This runs only after rendering finishes; if rendering throws, nothing is
                // reported.
                progress.Report(path);
            }
        }

        private sealed class RefreshHolder
        {
            public RefreshContext Refresh;
        }

        private sealed class FilterContext2
        {
            public MainWindow Window;
            public string Filter;
            public List<string> Items;
            public FilterState Session;
            public StrategyInfo Profile;
            public Action<string> StatusWriter;
            /// <summary>
            /// This takes an (interval, string) pair; MatchesInterval below has a matching
            /// signature.
            /// </summary>
            public Func<(long, string), bool> IntervalMatcher;

            internal void ShowText(string text)
            {
                Window.statusText.Text = text;
            }

            internal bool MatchesInterval((long, string) x)
            {
                // True when startedTicks is an exact multiple of Item1: 120000 with Item1 60000
                // gives true, and 90000 gives false. An Item1 of zero throws
                // DivideByZeroException.
                return Session.startedTicks % x.Item1 == 0L;
            }
        }

        private sealed class FilterProgressContext
        {
            public Progress<string> Progress;
            public CancellationToken CancellationToken;
            public FilterContext2 Context;
        }

        /// <summary>
        /// One key, value and limit, plus a link back to the shared progress context.
        /// </summary>
        private sealed class FilterRowContext
        {
            public string Key;
            public double Value;
            public double Limit;
            public FilterProgressContext Context;
        }

        private sealed class JournalMatcher
        {
            public string Symbol;
            public long Interval;
            public long Threshold;

            internal bool MatchesSymbol(Flow.Terminal.JournalEntry entry)
            {
                // Only the root returned by SymbolRoot is compared, with ordinal case-insensitive
                // matching, so roots that differ only in letter case still match.
                return MainWindow.SymbolRoot(entry.Sym).Equals(Symbol, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DialogCloseHandler
        {
            /// <summary>
            /// Only the cancel button sets this, so after the dialog closes a caller can tell
            /// cancel apart from a plain close; both buttons close the dialog.
            /// </summary>
            public bool Cancelled;
            public Avalonia.Controls.Window Dialog;

            internal void OnCancelClick(object sender, RoutedEventArgs e)
            {
                Cancelled = true;
                Dialog.Close();
            }

            internal void OnCloseClick(object sender, RoutedEventArgs e)
            {
                Dialog.Close();
            }
        }

        private sealed class RowSelectHandler
        {
            public int Row;
            public MainWindow Owner;

            internal void OnRowClick(object sender, RoutedEventArgs e)
            {
                // Only rows up to and including the first pending step navigate. If
                // FirstPendingStep returns 3, rows 0 to 3 go to their step and row 4 does nothing.
                if (Row <= Owner.FirstPendingStep())
                {
                    Owner.GoToStep(Row);
                }
            }
        }

        private sealed class ButtonClickHandler
        {
            public Func<Task> Action;

            /// <summary>
            /// async void fits the event-handler signature, so an exception from Action is raised
            /// on the synchronization context instead of being returned in a task.
            /// </summary>
            internal async void OnButtonClick(object sender, RoutedEventArgs e)
            {
                await Action();
            }
        }

        private sealed class ExactCountFilter
        {
            public int Count;

            internal bool HasCountEqualTo(Entry entry)
            {
                // Exact match on Index(): with Count 2, only entries whose Index() returns 2 pass.
                return entry.Index() == Count;
            }
        }

        private sealed class MinCountFilter
        {
            public int Minimum;

            internal bool HasCountAtLeast(Entry entry)
            {
                // Lower bound that includes the minimum itself: with Minimum 2, entries returning
                // 2, 3 and higher pass.
                return entry.Index() >= Minimum;
            }
        }

        private sealed class ItemsLoadContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
        }

        private sealed class SummaryContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            /// <summary>
            /// Same shape as TotalsContext, GridContext and DetailContext: window, strategy,
            /// session and a name-keyed map of doubles.
            /// </summary>
            public Dictionary<string, double> Totals;
        }

        private sealed class SummaryData
        {
            /// <summary>
            /// A list of values with its label, tied to the SummaryContext it belongs to.
            /// </summary>
            public List<double> Values;
            public string Label;
            public SummaryContext Context;
        }

        private sealed class TotalsContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
        }

        private sealed class TotalsHolder
        {
            public TotalsContext Totals;
        }

        private sealed class CalculateContext
        {
            public MainWindow Window;
            public List<Dictionary<string, double>> Rows;
            public StrategyInfo Profile;
            public FilterState Session;
            public Action<string> StatusWriter;
            public EventHandler<RoutedEventArgs> ResetHandler;

            internal void ShowText(string text)
            {
                Window.statusText.Text = text;
            }

            internal void OnResetClick(object sender, RoutedEventArgs e)
            {
                // cachedValues is nulled before ResetFrom(8) runs, and the status message is set
                // after the reset.
                Window.cachedValues = null;
                Window.ResetFrom(8);
                Window.statusText.Text = StringTable.adw();
            }
        }

        private sealed class CalculateProgressContext
        {
            public Progress<string> Progress;
            public CancellationToken CancellationToken;
            public CalculateContext Context;
        }

        private sealed class ChartContext
        {
            public MainWindow Window;
            public FilterState Session;
            public int Index;
            public List<Dictionary<string, double>> Rows;
            public StrategyInfo Profile;
            public int Total;
            public int Shown;
            public int Skipped;
            public int Height;
            /// <summary>
            /// Shown, Skipped and Height are plain integers that callers update; ShowText below has
            /// a signature that fits StatusWriter.
            /// </summary>
            public Action<string> StatusWriter;

            internal void ShowText(string text)
            {
                Window.statusText.Text = text;
            }
        }

        private sealed class ChartProgressContext
        {
            public Progress<string> Progress;
            public CancellationToken CancellationToken;
            public ChartContext Context;
        }

        private sealed class GridContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
        }

        private sealed class GridHolder
        {
            public GridContext Grid;
        }

        private sealed class DetailContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
        }

        private sealed class DetailHolder
        {
            public DetailContext Detail;
        }

        private sealed class ValidateContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
            public string Label;
        }

        private sealed class ValidateHolder
        {
            public ValidateContext Validate;
        }

        private sealed class CountContext
        {
            public MainWindow Window;
            public List<string> Items;
            public FilterState Session;
            public DateTime StartTime;
            /// <summary>
            /// StartTime and EndTime are stored for callers; nothing in this class reads them.
            /// </summary>
            public DateTime EndTime;
            public StrategyInfo Profile;
            public Dictionary<string, double> Totals;
            public Action<string> StatusWriter;
            public Func<(long, string), bool> IntervalMatcher;

            internal void ShowText(string text)
            {
                Window.statusText.Text = text;
            }

            internal bool MatchesInterval((long, string) x)
            {
                // Same multiple-of-interval rule as FilterContext2.MatchesInterval, with the same
                // divide-by-zero case when Item1 is 0.
                return Session.startedTicks % x.Item1 == 0L;
            }
        }

        private sealed class CountProgressContext
        {
            public Progress<string> Progress;
            public CancellationToken CancellationToken;
            public CountContext Context;
        }

        private sealed class CountRowContext
        {
            public string Key;
            public double Value;
            public double Limit;
            public CountProgressContext Context;
        }

        private sealed class SaveContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
            public FilterState Session;
            public Dictionary<string, double> Totals;
            public string Path;
            /// <summary>
            /// Path and Retries are plain fields with no logic in this class.
            /// </summary>
            public int Retries;
        }

        private sealed class ProfileItemMatcher
        {
            public string ProfileKey;

            internal bool MatchesProfileKey(ComboBoxItem item)
            {
                // The item's Tag must be a StrategyInfo. Any other type throws
                // InvalidCastException, and a null Tag throws when GetName is called.
                return ((StrategyInfo)item.Tag).GetName() == ProfileKey;
            }
        }

        private sealed class SelectionContext
        {
            public MainWindow Window;
            public StrategyInfo Profile;
        }

        private sealed class ProfileOptionContext
        {
            public string OptionName;
            public Type OptionType;
            public string Value;
            public SelectionContext Selection;

            internal bool MatchesName(string name)
            {
                // Compares the candidate with Value, ignoring case; a null candidate throws when
                // Equals is called on it.
                return name.Equals(this.Value, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ToggleHandler
        {
            public CheckBox CheckBox;
            public ProfileOptionContext Option;

            internal void OnToggleChanged(object sender, RoutedEventArgs e)
            {
                // Saves one of two string-table values under the strategy's short name and the
                // option name. An indeterminate (null) IsChecked counts as unchecked through
                // GetValueOrDefault.
                Option.Selection.Window.GetSettings().SetIndicatorInput(Option.Selection.Profile.GetShortName(), Option.OptionName, CheckBox.IsChecked.GetValueOrDefault() ? StringTable.Tn() : StringTable.VI());
            }
        }

        private sealed class SelectionHandler
        {
            public ComboBox ComboBox;
            public ProfileOptionContext Option;

            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // The as cast gives null when nothing is selected or the item is not a string, and
                // then the stored setting is left unchanged.
                string selected = ComboBox.SelectedItem as string;
                if (selected != null)
                {
                    Option.Selection.Window.GetSettings().SetIndicatorInput(Option.Selection.Profile.GetShortName(), Option.OptionName, selected);
                }
            }
        }

        private sealed partial class NumericInputHandler
        {
            /// <summary>
            /// This part of the partial class declares only the text box and the option descriptor
            /// it edits.
            /// </summary>
            public TextBox InputBox;
            public ProfileOptionContext Descriptor;
        }
    }
}
