using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Charting.Tests.TestApp))]

namespace Charting.Tests;

/// <summary>Headless Avalonia application the UI tests run in.</summary>
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
