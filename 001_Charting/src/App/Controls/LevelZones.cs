namespace App.Controls;

/// <summary>Price zones that LevelRenderer draws: a band from Low to High with its name; Kind picks the colour.</summary>
public static class LevelZones
{
    public sealed record Zone(string Kind, string Name, double Low, double High);
}
