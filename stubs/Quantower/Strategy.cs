// Stand-in for the Quantower platform API (TradingPlatform.BusinessLayer): the strategy base class the
// platform loads, its logging levels and the input-parameter attribute. Run/Stop play the platform's part.
namespace TradingPlatform.BusinessLayer;

public enum StrategyLoggingLevel { Trading, Info, Error }

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class InputParameterAttribute(string name, int sortIndex = 0, double minimum = 0, double maximum = 0,
    double increment = 0, int decimalPlaces = 0) : Attribute
{
    public string Name { get; } = name;
    public int SortIndex { get; } = sortIndex;
    public double Minimum { get; } = minimum;
    public double Maximum { get; } = maximum;
    public double Increment { get; } = increment;
    public int DecimalPlaces { get; } = decimalPlaces;
}

public abstract class Strategy
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsRunning { get; private set; }

    /// <summary>The platform starts the strategy: it is running until it or the platform stops it.</summary>
    public void Run() { IsRunning = true; OnRun(); }

    public void Stop()
    {
        if (!IsRunning) return;
        IsRunning = false;
        OnStop();
    }

    protected virtual void OnRun() { }
    protected virtual void OnStop() { }
    protected virtual void OnRemove() { }

    protected void Log(string message, StrategyLoggingLevel level = StrategyLoggingLevel.Info)
        => Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{Name}] {level}: {message}");
}
