namespace App.Views;

/// <summary>One bar of the options page's price chart: time in seconds, open, high, low, close and volume.</summary>
public sealed record Candle(double T, double O, double H, double L, double C, double V);
