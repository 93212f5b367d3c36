using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Charting.Tests.TestApp))]
// One application for all tests (the theme caches formatted text statically), and one test at a time: the tests
// share the program's settings and journal folders.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Charting.Tests;

/// <summary>Headless Avalonia application the UI tests run in.</summary>
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
