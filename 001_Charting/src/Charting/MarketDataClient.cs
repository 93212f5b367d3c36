using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using App.Controls;

namespace Charting;

/// <summary>
/// Client of the outside data services the analytics views show (macro series, positioning reports,
/// fund filings, option chains). Each answer is JSON read from the base address
/// (<see cref="BaseUrl"/>, the FLOW_MARKETDATA_URL environment variable) plus the service's path; it
/// loads in the background, is kept, and <see cref="Loaded"/> fires when it arrives. Without an
/// address nothing is fetched and <see cref="Error"/> says so.
/// </summary>
public static class MarketDataClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Dictionary<string, object> Cache = new();
    private static readonly Dictionary<string, Task> Loading = new();
    private static readonly Dictionary<string, string> Errors = new();

    public static string BaseUrl { get; set; } = Environment.GetEnvironmentVariable("FLOW_MARKETDATA_URL") ?? "";

    /// <summary>Why the last load of <paramref name="path"/> failed, or null.</summary>
    public static string Error(string path) { lock (Cache) return Errors.GetValueOrDefault(path); }

    public static event Action Loaded;

    public static bool IsConfigured => Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    /// <summary>The kept answer of <paramref name="path"/>, or null while it loads (a load starts on the first call).</summary>
    public static T Get<T>(string path, Func<JsonElement, T> parse) where T : class =>
        GetText(path, text => { using var doc = JsonDocument.Parse(text); return parse(doc.RootElement); });

    /// <summary>As <see cref="Get{T}"/>, for an answer that is not JSON.</summary>
    public static T GetText<T>(string path, Func<string, T> parse) where T : class
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var v)) return v as T;
            if (!Loading.ContainsKey(path))
            {
                if (!IsConfigured) { Errors[path] = "FLOW_MARKETDATA_URL not set"; return null; }
                Loading[path] = Task.Run(() => LoadAsync(path, parse));
            }
            return null;
        }
    }

    public static bool IsLoading(string path) { lock (Cache) return Loading.TryGetValue(path, out var t) && !t.IsCompleted; }

    /// <summary>Completes when the load of <paramref name="path"/> has ended (at once when none runs).</summary>
    public static Task WhenLoaded(string path) { lock (Cache) return Loading.TryGetValue(path, out var t) ? t : Task.CompletedTask; }

    /// <summary>Drops what was kept of <paramref name="path"/> (of everything when null), so the next read loads again.</summary>
    public static void Clear(string path = null)
    {
        lock (Cache)
        {
            if (path == null) { Cache.Clear(); Loading.Clear(); }
            else { Cache.Remove(path); Loading.Remove(path); }
        }
    }

    /// <summary>Rebases an address of an outside service onto <see cref="BaseUrl"/>, keeping its path and query.</summary>
    public static string Rebase(string address) => new Uri(address).PathAndQuery;

    private static async Task LoadAsync<T>(string path, Func<string, T> parse) where T : class
    {
        try
        {
            var url = BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
            var value = parse(await Http.GetStringAsync(url));
            lock (Cache) { Cache[path] = value; Errors.Remove(path); }
        }
        catch (Exception ex)
        {
            lock (Cache) Errors[path] = path + ": " + ex.Message;
        }
        Loaded?.Invoke();
    }
}

/// <summary>The fund filings and positioning reads of the terminal's feeds.</summary>
public static class MarketDataFeeds
{
    public static FundFilings.Fund GetFund(this TradeFeed feed, string code) => MarketDataClient.Get("funds/" + Uri.EscapeDataString(code), FundFilings.ParseFund);

    public static bool IsFundLoading(this TradeFeed feed, string code) => MarketDataClient.IsLoading("funds/" + Uri.EscapeDataString(code));

    public static List<FundFilings.Filer> GetFilers(this TradeFeed feed) => MarketDataClient.Get("filers", FundFilings.ParseFilers);

    public static List<FundFilings.Position> GetPositions(this TradeFeed feed, FundFilings.Filer filer) =>
        MarketDataClient.Get("filers/" + Uri.EscapeDataString(filer.Id), e => FundFilings.Compare(FundFilings.ParseFilings(e)));

    public static bool IsFilerLoading(this TradeFeed feed, FundFilings.Filer filer) => MarketDataClient.IsLoading("filers/" + Uri.EscapeDataString(filer.Id));

    /// <summary>The chain of the selected expiry window (else the nearest expiry) of a symbol, or null while it loads.</summary>
    public static OptionQuote GetChain(this PnlTracker tracker, string symbol) => tracker.GetChains(symbol) is { } chains ? tracker.Select(symbol, chains) : null;

    /// <summary>Every expiry's chain of a symbol, nearest first, or null while it loads.</summary>
    public static List<OptionQuote> GetChains(this PnlTracker tracker, string symbol) =>
        MarketDataClient.Get("options/" + Uri.EscapeDataString(symbol), OptionQuote.Parse);

    public static PositioningReport FindReport(this FixedBuffer buffer, string code) => MarketDataClient.Get("positioning/" + Uri.EscapeDataString(code), PositioningReport.Parse);
}
