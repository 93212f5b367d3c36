/*
 * Reads command-line options into static Program fields, then runs the first matching one-shot
 * mode and returns: journal report, stdio relay, template export, indicator console, number
 * formatter or background run. The Avalonia desktop app starts only when no mode flag matches.
 * Each option is a flag followed by its value, and a flag with nothing after it leaves its field
 * unchanged. All fields are set before any mode runs, so a mode can read values such as inputPath
 * whatever their order on the command line.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using App.Resources;
using Flow.Terminal;

namespace Charting;

static partial class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Returns the argument after the first occurrence of name, or null when name is absent or
        // is the last argument. For args {"a","b"}, "a" yields "b" and "b" yields null.
        string? ReadOption(string name)
        {
            int index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length)
            {
                return null;
            }
            return args[index + 1];
        }

        int inputIndex = Array.IndexOf(args, StringTable.oM());
        if (inputIndex >= 0 && inputIndex + 1 < args.Length)
        {
            // A relative path is resolved against the current directory.
            inputPath = Path.GetFullPath(args[inputIndex + 1]);
        }

        int outputIndex = Array.IndexOf(args, StringTable.om());
        if (outputIndex >= 0 && outputIndex + 1 < args.Length)
        {
            outputPath = Path.GetFullPath(args[outputIndex + 1]);
        }

        int platformIndex = Array.IndexOf(args, StringTable.oN());
        if (platformIndex >= 0 && platformIndex + 1 < args.Length)
        {
            Platform = args[platformIndex + 1].ToUpperInvariant();
        }

        Verbose = args.Contains(StringTable.on());
        string? source = ReadOption(StringTable.oO()), target;
        // Target is read only when source is present, and both must be given. Label and Scale are
        // set only in that case.
        if (source is not null && (target = ReadOption(StringTable.oo())) is not null)
        {
            SourcePath = Path.GetFullPath(source);
            TargetPath = Path.GetFullPath(target);
            Label = ReadOption(StringTable.oP());
            // Invariant culture makes "1.5" parse the same under every locale, and unparsable or
            // missing text leaves Scale as it was.
            if (double.TryParse(ReadOption(StringTable.op()), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double scale))
            {
                Scale = scale;
            }
        }

        int profileIndex = Array.IndexOf(args, StringTable.oQ());
        if (profileIndex >= 0 && profileIndex + 1 < args.Length)
        {
            Profile = args[profileIndex + 1];
        }

        int modeIndex = Array.IndexOf(args, StringTable.oq());
        if (modeIndex >= 0 && modeIndex + 1 < args.Length)
        {
            Mode = args[modeIndex + 1].ToLowerInvariant();
        }

        int delayIndex = Array.IndexOf(args, StringTable.oR());
        if (delayIndex >= 0 && delayIndex + 1 < args.Length && int.TryParse(args[delayIndex + 1], out int delaySeconds))
        {
            // Seconds are converted to milliseconds, so 3 becomes 3000; non-integer text leaves
            // DelayMilliseconds unchanged.
            DelayMilliseconds = delaySeconds * 1000;
        }

        int reportIndex = Array.IndexOf(args, StringTable.@or());
        if (reportIndex >= 0 && reportIndex + 1 < args.Length)
        {
            var store = new JournalStore(inputPath);
            // Entries are sorted by time so that the first one gives the report's start date, and
            // today is its end. An empty journal writes nothing, but the method still returns.
            var entries = store.GetEntries().OrderBy(entry => entry.Time).ToList();
            if (entries.Count > 0)
            {
                ReportWriter.RenderReport(Path.GetFullPath(args[reportIndex + 1]), entries, StringTable.E(), StringTable.oS(), entries[0].Time.Date, DateTime.Today, null, StringTable.E());
            }
            return;
        }

        if (args.Contains(StringTable.os()))
        {
            StdioRelay.RunStdioLoop();
            return;
        }

        // This yields the argument after the flag, or null when the flag is absent or last.
        string? templateFolder = args.SkipWhile(arg => arg != StringTable.aDW()).Skip(1).FirstOrDefault();
        if (templateFolder is not null)
        {
            Directory.CreateDirectory(templateFolder);
            foreach (var item in ReportTemplates.templates)
            {
                ReportTemplates.WriteTemplate(templateFolder, item);
            }
            DefaultFileWriter.WriteMissingFiles(templateFolder);
            File.WriteAllText(Path.Combine(templateFolder, StringTable.oT()), DefaultFileWriter.FormatTemplate(StringTable.ot(), StringTable.oU()));
            Console.WriteLine(ReportTemplates.templates.Length + StringTable.ou() + templateFolder);
            return;
        }

        // Up to three arguments after the flag are taken, whatever they are, and the mode runs
        // only when at least two exist. An optional third is multiplied by 1000, so "5" becomes
        // 5000; without it the value is 60_000.
        string[]? runArgs = args.SkipWhile(arg => arg != StringTable.aDw()).Skip(1).Take(3).ToArray();
        if (runArgs is not null && runArgs.Length >= 2)
        {
            IndicatorCache.RunConsole(Console.Out, runArgs[0], runArgs[1], runArgs.Length > 2 ? (long.Parse(runArgs[2]) * 1000) : 60_000L);
            return;
        }

        if (args.Contains(StringTable.oV()))
        {
            // The value after the flag is passed, or null when the flag is the last argument.
            IndicatorCache.RunConsole(Console.Out, args.SkipWhile(arg => arg != StringTable.oV()).Skip(1).FirstOrDefault());
            return;
        }

        string[]? formatArgs = args.SkipWhile(arg => arg != StringTable.aDX()).Skip(1).Take(4).ToArray();
        // Exactly four following arguments are required. The second and third are parsed as int,
        // and int.Parse throws on non-numeric text.
        if (formatArgs is not null && formatArgs.Length == 4)
        {
            NumberFormatter.Run(formatArgs[0], int.Parse(formatArgs[1]), int.Parse(formatArgs[2]), formatArgs[3]);
            return;
        }

        if (args.Contains(StringTable.ov()))
        {
            RunBackground();
            return;
        }

        // This is reached only when no mode above has returned, and it starts the desktop lifetime
        // with the full argument list.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Configures the Flow.Terminal App class with the platform backend detected at run time and
    /// Avalonia logging sent to Trace.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<Flow.Terminal.App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}
