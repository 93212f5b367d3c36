/*
 * Asks the trader to journal one closed trade. The constructor builds the form from the trade, its
 * excursions, the screenshot path, the setup names and the risk. Save turns the trade and the
 * fields into a JournalEntry; Skip sets a static flag. A static helper also renders a window to an
 * image file for the entry's screenshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Flow.Terminal;

namespace Charting;

/// <summary>
/// The post-trade journal dialog: shown for each closed trade the window queues. Save gives the
/// journal entry (GetEntry()); Skip answers the dialog without one (WasSkipped); closing it otherwise leaves the
/// trade unanswered.
/// </summary>
public sealed class JournalForm : Window
{
    /// <summary>
    /// Stays null until Save is clicked.
    /// </summary>
    private JournalEntry entry;

    /// <summary>Set when the last dialog was answered with Skip.</summary>
    public static bool WasSkipped;

    public JournalForm(Notification trade, double maePts, double mfePts, string screenshot, List<string> setups, double riskUsd)
    {
        // The flag is static and shared by every dialog, so each new dialog clears it; it only
        // describes the latest one.
        WasSkipped = false;
        Title = StringTable.JournalFormTitle();
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = global::Charting.Theme.PanelBackground;

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The first setup is preselected; with no setups nothing is selected, and the saved setup
        // is empty.
        var setup = new ComboBox { ItemsSource = setups, SelectedIndex = setups.Count > 0 ? 0 : -1, MinWidth = 200 };
        // Checked by default; Save stores one of two status strings depending on it.
        var plan = new CheckBox { Content = StringTable.JournalPlanLabel(), IsChecked = true };
        // The first grade is preselected, so a saved entry always has a grade unless the selection
        // is cleared.
        var grade = new ComboBox { ItemsSource = new[] { StringTable.JournalGradeA(), StringTable.JournalGradeB(), StringTable.JournalGradeC() }, SelectedIndex = 0, MinWidth = 80 };
        var emotion = new TextBox { Watermark = StringTable.JournalEmotionLabel() };
        var notes = new TextBox { Watermark = StringTable.JournalNotesLabel(), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90 };
        var save = new Button { Content = StringTable.JournalSave(), IsDefault = true };
        save.Classes.Add(StringTable.U());
        var skip = new Button { Content = StringTable.JournalSkip(), IsCancel = true };
        save.Click += (_, _) =>
        {
            // Trade values are copied as they are; only the setup, plan, grade, emotion and notes
            // come from the form. The exit time (Unix ms) becomes local time, and the duration in
            // seconds is held at 0 when the exit comes before the entry.
            entry = new JournalEntry
            {
                Account = trade.Account, Sym = trade.Sym, Side = trade.Side > 0 ? StringTable.BuyMarket() : StringTable.SellMarket(),
                Qty = trade.Qty, Entry = trade.Entry, Exit = trade.Exit, Points = trade.Points, Pnl = trade.Pnl,
                Time = DateTimeOffset.FromUnixTimeMilliseconds(trade.ExitTs).LocalDateTime,
                DurationSec = Math.Max(0, (trade.ExitTs - trade.EntryTs) / 1000.0),
                MaePts = maePts, MfePts = mfePts, RiskUsd = riskUsd,
                Setup = setup.SelectedItem as string ?? string.Empty,
                FollowedPlan = plan.IsChecked == true ? StringTable.StatusOn() : StringTable.StatusOff(),
                Grade = grade.SelectedItem as string ?? string.Empty,
                Emotion = emotion.Text ?? string.Empty, Notes = notes.Text ?? string.Empty,
                Screenshot = screenshot ?? string.Empty,
            };
            Close();
        };
        // Skip closes without an entry, so GetEntry stays null and only WasSkipped tells it apart
        // from a plain close.
        skip.Click += (_, _) => { WasSkipped = true; Close(); };

        // Joins side, quantity, symbol, entry, exit, points and P&L with one separator, with
        // numbers in the invariant culture.
        var summary = new TextBlock
        {
            Text = string.Join(StringTable.Ct(), trade.Side > 0 ? StringTable.BuyMarket() : StringTable.SellMarket(), trade.Qty.ToString(inv), trade.Sym,
                trade.Entry.ToString(inv), trade.Exit.ToString(inv), trade.Points.ToString(StringTable.cL(), inv), trade.Pnl.ToString(StringTable.cl(), inv)),
            FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap,
        };
        Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 8,
            Children =
            {
                summary, setup, plan, grade, emotion, notes,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { skip, save } },
            },
        };
    }

    /// <summary>The entry saved from the dialog, or null when it was skipped or closed.</summary>
    public JournalEntry GetEntry() => entry;

    /// <summary>
    /// Saves an image of the window into the journal folder, named by the trade's exit time, and
    /// gives its path; an empty string when the window cannot be drawn.
    /// </summary>
    public static string BuildSummary(Window owner, string folder, RoundTrip trade)
    {
        try
        {
            // The image takes the window's size in whole pixels, at least 1 by 1.
            var size = new PixelSize(Math.Max(1, (int)owner.Bounds.Width), Math.Max(1, (int)owner.Bounds.Height));
            using var bitmap = new RenderTargetBitmap(size);
            bitmap.Render(owner);
            Directory.CreateDirectory(folder);
            // The file is named by the exit time in Unix ms with the extension from the string
            // table, so a later trade with the same exit time overwrites it.
            string path = Path.ChangeExtension(Path.Combine(folder, trade.ExitTs.ToString(System.Globalization.CultureInfo.InvariantCulture)), StringTable.aDA());
            bitmap.Save(path);
            return path;
        }
        catch
        {
            // Any failure in drawing, creating the folder or saving gives an empty path instead of
            // an exception.
            return string.Empty;
        }
    }
}
