/*
 * Builds the window's Avalonia controls in code. It clears and refills several panels with text
 * blocks, buttons, labelled rows and section titles, and wires button clicks to handlers kept
 * elsewhere in the partial class. Static helpers turn numbers, durations, Unix milliseconds and
 * arbitrary values into display text, and build fixed-width text tables and two-column key/value
 * grids. All visible wording comes from StringTable calls. RefreshFields reads SelectedProfile,
 * fills fieldBoxes and then calls RebuildDetails, so the profile must be chosen before the input
 * fields can appear.
 */
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Charting;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resets four panels: guidedPanel and headerPanel each end up with one placeholder text block,
    /// while gridPanel and stagePanelOne are left empty.
    /// </summary>
    private void RebuildHeader()
    {
        guidedPanel.Children.Clear();
        var waiting = new TextBlock { Text = StringTable.th() };
        waiting.Classes.Add(StringTable.R());
        guidedPanel.Children.Add(waiting);
        gridPanel.Children.Clear();
        stagePanelOne.Children.Clear();
        headerPanel.Children.Clear();
        var empty = new TextBlock { Text = StringTable.tI(), TextWrapping = TextWrapping.Wrap };
        empty.Classes.Add(StringTable.R());
        headerPanel.Children.Add(empty);
    }

    // Formatting helpers.
    private static string FormatSignedNumber(double v) => (v < 0 ? StringTable.ti() : StringTable.HG()) + Math.Abs(v).ToString(StringTable.QV(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales a fraction by 100 before formatting, so 0.125 is formatted as 12.5 and then gets the
    /// suffix; NaN skips formatting and returns the same text FormatNumber returns for NaN.
    /// </summary>
    private static string FormatPercent(double v) => double.IsNaN(v) ? StringTable.qH() : (v * 100).ToString(StringTable.qb(), CultureInfo.InvariantCulture) + StringTable.Qa();

    /// <summary>
    /// NaN and both infinities are caught first and get fixed texts; any other value uses fmt with
    /// the invariant culture, so 1234.5 with the default "0.00" gives "1234.50" with a dot and no
    /// grouping.
    /// </summary>
    private static string FormatNumber(double v, string fmt = "0.00")
    {
        if (double.IsNaN(v)) return StringTable.qH();
        if (double.IsInfinity(v)) return StringTable.GQ();
        return v.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Picks the largest unit that reaches one: 36 hours has TotalDays 1.5 and is shown in days, 90
    /// minutes is 1.5 hours, and 45 minutes falls through to minutes. These ToString calls pass no
    /// culture, so the current culture decides the decimal separator.
    /// </summary>
    private static string FormatDuration(TimeSpan t) => t.TotalDays >= 1
        ? t.TotalDays.ToString(StringTable.tJ()) + StringTable.tj()
        : t.TotalHours >= 1
            ? t.TotalHours.ToString(StringTable.tJ()) + StringTable.qk()
            : t.TotalMinutes.ToString(StringTable.cM()) + StringTable.qK();

    // Fixed-width table: header row + data rows.
    // `cursor` marks one data column.
    private static Control BuildGrid(List<string[]> rows, int[] widths, int cursor = -1)
    {
        // Default brush for data cells that are not in the cursor column.
        var col = Charting.Theme.Text;
        var panel = new StackPanel();
        for (var r = 0; r < rows.Count; r++)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            for (var c = 0; c < rows[r].Length; c++)
            {
                var s = rows[r][c];
                // Row 0 is the header and is always dim. In data rows only the column equal to
                // cursor is coloured: the loss brush when the cell starts with the table prefix,
                // otherwise the profit brush. The default cursor of -1 matches no column.
                var fg = r == 0 ? Charting.Theme.Dim : c == cursor ? (s.StartsWith(StringTable.FV()) ? Charting.Theme.Loss : Charting.Theme.Profit) : col;
                // A row with more cells than widths has entries gets 90 for each extra cell;
                // ellipsis trimming keeps long text inside its fixed width so the columns stay
                // aligned.
                line.Children.Add(new TextBlock
                {
                    Text = s,
                    Width = c < widths.Length ? widths[c] : 90,
                    FontFamily = new FontFamily(StringTable.Cm()),
                    FontSize = 11.5,
                    Foreground = fg,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }
            panel.Children.Add(line);
        }

        return panel;
    }

    // Key/value pairs rendered on a 2-column grid.
    private static Control BuildKeyValueGrid((string key, string value, IBrush brush)[] cells)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.UP()) };
        const int cols = 2;
        // Ceiling division, so an odd count gets its own last row: 5 cells give (5 + 1) / 2 = 3
        // rows, and 0 cells give 0 rows.
        var rows = (cells.Length + cols - 1) / cols;
        // Builds one row definition per row by joining repeated table strings with the table
        // separator.
        grid.RowDefinitions = new RowDefinitions(string.Join(StringTable.cK(), Enumerable.Repeat(StringTable.Up(), rows)));
        for (var i = 0; i < cells.Length; i++)
        {
            var row = i / cols;
            // Each cell takes two grid columns, key then value. Cell 3 lands in row 1 with colBase
            // 2, so its key goes in column 2 and its value in column 3.
            var colBase = i % cols * 2;

            var k = new TextBlock { Text = cells[i].key };
            k.Classes.Add(StringTable.R());
            k.Margin = new Thickness(0, 2, 10, 2);
            Grid.SetRow(k, row);
            Grid.SetColumn(k, colBase);
            grid.Children.Add(k);
            // A null brush in the tuple falls back to the theme text brush.
            var v = new TextBlock { Text = cells[i].value, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 2, 24, 2), Foreground = cells[i].brush ?? Charting.Theme.Text };
            Grid.SetRow(v, row);
            Grid.SetColumn(v, colBase + 1);
            grid.Children.Add(v);
        }

        return grid;
    }

    // Header row (matches the column widths).
    private static Control BuildHeaderRow() => BuildRow(
        [StringTable.Mm(), StringTable.Ut(), StringTable.UU(), StringTable.Fe(), StringTable.Uu(), StringTable.Fe(), StringTable.UV(), StringTable.UN(), StringTable.Uv(), StringTable.UW(), StringTable.Uw()],
        Charting.Theme.Dim, true);

    /// <summary>
    /// Widths come from columnWidths by position, so cells may not have more entries than that
    /// array or the lookup goes out of range.
    /// </summary>
    private static Control BuildRow(string[] cells, IBrush brush, bool header)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        for (var c = 0; c < cells.Length; c++)
        {
            // Header rows are all dim. Otherwise column 7 takes the caller's brush, and column 0
            // gets the buy brush when it equals one table string and the sell brush for anything
            // else.
            var fg = header ? Charting.Theme.Dim
                : c == 7 ? brush
                : c == 0 ? (cells[0] == StringTable.cp() ? Charting.Theme.Buy : Charting.Theme.Sell)
                : Charting.Theme.Text;
            line.Children.Add(new TextBlock
            {
                Text = cells[c],
                Width = columnWidths[c],
                FontFamily = new FontFamily(StringTable.Cm()),
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = fg,
            });
        }

        return line;
    }

    /// <summary>
    /// Appends to stagePanelTwo without clearing it first, so each call adds another full set of
    /// controls and another set of click handlers.
    /// </summary>
    private void BuildToolbar()
    {
        // Four fixed entries, with the first one preselected.
        del.ItemsSource = new[] { StringTable.tX(), StringTable.tn(), StringTable.qd(), StringTable.Ux() };
        del.SelectedIndex = 0;

        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = StringTable.UY() };
        intro.Classes.Add(StringTable.R());
        stagePanelTwo.Children.Add(intro);
        stagePanelTwo.Children.Add(CreateSectionTitle(StringTable.Uy()));
        var hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Text = StringTable.UZ() };
        hint.Classes.Add(StringTable.R());
        stagePanelTwo.Children.Add(hint);
        stagePanelTwo.Children.Add(fieldsPanel);
        var sourceLabel = new TextBlock { Text = StringTable.Uz(), VerticalAlignment = VerticalAlignment.Center };
        sourceLabel.Classes.Add(StringTable.R());
        stagePanelTwo.Children.Add(CreateRow(new Control[] { sourceLabel, del }));
        stagePanelTwo.Children.Add(CreateSectionTitle(StringTable.uA()));
        var runBtn = new Button { Content = StringTable.ua() };
        ToolTip.SetTip(runBtn, StringTable.uB());
        // runBtn raises OnApplyClicked, goBtn raises OnCopyClicked, stopBtn raises
        // OnRestoreClicked and loadBtn raises OnDeleteClicked; the handlers do not match the
        // variable names.
        runBtn.Click += OnApplyClicked;
        stagePanelTwo.Children.Add(runBtn);
        stagePanelTwo.Children.Add(CreateSectionTitle(StringTable.ub()));
        ToolTip.SetTip(limitBox, StringTable.uC());
        ToolTip.SetTip(endDateBox, StringTable.uc());
        ToolTip.SetTip(lotBox, StringTable.uD());
        stagePanelTwo.Children.Add(CreateRow(new Control[]
        {
            CreateLabel(StringTable.ud()), limitBox,
            CreateLabel(StringTable.uE()), endDateBox,
            CreateLabel(StringTable.ue()), lotBox,
        }));
        var goBtn = new Button { Content = StringTable.uF() };
        goBtn.Click += OnCopyClicked;
        var stopBtn = new Button { Content = StringTable.uf() };
        stopBtn.Classes.Add(StringTable.ae());
        ToolTip.SetTip(stopBtn, StringTable.uG());
        stopBtn.Click += OnRestoreClicked;
        stagePanelTwo.Children.Add(CreateRow([goBtn, stopBtn]));
        stagePanelTwo.Children.Add(CreateSectionTitle(StringTable.ug()));
        ToolTip.SetTip(filterBox, StringTable.uH());
        ToolTip.SetTip(sortBox, StringTable.uh());
        stagePanelTwo.Children.Add(CreateRow(new Control[]
        {
            CreateLabel(StringTable.uI()), filterBox,
            CreateLabel(StringTable.ui()), sortBox,
        }));
        var loadBtn = new Button { Content = StringTable.uJ() };
        ToolTip.SetTip(loadBtn, StringTable.uj());
        loadBtn.Click += OnDeleteClicked;
        stagePanelTwo.Children.Add(loadBtn);
        stagePanelTwo.Children.Add(footerPanel);
    }

    /// <summary>
    /// Centred vertically so the label lines up with the text box beside it in a CreateRow row.
    /// </summary>
    private static TextBlock CreateLabel(string s)
    {
        var tb = new TextBlock { Text = s };
        tb.Classes.Add(StringTable.R());
        tb.VerticalAlignment = VerticalAlignment.Center;
        return tb;
    }

    private void RefreshFields()
    {
        fieldsPanel.Children.Clear();

        var plugin = SelectedProfile;
        // With no profile the panel stays empty, no placeholder is added and RebuildDetails is not
        // called.
        if (plugin is null)
        {
            return;
        }

        // Parameters are four-part tuples. Bool-typed ones are filtered out, so only non-bool
        // parameters get a text box. Each box is stored under its parameter key and replaces any
        // earlier box with the same key.
        foreach (var (key, label, type, _) in plugin.Parameters.Where(p => p.Item3 != typeof(bool)))
        {
            var box = new TextBox { Width = 180, Watermark = type == typeof(bool) ? StringTable.uk() : StringTable.uK() };
            fieldBoxes[key] = box;
            fieldsPanel.Children.Add(MainWindow3.CreateLabeledRow(label, box));
        }

        // This checks the fieldBoxes dictionary, which holds only the boxes added in this call.
        if (fieldBoxes.Count == 0)
        {
            var none = new TextBlock { Text = StringTable.uL() };
            none.Classes.Add(StringTable.R());
            fieldsPanel.Children.Add(none);
        }

        // Runs only after the field boxes exist, so the details rebuild can see the current set.
        RebuildDetails();
    }

    /// <summary>
    /// Entries are ordered by key before joining, so the text is the same whatever order the
    /// dictionary was filled in.
    /// </summary>
    private static string JoinSorted(Dictionary<string, double> d) => string.Join(StringTable.Jv(), d.OrderBy(kv => kv.Key).Select(kv => kv.Key + StringTable.dd() + kv.Value.ToString(StringTable.@do())));

    /// <summary>
    /// Reads limitBox.Text when called, so the summary reflects whatever is typed at that moment
    /// and can be null or empty.
    /// </summary>
    private string BuildSummary(StrategyInfo profile, FilterState state) =>
        profile.GetShortName() + StringTable.ji() + state.path + StringTable.ji() + limitBox.Text;

    /// <summary>
    /// Appends to dec without clearing it. The noteBox and sortBtn share one row, and
    /// actionsFooterPanel goes last.
    /// </summary>
    private void BuildActionBar()
    {
        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = StringTable.uq() };
        intro.Classes.Add(StringTable.R());
        dec.Children.Add(intro);
        dec.Children.Add(CreateSectionTitle(StringTable.uR()));
        var renameBtn = new Button { Content = StringTable.ur() };
        ToolTip.SetTip(renameBtn, StringTable.uS());
        renameBtn.Click += OnRenameClicked;
        dec.Children.Add(renameBtn);
        dec.Children.Add(CreateSectionTitle(StringTable.us()));
        var moveBtn = new Button { Content = StringTable.uT() };
        ToolTip.SetTip(moveBtn, StringTable.ut());
        moveBtn.Click += OnMoveClicked;
        dec.Children.Add(moveBtn);
        dec.Children.Add(CreateSectionTitle(StringTable.uU()));
        var noteHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = StringTable.uu() };
        noteHint.Classes.Add(StringTable.R());
        dec.Children.Add(noteHint);
        ToolTip.SetTip(noteBox, StringTable.uV());
        noteBox.Watermark = StringTable.sJ();
        var sortBtn = new Button { Content = StringTable.uv() };
        sortBtn.Click += OnSortClicked;
        dec.Children.Add(CreateRow(new Control[] { noteBox, sortBtn }));
        dec.Children.Add(actionsFooterPanel);
    }

    /// <summary>
    /// Appends to notesPanel without clearing it; notesFooterPanel is added last so it stays below
    /// the button.
    /// </summary>
    private void BuildNotesSection()
    {
        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = StringTable.uW() };
        intro.Classes.Add(StringTable.R());
        notesPanel.Children.Add(intro);
        var pauseBtn = new Button { Content = StringTable.uw() };
        pauseBtn.Click += OnPauseClicked;
        notesPanel.Children.Add(pauseBtn);
        notesPanel.Children.Add(notesFooterPanel);
    }

    /// <summary>
    /// Tries the first zone id, and any exception falls back to the second; if the second lookup
    /// also throws, that exception reaches the caller.
    /// </summary>
    private static TimeZoneInfo FindTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(StringTable.Do());
        }
        catch
        {
            return TimeZoneInfo.FindSystemTimeZoneById(StringTable.DO());
        }
    }

    /// <summary>
    /// The milliseconds are read as UTC first and then shifted into localZone, so the result
    /// depends on that static zone and its daylight-saving rules.
    /// </summary>
    private static DateTime FromUnixMilliseconds(long ms) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime, localZone);

    /// <summary>
    /// Null and a null ToString result both give the same fallback text. Booleans get their own
    /// texts, and formattable values such as numbers and dates use the invariant culture.
    /// </summary>
    private static string FormatValue(object v) => v switch
    {
        null => StringTable.E(),
        bool b => b ? StringTable.Tn() : StringTable.VI(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? StringTable.E(),
    };

    private static TextBlock CreateSectionTitle(string s)
    {
        var title = new TextBlock { Text = s };
        // Theme.IsDefaultStyle switches both the style class and the top margin, 12 instead of 8.
        title.Classes.Add(Charting.Theme.IsDefaultStyle ? StringTable.r() : StringTable.R());
        // Bold is applied in both styles; only the class and the top margin depend on the theme
        // flag.
        title.FontWeight = FontWeight.Bold;
        title.Margin = new Thickness(0, Charting.Theme.IsDefaultStyle ? 12 : 8, 0, 0);
        return title;
    }
}
