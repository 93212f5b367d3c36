namespace App.Controls;

/// <summary>A watchlist symbol as the main window's palette filters it.</summary>
public sealed record WatchlistSymbol(string Sym)
{
    public string a() => Sym;
}

/// <summary>What an alert overlay card of the main window shows.</summary>
public sealed record AlertCardContent(string Title, string Text);
