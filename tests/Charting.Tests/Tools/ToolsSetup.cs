using System.Runtime.CompilerServices;

namespace Charting.Tests.Tools;

static class ToolsSetup
{
    /// <summary>The program keeps its data under the user's config folder: tests point it at a temp folder.</summary>
    [ModuleInitializer]
    internal static void UseTempConfigFolder()
    {
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is not { } dir || !dir.StartsWith(Path.GetTempPath()))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("charting-tests-").FullName);
    }

    internal static string TempDir() => Directory.CreateTempSubdirectory("charting-tools-").FullName;
}
