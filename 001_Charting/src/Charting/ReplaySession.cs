using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using App.Resources;
using Flow.Protocol;

namespace Charting;

/// <summary>
/// A tick recording: one file per symbol and day in the recordings folder, named
/// "symbol_yyyyMMdd.rec", of fixed 33-byte records (time ms, price, size, side, time received ms).
/// </summary>
public sealed class Document
{
    public const int RecordSize = 33;
    internal const string Extension = ".rec";

    private readonly string path;
    private readonly string symbol;
    private readonly DateTime start;
    private readonly long size;

    private Document(string file)
    {
        path = file;
        string name = Path.GetFileNameWithoutExtension(file);
        int cut = name.LastIndexOf('_');
        symbol = cut > 0 ? name[..cut] : name;
        size = new FileInfo(file).Length;
        start = size >= RecordSize ? DateTimeOffset.FromUnixTimeMilliseconds(ReadTicks().First().Ts).LocalDateTime
            : File.GetCreationTime(file);
    }

    public static string GetFolder() => Path.Combine(BackupArchive.GetDataFolder(), nameof(Document));

    /// <summary>The recordings of a folder (null: the default one), oldest first.</summary>
    public static List<Document> ListRecordings(string folder)
    {
        folder ??= GetFolder();
        if (!Directory.Exists(folder)) return new List<Document>();
        return Directory.GetFiles(folder, "*" + Extension).Select(f => new Document(f)).OrderBy(d => d.start).ToList();
    }

    public string GetSymbol() => symbol;
    public string GetName() => Path.GetFileNameWithoutExtension(path);
    public DateTime GetStartTime() => start;
    public long GetSize() => size;
    public string GetPath() => path;

    public IEnumerable<TradeTick> ReadTicks()
    {
        using var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        long count = reader.BaseStream.Length / RecordSize;
        for (long n = 0; n < count; n++)
        {
            long ts = reader.ReadInt64();
            double px = reader.ReadDouble(), qty = reader.ReadDouble();
            int side = reader.ReadSByte();
            reader.ReadInt64();
            yield return new TradeTick(symbol, ts, px, qty, side);
        }
    }

    /// <summary>Appends one trade to the recording of its symbol and day.</summary>
    public static void Record(TradeTick t, string folder = null)
    {
        folder ??= GetFolder();
        Directory.CreateDirectory(folder);
        string day = DateTimeOffset.FromUnixTimeMilliseconds(t.Ts).UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string file = Path.Combine(folder, string.Concat(t.Sym.Split(Path.GetInvalidFileNameChars())) + "_" + day + Extension);
        using var writer = new BinaryWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read));
        writer.Write(t.Ts);
        writer.Write(t.Px);
        writer.Write(t.Qty);
        writer.Write((sbyte)Math.Sign(t.Side));
        writer.Write(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
}

/// <summary>
/// Plays a recording into the account state under its own symbol (the recorded symbol plus a
/// suffix), so a chart can follow it beside the live one. The clock moves at the chosen speed.
/// </summary>
public sealed class ReplaySession : IDisposable
{
    private readonly AccountState state;
    private readonly Timer timer;
    private readonly object gate = new();
    private TradeTick[] ticks = Array.Empty<TradeTick>();
    private string symbol = "";
    private int position;
    private long clock;
    private double speed = 1;
    private bool playing;
    private long lastWall;

    public ReplaySession(AccountState accountState)
    {
        state = accountState;
        timer = new Timer(_ => OnTimer(), null, 100, 100);
    }

    public static List<Document> ListRecordings(string folder) => Document.ListRecordings(folder);

    public void Load(Document recording)
    {
        TradeTick[] loaded = recording.ReadTicks().OrderBy(t => t.Ts).ToArray();
        lock (gate)
        {
            playing = false;
            lock (state.Sync) state.GetSymbols().Remove(symbol);
            ticks = loaded;
            symbol = recording.GetSymbol() + StringTable.PF();
            position = 0;
            clock = ticks.Length > 0 ? ticks[0].Ts : 0;
            lock (state.Sync) state.GetSymbols().Remove(symbol);
        }
        state.Apply(ContractSpecs.Sanitize(new SymbolInfo(recording.GetSymbol(), recording.GetSymbol(), "", 0, 0, "")) with { Sym = symbol });
    }

    public void Play() { lastWall = Environment.TickCount64; playing = ticks.Length > 0; }
    public void Pause() => playing = false;
    public void SetSpeed(double x) => speed = x > 0 ? x : 1;

    /// <summary>Moves the replay clock forward by seconds, feeding the trades it passes.</summary>
    public void Skip(double seconds) => Advance((long)(seconds * 1000));

    /// <summary>Moves the replay clock forward by ms of recorded time and applies the trades up to it.</summary>
    public void Advance(long ms)
    {
        var due = new List<TradeTick>();
        lock (gate)
        {
            clock += ms;
            while (position < ticks.Length && ticks[position].Ts <= clock)
                due.Add(ticks[position++] with { Sym = symbol });
            if (position >= ticks.Length) playing = false;
        }
        // Applied outside the gate: the state raises its change event, whose handlers may wait on the UI.
        foreach (TradeTick t in due) state.Apply(t);
    }

    private void OnTimer()
    {
        if (!playing) return;
        long now = Environment.TickCount64;
        long elapsed = now - lastWall;
        lastWall = now;
        Advance((long)(elapsed * speed));
    }

    public string GetSymbol() => symbol;
    public int GetPosition() => position;
    public int GetTotalCount() => ticks.Length;
    public long GetCurrentTime() => clock;
    public bool IsPlaying() => playing;

    public void Dispose()
    {
        playing = false;
        timer.Dispose();
    }
}
