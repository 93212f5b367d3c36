// Stand-in for the outside GEX levels service: a small HTTP server on 127.0.0.1. It issues session tokens to the
// API keys its data file lists (POST to sessionPath with a JSON body carrying the key) and serves the level sets
// the file holds (GET levelsPath + symbol with the token in the Authorization header). Data file:
// { "sessionPath": "/…", "levelsPath": "/…", "tokenField": "…", "keys": ["…"], "levels": { "SYMBOL": { …response… } } }
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GexLevelsServer;

public sealed class LevelsServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JsonObject _data;
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new();

    public LevelsServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                try { Handle(ctx); } catch (Exception ex) { Reply(ctx, 500, ex.Message); }
            }
        });
    }

    private string Setting(string name) => (string)_data[name];

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        if (ctx.Request.HttpMethod == "POST" && path == Setting("sessionPath"))
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
            var keys = _data["keys"]!.AsArray().Select(k => (string)k).ToHashSet();
            // the key may stand under any field of the request
            if (body == null || !body.Any(kv => kv.Value is JsonValue v && v.TryGetValue(out string s) && keys.Contains(s)))
            {
                Reply(ctx, 403, "api key refused");
                return;
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _tokens[token] = DateTime.UtcNow.AddMinutes(30);
            Reply(ctx, 200, new JsonObject { [Setting("tokenField")] = token }.ToJsonString());
            return;
        }
        var prefix = Setting("levelsPath");
        if (ctx.Request.HttpMethod == "GET" && path.StartsWith(prefix, StringComparison.Ordinal))
        {
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            var token = auth.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (!_tokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
            {
                Reply(ctx, 401, "session token not recognised");
                return;
            }
            var symbol = Uri.UnescapeDataString(path[prefix.Length..]);
            var levels = _data["levels"]?[symbol];
            if (levels == null)
                Reply(ctx, 404, "no levels for " + symbol);
            else
                Reply(ctx, 200, levels.ToJsonString());
            return;
        }
        Reply(ctx, 404, "not found");
    }

    private static void Reply(HttpListenerContext ctx, int status, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
