namespace Selvolor.Indicators;

/// <summary>
/// One raw tick: a single transaction -- when it happened, at what price,
/// for what size, and (optionally) which side aggressed the trade.
/// </summary>
/// <param name="Time">The tick's timestamp.</param>
/// <param name="Price">The trade price of this one transaction.</param>
/// <param name="Size">The number of units this one transaction traded.</param>
/// <param name="Side">
/// The tick's aggressor side: <c>+1</c> = Buy-Side, <c>-1</c> = Sell-Side,
/// <c>0</c> = unknown.
/// </param>
public readonly record struct Tick(long Time, double Price, double Size, int Side)
{
    // Buy, sell or neither, mapped straight onto Side's three states.
    public bool IsBuy  => Side > 0;
    /// <summary>
    /// Side 0 makes both IsBuy and IsSell false, so an unknown side counts as neither.
    /// </summary>
    public bool IsSell => Side < 0;
}
