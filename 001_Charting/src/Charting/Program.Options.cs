using App.Resources;

namespace Charting;

static partial class Program
{
    /// <summary>
    /// Absolute path from the value after the input option; stays null when the option is absent or
    /// is the last argument.
    /// </summary>
    public static string? inputPath;
    public static string? outputPath;
    public static readonly bool Debug = false;

    /// <summary>
    /// True when an output path or a source path was given; TargetPath is not checked here.
    /// </summary>
    public static bool HasInputs => outputPath is not null || SourcePath is not null;

    public static bool Verbose;
    public static string? Profile, Mode;

    public static string? SourcePath, TargetPath, Label;

    public static string Platform = StringTable.dH();
    public static int DelayMilliseconds = 0;
    public static double Scale = 1.0;
    /// <summary>
    /// Default interval in milliseconds, so 5000 is five seconds.
    /// </summary>
    public static int DefaultInterval = 5000;
}
