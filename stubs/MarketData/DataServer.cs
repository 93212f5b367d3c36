// Stand-in for the outside data services the terminal's analytics views read (statistics offices' price
// index series, positioning reports, fund filings, option chains, GEX levels): a small HTTP server on
// 127.0.0.1 that answers GET <path> with the file <folder>/<path>, or <folder>/<path>.json, of the folder it
// is given (the query is ignored). The terminal reaches it through FLOW_MARKETDATA_URL.
using System.Net;
using System.Text;

namespace MarketData;

public sealed class DataServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public DataServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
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
                try { Handle(ctx); } catch (Exception ex) { Reply(ctx, 500, "text/plain", ex.Message); }
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath).Trim('/');
        var file = Path.GetFullPath(Path.Combine(_folder, path));
        if (ctx.Request.HttpMethod != "GET" || !file.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            Reply(ctx, 400, "text/plain", "bad request");
            return;
        }
        if (!File.Exists(file)) file += ".json";
        if (!File.Exists(file))
        {
            Reply(ctx, 404, "text/plain", "no file for " + path);
            return;
        }
        var body = File.ReadAllText(file);
        Reply(ctx, 200, body.TrimStart().StartsWith('<') ? "application/xml" : "application/json", body);
    }

    private static void Reply(HttpListenerContext ctx, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
