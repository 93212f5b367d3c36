/*
 * Turns a sound name and a 0–100 volume into WAV bytes and plays them, swallowing every error.
 * Play maps each name to silence, a beep, a synthesized tone or a gain-scaled copy of a custom
 * file. It caches the bytes per name, volume and file, so each sound is built once. On Windows the
 * cached array goes to PlaySound from memory. Elsewhere PlayFile writes it once to a hash-named
 * temp file, and Run starts an external player on that file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using App.Resources;

namespace Charting;

/// Plays notification sounds: generated tones or a custom WAV file, cached per sound and volume.
/// Windows plays the cached bytes from memory; other platforms play a cached temp file
/// through an external player.
public static class SoundPlayer
{
    private const uint SndAsync = 1, SndNoDefault = 2, SndMemory = 4;
    /// <summary>
    /// Keeps the array last handed to asynchronous PlaySound referenced while playback may still
    /// read it.
    /// </summary>
    private static byte[]? playing;
    [DllImport("winmm.dll", SetLastError = true)] // returns BOOL: nonzero on success
    private static extern bool PlaySound(byte[] data, nint module, uint flags);
    [DllImport("user32.dll")] private static extern bool MessageBeep(uint type);

    public static readonly string[] SoundNames = [StringTable.ba(), StringTable.ne(), StringTable.pQ(), StringTable.pq(), StringTable.pR(), StringTable.pm(), StringTable.pN(), StringTable.t()];
    public static void Play(string? name, int volume, string? customFile = null)
    {
        try
        {
            if (name == StringTable.t()) return;
            if (name == StringTable.pm()) { Beep(); return; }
            // The file path enters the key only for the custom sound, so other names cache one
            // entry per volume.
            var key = (name, volume, name == StringTable.pN() ? customFile ?? StringTable.E() : StringTable.E());
            if (!Cache.TryGetValue(key!, out byte[]? bytes))
            {
                bytes = name == StringTable.pN() ? LoadCustom(customFile, volume) : SynthesizeTone(name, volume / 100d);
                // A blank or missing custom path falls back to a beep.
                if (bytes == null) { Beep(); return; }
                // Cached in a pinned copy, so the garbage collector never moves it while memory
                // playback reads it.
                var pinned = GC.AllocateUninitializedArray<byte>(bytes.Length, pinned: true);
                bytes.CopyTo(pinned, 0);
                Cache[key!] = bytes = pinned;
            }
            if (!OperatingSystem.IsWindows()) { PlayFile(bytes); return; }
            playing = bytes;
            PlaySound(playing, IntPtr.Zero, SndAsync | SndNoDefault | SndMemory); // async + no default sound + memory
        }
        catch { }
    }
    private static readonly Dictionary<(string, int, string), byte[]> Cache = new();
    private static void Beep()
    {
        if (OperatingSystem.IsWindows()) MessageBeep(0x40);
        else if (OperatingSystem.IsMacOS()) Run(StringTable.pn(), StringTable.pO());
    }
    private static void PlayFile(byte[] data)
    {
        // The file is named by the first 12 hex digits of the SHA-1 of its bytes, so identical
        // sounds reuse one temp file, written only if absent.
        string file = Path.Combine(Path.GetTempPath(), StringTable.po() + Convert.ToHexString(SHA1.HashData(data))[..12] + StringTable.pP());
        if (!File.Exists(file)) File.WriteAllBytes(file, data);
        Run(OperatingSystem.IsMacOS() ? StringTable.pn() : StringTable.pp(), file);
    }
    private static void Run(string program, string argument)
    {
        try
        {
            // ArgumentList passes the path as one argument without manual quoting; the player is
            // not awaited and its Process object is disposed at once.
            var info = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
            info.ArgumentList.Add(argument);
            Process.Start(info)?.Dispose();
        }
        catch { }
    }

    /// Distinct 16-bit PCM WAV tone. <paramref name="volume"/> is clamped to 0..1.
    public static byte[] SynthesizeTone(string? name, double volume)
    {
        (double, double, double, double)[] partials = name switch
        {
            var s when s == StringTable.ne() => new[] { (1760.0, 0.0, 0.35, 9.0) },
            var s when s == StringTable.pQ() => new[] { (660.0, 0.0, 0.45, 5.0), (990.0, 0.0, 0.45, 7.0) },
            var s when s == StringTable.pq() => new[] { (1046.5, 0.0, 0.12, 14.0), (1046.5, 0.16, 0.14, 14.0) },
            var s when s == StringTable.pR() => new[] { (880.0, 0.0, 1.0, 3.5), (1760.0, 0.0, 0.8, 5.0), (2640.0, 0.0, 0.5, 8.0) },
            _ => new[] { (880.0, 0.0, 0.5, 6.0), (1318.5, 0.13, 0.6, 5.0) }
        };
        // Each partial is (frequency Hz, start s, duration s, decay per second), and the buffer
        // spans the latest end plus 20 ms. For example, the default pair ends at 0.13+0.6 = 0.73
        // s, giving 0.75 × 44100 = 33075 samples.
        int length = (int)((partials.Max(n => n.Item2 + n.Item3) + .02) * 44100); double[] mix = new double[length];
        foreach (var (frequency, start, duration, decay) in partials)
        {
            int first = (int)(start * 44100), last = Math.Min(length, (int)((start + duration) * 44100));
            for (int i = first; i < last; i++)
            {
                double time = (i - first) / 44100d;
                // An exponentially decaying sine, ramped linearly over its first 4 ms to soften
                // each partial's onset.
                mix[i] += Math.Sin(2 * Math.PI * frequency * time) * Math.Exp(-decay * time) * Math.Min(1, time / 0.004);
            }
        }
        // Scales the loudest sample to 85% of full scale times volume; the 1e-9 floor avoids
        // dividing by zero on a silent mix.
        double peak = Math.Max(1e-9, mix.Max(Math.Abs));
        short[] pcm = new short[length];
        for (int i = 0; i < length; i++) pcm[i] = (short)Math.Clamp(mix[i] / peak * .85 * Math.Clamp(volume, 0, 1) * 32767, -32768, 32767);
        return ToWav(pcm, 44100);
    }
    private static byte[] ToWav(short[] samples, int rate)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Writes a 44-byte little-endian header for mono 16-bit PCM. The RIFF size is 36 plus the
        // data bytes, so 33075 samples give 66150 and 66186. The fmt fields are format 1, one
        // channel, the rate, a byte rate of rate×2, block align 2 and 16 bits.
        int size = samples.Length * 2;
        writer.Write("RIFF"u8.ToArray()); writer.Write(36 + size); writer.Write("WAVE"u8.ToArray()); writer.Write("fmt "u8.ToArray());
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8.ToArray()); writer.Write(size); foreach (short input in samples) writer.Write(input); return stream.ToArray();
    }
    private static byte[]? LoadCustom(string? path, int volume)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        byte[] data = File.ReadAllBytes(path);
        try
        {
            // Only data that looks like RIFF/WAVE is scaled; anything else is returned as read.
            if (data.Length > 44 && data[0] == 'R' && data[8] == 'W')
            {
                short format = 0, bits = 0;
                for (int offset = 12; offset + 8 <= data.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(data, offset, 4); int chunkSize = BitConverter.ToInt32(data, offset + 4);
                    // The chunk matched by pr() holds the format tag and bit depth 0 and 14 bytes
                    // into its body. Only 16-bit PCM data is rescaled, in place in the buffer just
                    // read.
                    if (id == StringTable.pr()) { format = BitConverter.ToInt16(data, offset + 8); bits = BitConverter.ToInt16(data, offset + 22); }
                    if (id == StringTable.pS() && format == 1 && bits == 16)
                    {
                        double gain = Math.Clamp(volume / 100d, 0, 1);
                        for (int i = offset + 8; i + 1 < Math.Min(data.Length, offset + 8 + chunkSize); i += 2)
                        {
                            short sample = (short)(BitConverter.ToInt16(data, i) * gain);
                            data[i] = (byte)(sample & 255); data[i + 1] = (byte)(sample >> 8 & 255);
                        }
                        break;
                    }
                    // Odd-sized chunks carry one pad byte, so size 17 advances 8+17+1 = 26 bytes.
                    offset += 8 + chunkSize + (chunkSize & 1);
                }
            }
        }
        catch { }
        return data;
    }
}
