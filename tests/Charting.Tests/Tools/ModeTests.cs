/*
 * Exercises the modes that run without the main window: the journal PDF report, template and
 * default-file export, culture-aware number printing, a background process answering a quote
 * through a second relay process, and settings backup and restore. WriteJournal puts entries where
 * JournalStore reads them, one serialized entry per line, and Trade builds a one-lot entry for a
 * given day of March. The background test starts the built Charting.dll twice as child processes
 * that share one temporary XDG_CONFIG_HOME, so the relay finds the server through the discovery
 * file the background process writes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Charting;
using Flow.Terminal;
using Xunit;
using K = App.Resources.StringTable;

namespace Charting.Tests.Tools;

/// <summary>What the command-line modes call, and the backup.</summary>
public class ModeTests
{
    /// <summary>A journal file as the store reads it: one JSON entry a line.</summary>
    static string WriteJournal(string folder, params JournalEntry[] entries)
    {
        // The path comes from the store itself, so GetEntries later reads the same file.
        string path = new JournalStore(folder).GetFilePath();
        File.WriteAllLines(path, entries.Select(e => System.Text.Json.JsonSerializer.Serialize(e)));
        return path;
    }

    /// <summary>
    /// Exit is derived as 100 + pnl / 20: for pnl 250 the exit is 112.5, and for -100 it is 95.
    /// </summary>
    static JournalEntry Trade(int day, double pnl) => new() { Account = "A1", Sym = "NQZ6", Side = "Long", Qty = 1, Entry = 100, Exit = 100 + pnl / 20, Pnl = pnl, Time = new DateTime(2026, 3, day, 15, 0, 0) };

    [Fact]
    public void ReportWritesThePdfOfTheJournal()
    {
        string dir = ToolsSetup.TempDir(), pdf = Path.Combine(dir, "report.pdf");
        WriteJournal(dir, Trade(9, 250), Trade(10, -100));
        // Sorted by time, so entries[0] is the earliest trade and gives the report's start date.
        List<JournalEntry> entries = new JournalStore(dir).GetEntries().OrderBy(e => e.Time).ToList();

        ReportWriter.RenderReport(pdf, entries, K.E(), K.oS(), entries[0].Time.Date, DateTime.Today, null, K.E());

        string text = File.ReadAllText(pdf);
        Assert.StartsWith(K.QP(), text);
        Assert.Contains(K.Qt(), text);
    }

    [Fact]
    public void TemplateExportWritesEveryTemplateAndKeepsEditedDefaults()
    {
        string dir = ToolsSetup.TempDir();
        // Every template is written first, then the defaults. The count check below holds only
        // while no default shares a name with a template.
        foreach (var item in ReportTemplates.templates) ReportTemplates.WriteTemplate(dir, item);
        List<string> written = DefaultFileWriter.WriteMissingFiles(dir);
        File.WriteAllText(written[0], "edited");

        Assert.Equal(ReportTemplates.templates.Length + written.Count, Directory.GetFiles(dir).Length);
        // A second pass must find nothing missing, and must leave the file edited after the first
        // pass untouched.
        Assert.Empty(DefaultFileWriter.WriteMissingFiles(dir));
        Assert.Equal("edited", File.ReadAllText(written[0]));
    }

    [Fact]
    public void FormatRunWritesTheNumberInTheCulture()
    {
        StringWriter output = new();
        // Console.Out is swapped for the call and restored in finally, so a throwing Run cannot
        // leave later output captured.
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { NumberFormatter.Run("1234.5", 2, 10, "de-DE"); }
        finally { Console.SetOut(console); }
        // 1234.5 with 2 decimals in de-DE gives 1.234,50, which is 8 characters, so a width of 10
        // pads it with two leading spaces.
        Assert.Equal("  1.234,50" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void BackgroundModeAnswersAQuoteThroughTheRelayUntilCtrlC()
    {
        string config = ToolsSetup.TempDir(), discovery = Path.Combine(config, K.d(), K.kT());
        AppSettings settings = AppSettings.Load(Path.Combine(config, K.d(), K.aJ()));
        // Port 0 is saved so the background process reads it from the shared settings rather than
        // a fixed port.
        settings.McpPort = 0;
        settings.Save();
        Process Start(string option)
        {
            // env resets Ctrl+C to its default: a test run started in the background inherits it ignored.
            ProcessStartInfo info = new("env", new[] { "--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "Charting.dll"), option }) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["XDG_CONFIG_HOME"] = config;
            return Process.Start(info)!;
        }
        using Process background = Start(K.ov());
        try
        {
            // Polls every 200 ms for up to 60 s, stopping early if the process dies before writing
            // the discovery file.
            for (Stopwatch clock = Stopwatch.StartNew(); !File.Exists(discovery) && !background.HasExited && clock.Elapsed < TimeSpan.FromSeconds(60);) Thread.Sleep(200);
            Assert.True(File.Exists(discovery), background.HasExited ? background.StandardError.ReadToEnd() : "no discovery file");
            using Process relay = Start(K.os());
            JsonNode quote = null;
            // Each attempt sends a new id and parses the tool text of its reply. The loop stops as
            // soon as a bid is present or after 100 tries.
            for (int id = 1; quote?["bid"] == null && id <= 100; id++, Thread.Sleep(200))
            {
                relay.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + K.ky() + "\",\"arguments\":{\"" + K.kz() + "\":\"" + settings.Watchlist[0] + "\"}}}");
                quote = JsonNode.Parse(JsonNode.Parse(relay.StandardOutput.ReadLine()!)!["result"]!["content"]![0]!["text"]!.GetValue<string>());
            }
            // Closing standard input ends the relay's read loop.
            relay.StandardInput.Close();
            Assert.NotNull(quote["bid"]);

            // kill -INT sends SIGINT, as Ctrl+C would; the background process must then exit on
            // its own within 20 s.
            Process.Start("kill", $"-INT {background.Id}")!.WaitForExit();
            Assert.True(background.WaitForExit(20000));
        }
        finally { if (!background.HasExited) background.Kill(); }
    }

    [Fact]
    public void BackupThenRestoreGivesBackTheSettingsAndKeepsTheReplacedOnes()
    {
        AppSettings settings = new() { McpPort = 1234 };
        settings.Save();
        WriteJournal(null, Trade(9, 250));
        string zip = Path.Combine(ToolsSetup.TempDir(), "backup.zip");
        // At least two entries are expected: the saved settings and the journal written just
        // above.
        Assert.True(BackupArchive.CreateBackup(zip, true, false) >= 2);
        // The settings are changed after the backup so that restore visibly replaces them.
        settings.McpPort = 999;
        settings.Save();

        (int count, string kept) = BackupArchive.RestoreBackup(zip);

        Assert.Equal(1234, AppSettings.Load().McpPort);
        // The replaced 999 settings survive in the returned folder under their original file name.
        Assert.Equal(999, AppSettings.Load(Path.Combine(kept, Path.GetFileName(settings.FilePath))).McpPort);
    }

    [Fact]
    public void RestoreRefusesAnArchiveWithoutSettings()
    {
        string zip = Path.Combine(ToolsSetup.TempDir(), "other.zip");
        // The archive holds only an unrelated entry and no settings file, which restore must
        // reject.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("notes.txt");

        Assert.Throws<InvalidDataException>(() => BackupArchive.RestoreBackup(zip));
    }
}
