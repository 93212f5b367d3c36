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
    public string B() => _asOf;
    /// <summary>The underlying's price the levels were computed at.</summary>
    public double b() => _spot;
    public double C() => _callWall;
    public double c() => _putWall;
    public double D() => _gammaFlip;
    public double d() => _volTrigger;
    public double E() => _maxPain;
    public DateTime e() => _fetchedUtc;
}
