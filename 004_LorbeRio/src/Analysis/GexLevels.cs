namespace Analysis;

/// <summary>One level set of the levels service for an options underlying, as parsed by GexLevelsClient.</summary>
internal sealed class GexLevels
{
    private readonly string _asOf;
    private readonly double _spot, _callWall, _putWall, _gammaFlip, _volTrigger, _maxPain;
    private readonly DateTime _fetchedUtc;

    public GexLevels(string symbol, string asOf, double spot, double callWall, double putWall, double gammaFlip, double volTrigger, double maxPain, DateTime fetchedUtc)
    {
        _asOf = asOf;
        _spot = spot;
        _callWall = callWall;
        _putWall = putWall;
        _gammaFlip = gammaFlip;
        _volTrigger = volTrigger;
        _maxPain = maxPain;
        _fetchedUtc = fetchedUtc;
    }

    /// <summary>The service's time stamp of the set.</summary>
    public string GetAsOf() => _asOf;
    /// <summary>The underlying's price the levels were computed at.</summary>
    public double GetSpot() => _spot;
    public double GetCallWall() => _callWall;
    public double GetPutWall() => _putWall;
    public double GetGammaFlip() => _gammaFlip;
    public double GetVolTrigger() => _volTrigger;
    public double GetMaxPain() => _maxPain;
    public DateTime GetFetchedUtc() => _fetchedUtc;
}
