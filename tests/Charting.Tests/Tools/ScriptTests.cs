/*
 * Tests C# indicator scripts run by IndicatorCache. An enabled script is compiled, run over bars
 * and rerun after an input override; the console mode turns a tick CSV into bars and prints each
 * plot's last value, or prints compile errors. Average plots a simple moving average of closes
 * whose Length input defaults to 3.
 */
using Charting;
using Flow.Terminal;
using Selvolor.Indicators;
using Xunit;

namespace Charting.Tests.Tools;

public class ScriptTests
{
    const string Average = "public class Avg : Indicator { [Input] public int Length = 3; public override void Calculate(Bars bars) => Plot(\"avg\", Sma(bars.Close, Length)); }";

    /// <summary>
    /// Every price field equals the close, and bar times are one minute apart starting at 0.
    /// </summary>
    static Bars Closes(params double[] c) => new() { Count = c.Length, Time = c.Select((_, i) => i * 60_000L).ToArray(), Open = c, High = c, Low = c, Close = c, Volume = c, Delta = new double[c.Length] };

    [Fact]
    public void EnabledScriptIsCompiledAndRunOverBarsWithItsSavedInput()
    {
        string path = Path.Combine(ToolsSetup.TempDir(), "Avg.cs");
        File.WriteAllText(path, Average);
        AppSettings settings = new();
        settings.IndicatorsEnabled.Add(path);
        using IndicatorCache cache = new(settings);
        Assert.NotNull(cache.LoadIndicator(path).StrategyType);

        // With closes 1, 2, 3, 4 and Length 3, the last average is (2+3+4)/3 = 3.
        IndicatorOutput output = Assert.Single(cache.RunEnabled(Closes(1, 2, 3, 4)));
        Assert.Null(output.Error);
        Assert.Equal(3, output.Plots[0].Values[^1]);

        // The override is keyed by class name and input name; Length 2 gives (3+4)/2 = 3.5.
        cache.SetIndicatorInput("Avg", "Length", "2");
        Assert.Equal(3.5, cache.RunEnabled(Closes(1, 2, 3, 4))[0].Plots[0].Values[^1]);
    }

    [Fact]
    public void ConsoleRunCutsTheTicksIntoBarsAndPrintsEachPlot()
    {
        string dir = ToolsSetup.TempDir(), script = Path.Combine(dir, "Avg.cs"), ticks = Path.Combine(dir, "NQ.csv");
        File.WriteAllText(script, Average);
        // two ticks a minute: closes 2, 4, 6 → the 3-bar average is 4
        File.WriteAllLines(ticks, ["time,price,size,side", "0,1,1,1", "30000,2,1,-1", "60000,3,1,1", "90000,4,1,1", "120000,5,1,1", "150000,6,1,1"]);
        StringWriter output = new();

        // Output is the class name on one line, then each plot's name, a tab and its last value.
        IndicatorCache.RunConsole(output, script, ticks, 60_000);

        Assert.Equal(["Avg", "avg\t4"], output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void ScriptWithACompileErrorIsReportedWithItsLine()
    {
        string path = Path.Combine(ToolsSetup.TempDir(), "Broken.cs");
        // The undefined call sits on the script's second line, after the \n.
        File.WriteAllText(path, "public class Broken : Indicator {\n public override void Calculate(Bars bars) { undefinedName(); } }");
        StringWriter output = new();

        IndicatorCache.RunConsole(output, path);

        string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // A failed compile still prints the class name and tab, followed by nothing; the next line
        // names the error and carries its line number 2.
        Assert.Equal("Broken\t", lines[0]);
        Assert.Contains("undefinedName", lines[1]);
        Assert.Contains("2", lines[1]);
    }
}
