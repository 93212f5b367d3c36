// Stand-in for the Quantower platform API (TradingPlatform.BusinessLayer): the strategy base class the
// platform loads, its logging levels and the input-parameter attribute. Run/Stop play the platform's part.
namespace TradingPlatform.BusinessLayer;

public enum StrategyLoggingLevel { Trading, Info, Error }

/// <summary>Marks a strategy input for the platform's settings; the stand-in has no settings window.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class InputParameterAttribute : Attribute
{
    public InputParameterAttribute(string name, int sortIndex = 0, double minimum = 0, double maximum = 0,
        double increment = 0, int decimalPlaces = 0) { }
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
