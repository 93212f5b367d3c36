using App.Resources;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Main;

/// <summary>The main window's dialogs, each doing its job.</summary>
public class DialogTests
{
    static DialogTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Enter(TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    [AvaloniaFact]
    public void Settings_window_saves_its_edits_on_close()
    {
        var settings = AppSettings.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        bool logScale = !settings.Chart.LogScale;
        var window = new SettingsWindow(settings, () => { });
        window.Show();
        window.GetLogicalDescendants().OfType<CheckBox>().First(c => Equals(c.Content, StringTable.bw())).IsChecked = logScale;
        window.Close();
        Assert.Equal(logScale, AppSettings.Load(settings.FilePath).Chart.LogScale);
        // A file with a value that doesn't parse is left as the user had it.
        File.WriteAllText(settings.FilePath, "{\"McpPort\": \"x\"}");
        AppSettings.Load(settings.FilePath).Save();
        Assert.Equal("{\"McpPort\": \"x\"}", File.ReadAllText(settings.FilePath));
    }

    [AvaloniaFact]
    public void Palette_runs_the_top_match_and_opens_a_typed_symbol()
    {
        string ran = null;
        var commands = new List<SymbolPickerWindow.PaletteCommand>
        {
            new("zeta", "alpha words", () => ran = "zeta"),
            new("alpha", "first", () => ran = "alpha"),
        };
        var picker = new SymbolPickerWindow(commands, symbol => ran = symbol, ["ES"]);
        picker.Show();
        var box = picker.GetLogicalDescendants().OfType<TextBox>().First();
        Enter(box, "alp");
        Assert.Equal("alpha", ran);

        picker = new SymbolPickerWindow(commands, symbol => ran = symbol, ["ES"]);
        picker.Show();
        box = picker.GetLogicalDescendants().OfType<TextBox>().First();
        Enter(box, "es");
        Assert.Equal("ES", ran);
    }

    [AvaloniaFact]
    public void Journal_dialog_gives_the_entry_on_save_and_none_on_skip()
    {
        var trade = new App.Controls.Notification { Account = "A1", Sym = "ES", Side = 1, Qty = 2, Entry = 100, Exit = 101, Points = 1, Pnl = 100, EntryTs = 0, ExitTs = 60_000 };
        var form = new JournalForm(trade, 0.5, 1.25, "", ["Breakout"], 50);
        form.Show();
        Click(form.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, StringTable.JournalSave())));
        var entry = form.GetEntry();
        Assert.Equal(("ES", 100d, 60d, "Breakout", 50d), (entry.Sym, entry.Pnl, entry.DurationSec, entry.Setup, entry.RiskUsd));

        form = new JournalForm(trade, 0, 0, "", [], 0);
        form.Show();
        Click(form.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, StringTable.JournalSkip())));
        Assert.Null(form.GetEntry());
        Assert.True(JournalForm.WasSkipped);
    }

    [AvaloniaFact]
    public void Onboarding_finished_on_its_last_step_is_done_and_launches()
    {
        var manager = new TradeManager(AppSettings.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json")));
        bool launched = false;
        var onboarding = new OnboardingWindow(manager, () => launched = true);
        onboarding.Show();
        onboarding.GoToStep(99);
        Click(onboarding.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, StringTable.hI())));
        Dispatcher.UIThread.RunJobs();
        Assert.True(manager.GetSettings().OnboardingDone && launched);
        Assert.True(AppSettings.Load(manager.GetSettings().FilePath).OnboardingDone);
    }

    [AvaloniaFact]
    public void Journal_notes_are_kept_when_the_window_closes()
    {
        var notes = new JournalNotesWindow();
        notes.Show();
        notes.GetLogicalDescendants().OfType<TextBox>().First().Text = "plan: fade the open";
        notes.Close();
        Assert.Equal("plan: fade the open", File.ReadAllText(JournalNotesWindow.NotesPath));
    }
}
