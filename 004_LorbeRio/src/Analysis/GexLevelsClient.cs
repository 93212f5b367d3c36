/*
 * Fetches per-symbol level profiles and per-key numeric values over HTTP and serves them from two
 * in-memory caches without making the caller wait. GetLevels and GetLevelValue first pass the
 * caller's key to SetApiKey, which clears both caches and the session token whenever the key
 * changes. They then return the cached entry, and if that entry is stale and no fetch is running,
 * they start a background task that calls FetchDataAsync, stores the result and raises Changed.
 * FetchDataAsync gets a session token from GetSessionTokenAsync, which lets only one token request
 * run at a time and reuses the token until it expires. The parsing helpers turn missing or wrongly
 * typed JSON fields into empty strings or zero instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Text;

namespace Analysis;

/// <summary>
/// gex-levels.com'dan GEX seviyelerini çeker ve enstruman başına önbellekte tutar.
/// API anahtarı ayar dosyasından okunur, oturum jetonu sunucudan alınır
/// </summary>
internal static class GexLevelsClient
{
    private const string ApiBase = "https://api.gex-levels.com";

    /// <summary>
    /// One HttpClient is shared by all requests and created on first use of the class; request URIs
    /// built below are resolved against its BaseAddress.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Has a single slot, so at most one session-token request is in flight at a time.
    /// </summary>
    private static readonly SemaphoreSlim SessionGate = new(1, 1);
    private static string _apiKey = StringTable.GetText038();
    private static string _sessionToken = StringTable.GetText038();
    private static DateTime _sessionExpiresUtc;

    /// <summary>
    /// FetchedUtc is stamped both when a refresh starts and when it ends, and Fetching marks a
    /// refresh in progress. Keys compare case-insensitively, so "abc" and "ABC" share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime FetchedUtc, GexLevels? Levels, string Error, bool Fetching)> LevelsCache
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (DateTime FetchedUtc, double Value, string Error, bool Fetching)> ValueCache
        = new(StringComparer.OrdinalIgnoreCase);

    // önbellek güncellendiğinde tetiklenir; arka plan thread'inden çağrılır
    public static event Action? Changed;
    /// <summary>
    /// Handlers run on a thread-pool thread, and any exception they throw is swallowed where
    /// Changed is invoked.
    /// </summary>
    public static void AddChangedHandler(Action handler) => Changed += handler;
    public static void RemoveChangedHandler(Action handler) => Changed -= handler;

    static HttpClient CreateClient() => new()
    {
        // GEX_LEVELS_URL points the client at a levels service of the user's choice (the loopback stand-in).
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("GEX_LEVELS_URL") ?? StringTable.GetText070()),
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue(StringTable.GetText071(), StringTable.GetText072()) } },
    };

    /// <summary>API anahtarını diskten okur; yoksa ya da hatalıysa boş döner</summary>
    public static string LoadStoredApiKey()
    {
        // Any failure, such as an unreadable file or malformed JSON, yields the empty text instead
        // of an exception.
        try
        {
            // The file sits in a subfolder of the per-user roaming application data folder.
            var yol = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.GetText058(),
                StringTable.GetText073());
            if (!File.Exists(yol))
                return StringTable.GetText038();

            using var doc = JsonDocument.Parse(File.ReadAllText(yol));
            // Only a string-valued property is accepted and it is trimmed; a number or object
            // under that name also gives the empty text.
            return doc.RootElement.TryGetProperty(StringTable.GetText074(), out var t) && t.ValueKind == JsonValueKind.String
                ? (t.GetString() ?? StringTable.GetText038()).Trim()
                : StringTable.GetText038();
        }
        catch
        {
            return StringTable.GetText038();
        }
    }

    private static void SetApiKey(string apiKey)
    {
        // Null is treated as empty, and trimming means " k " and "k" count as the same key, so the
        // caches are not cleared.
        apiKey = (apiKey ?? StringTable.GetText038()).Trim();
        if (apiKey == _apiKey)
            return;

        _apiKey = apiKey;
        // Clearing the token forces the next fetch to request a new one under the new key.
        // Clearing both caches keeps data fetched with the old key from being shown.
        _sessionToken = StringTable.GetText038();
        LevelsCache.Clear();
        ValueCache.Clear();
    }

    /// <summary>
    /// gex seviyelerini önbellekten döner. kayıt 30 saniyeden eskiyse arka planda
    /// sorgulamayı başlatır ve eldeki önceki sonucu döner
    /// </summary>
    public static (GexLevels? Veri, string Hata) GetLevels(string symbol, string apiKey)
    {
        SetApiKey(apiKey);
        // With no key, no fetch is started and the error text is returned instead.
        if (_apiKey.Length == 0)
            return (null, StringTable.GetText075());

        var şimdi = DateTime.UtcNow;
        (DateTime FetchedUtc, GexLevels? Levels, string Error, bool Fetching) giriş = LevelsCache.TryGetValue(symbol, out var mevcut)
            ? mevcut
            : (default(DateTime), (GexLevels?)null, StringTable.GetText038(), false);

        // For example, an entry written 31 seconds ago is refreshed, while one written 20 seconds
        // ago is returned as it is.
        if (!giriş.Fetching && şimdi - giriş.FetchedUtc > TimeSpan.FromSeconds(30))
        {
            // The entry is marked Fetching before the task starts, so later calls in the next
            // moments see the flag and do not start a second fetch.
            LevelsCache[symbol] = (şimdi, giriş.Levels, giriş.Error, true);
            _ = Task.Run(async () =>
            {
                var levels = giriş.Levels;
                var hata = StringTable.GetText038();
                try
                {
                    var json = await FetchDataAsync(symbol).ConfigureAwait(false);
                    // When parsing finds no profile, the previous profile is kept; the error text
                    // is set only if there is no profile at all. A non-JSON body throws, and the
                    // catch keeps the old profile with the exception message.
                    levels = ParseLevels(json) ?? levels;
                    if (levels == null)
                        hata = StringTable.GetText290();
                }
                catch (Exception ex)
                {
                    hata = ex.Message;
                }

                // The end time is written even after a failure, so the next attempt waits another
                // 30 seconds.
                LevelsCache[symbol] = (DateTime.UtcNow, levels, hata, false);
                try
                {
                    Changed?.Invoke();
                }
                catch
                {
                }
            });
        }

        // The caller gets the state from before this refresh; the new result appears on a later
        // call, after Changed fires.
        return (giriş.Levels, giriş.Error);
    }

    /// <summary>
    /// istenen anahtarın sayısal değerini önbellekten döner; API anahtarı ya da
    /// istenen anahtar boşsa 0 döner. kayıt 60 saniyeden eskiyse yenilenir
    /// </summary>
    public static (double Deger, string Dayanak) GetLevelValue(string key, string apiKey)
    {
        SetApiKey(apiKey);
        // Returns zero with an empty second value, without fetching.
        if (_apiKey.Length == 0 || string.IsNullOrEmpty(key))
            return (0, StringTable.GetText038());

        var şimdi = DateTime.UtcNow;
        (DateTime FetchedUtc, double Value, string Error, bool Fetching) giriş = ValueCache.TryGetValue(key, out var mevcut)
            ? mevcut
            : (default(DateTime), 0d, StringTable.GetText038(), false);

        // Same scheme as GetLevels, but values are refreshed only after 60 seconds.
        if (!giriş.Fetching && şimdi - giriş.FetchedUtc > TimeSpan.FromSeconds(60))
        {
            ValueCache[key] = (şimdi, giriş.Value, giriş.Error, true);
            _ = Task.Run(async () =>
            {
                var deger = giriş.Value;
                // Unlike GetLevels, a failed or rejected fetch keeps both the old value and the
                // old underlying the value was given for, because the catch below is empty.
                var hata = giriş.Error;
                try
                {
                    var json = await FetchDataAsync(key).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(json);
                    var kök = doc.RootElement;

                    string ReadString(string ad)
                        => kök.TryGetProperty(ad, out var t) && t.ValueKind == JsonValueKind.String
                            ? (t.GetString() ?? StringTable.GetText038()) : StringTable.GetText038();

                    // A value is accepted only if it is a number, strictly positive, and another
                    // string field equals an expected text. Zero, a negative number or a mismatch
                    // leaves the cached value unchanged.
                    if (kök.TryGetProperty(StringTable.GetText291(), out var v)
                        && v.ValueKind == JsonValueKind.Number
                        && v.GetDouble() > 0
                        && ReadString(StringTable.GetText292()) == StringTable.GetText293())
                    {
                        deger = v.GetDouble();
                        // The second slot is filled from a string field of the response, not from
                        // an exception, and comes back empty if that field is absent.
                        hata = ReadString(StringTable.GetText294());
                    }
                }
                catch
                {
                }

                // The timestamp is reset even when nothing was accepted, so the next try comes at
                // least 60 seconds later.
                ValueCache[key] = (DateTime.UtcNow, deger, hata, false);
                try
                {
                    Changed?.Invoke();
                }
                catch
                {
                }
            });
        }

        return (giriş.Value, giriş.Error);
    }

    /// <summary>
    /// JSON yanıtından seviye profilini ayıklar, beklenen nesne yoksa null döner
    /// </summary>
    internal static GexLevels? ParseLevels(string json)
    {
        // A body that is not JSON makes Parse throw a JsonException; GetLevels catches it.
        using var doc = JsonDocument.Parse(json);
        var kök = doc.RootElement;
        // The profile must be a nested object; any other shape yields null.
        if (!kök.TryGetProperty(StringTable.GetText076(), out var ss) || ss.ValueKind != JsonValueKind.Object)
            return null;

        // Reads a string from the nested object and falls back to a field on the root when it is
        // empty.
        var pus = GetString(ss, StringTable.GetText077());
        if (pus.Length == 0)
            pus = GetString(kök, StringTable.GetText078());

        // Missing numbers become 0, and the timestamp is the time of parsing, not a time taken
        // from the response.
        return new GexLevels(
            GetString(ss, StringTable.GetText079()),
            pus,
            GetNumber(ss, StringTable.GetText080()),
            GetNumber(ss, StringTable.GetText081()),
            GetNumber(ss, StringTable.GetText082()),
            GetNumber(ss, StringTable.GetText083()),
            GetNumber(ss, StringTable.GetText084()),
            GetNumber(ss, StringTable.GetText085()),
            DateTime.UtcNow);
    }

    private static async Task<string> FetchDataAsync(string symbol)
    {
        // The 40-second budget covers the token request and both attempts together. It applies on
        // top of the client's 30-second limit per request.
        using var zamanAşımı = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        // Runs at most twice. A 401 or 403 on the first pass clears the token and retries; the
        // second pass returns the body or throws.
        for (var deneme = 0; ; deneme++)
        {
            var jeton = await GetSessionTokenAsync(zamanAşımı.Token).ConfigureAwait(false);
            // Escaping keeps characters such as '/' or spaces in the symbol from changing the
            // request path.
            using var istek = new HttpRequestMessage(HttpMethod.Get, StringTable.GetText256() + Uri.EscapeDataString(symbol));
            istek.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetText257(), jeton);
            using var yanıt = await Http.SendAsync(istek, zamanAşımı.Token).ConfigureAwait(false);
            var gövde = await yanıt.Content.ReadAsStringAsync(zamanAşımı.Token).ConfigureAwait(false);

            // jeton reddedildiyse bir kez yenisini alıp tekrar dene
            if ((yanıt.StatusCode == HttpStatusCode.Unauthorized || yanıt.StatusCode == HttpStatusCode.Forbidden) && deneme == 0)
            {
                _sessionToken = StringTable.GetText038();
                continue;
            }

            // Any other failure, or a second 401/403, throws with the numeric status and a short
            // message taken from the body.
            if (!yanıt.IsSuccessStatusCode)
                throw new HttpRequestException(
                    StringTable.GetText258() + (int)yanıt.StatusCode + StringTable.GetText122() + ExtractErrorMessage(gövde));

            return gövde;
        }
    }

    private static string GetMachineId()
    {
        // Hashes the machine and user names into 64 lowercase hex characters. The result is stable
        // for the same user on the same machine, and neither name is sent in plain form.
        var kaynak = StringTable.GetText086() + Environment.MachineName + StringTable.GetText087() + Environment.UserName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kaynak))).ToLowerInvariant();
    }

    private static async Task<string> GetSessionTokenAsync(CancellationToken iptal)
    {
        // Fast path without the lock while a token is held and not yet expired.
        if (_sessionToken.Length > 0 && DateTime.UtcNow < _sessionExpiresUtc)
            return _sessionToken;

        await SessionGate.WaitAsync(iptal).ConfigureAwait(false);
        try
        {
            // Checked again after waiting, because another caller may have fetched a token in the
            // meantime.
            if (_sessionToken.Length > 0 && DateTime.UtcNow < _sessionExpiresUtc)
                return _sessionToken;

            var içerik = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                [StringTable.GetText259()] = _apiKey,
                [StringTable.GetText260()] = GetMachineId(),
                [StringTable.GetText261()] = StringTable.GetText262(),
                [StringTable.GetText263()] = StringTable.GetText264(),
            });
            using var istek = new HttpRequestMessage(HttpMethod.Post, StringTable.GetText265())
            {
                Content = new StringContent(içerik, Encoding.UTF8, StringTable.GetText266()),
            };
            using var yanıt = await Http.SendAsync(istek, iptal).ConfigureAwait(false);
            var gövde = await yanıt.Content.ReadAsStringAsync(iptal).ConfigureAwait(false);

            var jeton = StringTable.GetText038();
            // Defaults to 30 minutes when the response gives no usable expiry.
            var bitiş = DateTime.UtcNow.AddMinutes(30);
            try
            {
                using var doc = JsonDocument.Parse(gövde);
                if (doc.RootElement.TryGetProperty(StringTable.GetText267(), out var t) && t.ValueKind == JsonValueKind.String)
                    jeton = t.GetString() ?? StringTable.GetText038();
                // The server's expiry is read as UTC and moved two minutes earlier, so the token
                // is renewed before the server would reject it.
                if (doc.RootElement.TryGetProperty(StringTable.GetText268(), out var e)
                    && e.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(e.GetString(), null, DateTimeStyles.AdjustToUniversal, out var son))
                    bitiş = son.AddMinutes(-2);
            }
            catch (JsonException)
            {
                // gövde JSON değil
            }

            // On failure the stored token and expiry stay as they were, and the exception travels
            // up to FetchDataAsync.
            if (!yanıt.IsSuccessStatusCode || jeton.Length == 0)
                throw new HttpRequestException(StringTable.GetText269() + ExtractErrorMessage(gövde));

            _sessionToken = jeton;
            _sessionExpiresUtc = bitiş;
            return jeton;
        }
        finally
        {
            // Released in finally so that a failed or cancelled request does not block later
            // callers.
            SessionGate.Release();
        }
    }

    private static string ExtractErrorMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The first of the two string fields that is present wins.
            foreach (var ad in new[] { StringTable.GetText088(), StringTable.GetText089() })
                if (doc.RootElement.TryGetProperty(ad, out var m) && m.ValueKind == JsonValueKind.String)
                    return m.GetString() ?? StringTable.GetText038();
        }
        catch (JsonException)
        {
            // gövde JSON değil
        }

        // Otherwise the raw body is capped at 160 characters; a 500-character HTML page, for
        // example, is cut to its first 160.
        return json.Length <= 160 ? json : json[..160];
    }

    private static string GetString(JsonElement nesne, string ad)
    => nesne.TryGetProperty(ad, out var t) && t.ValueKind == JsonValueKind.String
                ? (t.GetString() ?? StringTable.GetText038()) : StringTable.GetText038();

    /// <summary>
    /// alan sayıysa ya da sayı değerli bir nesneyse değeri döner, yoksa 0
    /// </summary>
    private static double GetNumber(JsonElement nesne, string ad)
    {
        // Accepts either a plain number or an object holding a numeric subfield. Anything else
        // gives 0, so a missing field and a real zero look the same.
        if (!nesne.TryGetProperty(ad, out var t))
            return 0;
        if (t.ValueKind == JsonValueKind.Object)
            return t.TryGetProperty(StringTable.GetText090(), out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble() : 0;
        return t.ValueKind == JsonValueKind.Number ? t.GetDouble() : 0;
    }
}
