/*
 * Compiles user-written C# indicator scripts from a storage folder under the application data
 * directory into collectible assemblies, and keeps one StrategyInfo per script path, including
 * failed ones with their error messages. Initialize creates the folder (writing templates only on
 * first creation) and loads every matching file. It then starts a FileSystemWatcher whose events
 * either debounce through Schedule into LoadIndicator or remove entries through UnloadIndicator.
 * Each load replaces the previous entry for the same path and unloads its load context. Callers
 * see changes through handlers registered with AddChangedHandler and the counter from
 * GetChangeCount, both driven by NotifyChanged; CreateInstance later builds indicator objects with
 * saved inputs and optional numeric overrides applied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using Flow.Terminal;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Selvolor.Indicators;

namespace Charting;

public sealed partial class IndicatorCache : IDisposable
{
    /// <summary>
    /// Parsed as its own syntax tree beside each script, so scripts can use these namespaces and
    /// the static Ta members without writing any using directives.
    /// </summary>
    const string _using = "global using System; global using System.Linq; global using System.Collections.Generic; global using Selvolor.Indicators; global using static Selvolor.Indicators.Ta;";

    private readonly AppSettings _settings;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by full script path, case-insensitively, and guarded by _lock; it holds failed loads
    /// as well as compiled ones.
    /// </summary>
    private readonly Dictionary<string, StrategyInfo> _scripts = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher _watcher;

    static List<Microsoft.CodeAnalysis.MetadataReference> _refs;
    /// <summary>
    /// Incremented atomically by NotifyChanged; readers compare successive values from
    /// GetChangeCount to tell that something changed.
    /// </summary>
    private int _version;
    private Action _changed;
    private bool _initialized;

    public static string GetStorageDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.d(), StringTable.wV());

    public void AddChangedHandler(Action handler)
    {
        Action current = _changed, prior;
        do
        {
            prior = current;
            // Lock-free add: if another thread replaced _changed between the read and the
            // exchange, CompareExchange returns the newer delegate and the loop retries with it.
            current = Interlocked.CompareExchange(ref _changed, (Action)Delegate.Combine(prior, handler), prior);
        } while (!ReferenceEquals(current, prior));
    }

    public void RemoveChangedHandler(Action handler)
    {
        Action current = _changed, prior;
        do
        {
            prior = current;
            // Same compare-and-swap retry as AddChangedHandler; Delegate.Remove leaves the list
            // unchanged if the handler was never added.
            current = Interlocked.CompareExchange(ref _changed, (Action)Delegate.Remove(prior, handler), prior);
        } while (!ReferenceEquals(current, prior));
    }

    public bool IsInitialized() => _initialized;

    public int GetChangeCount() => _version;

    public IndicatorCache(AppSettings settings) => _settings = settings;

    public IReadOnlyList<StrategyInfo> GetIndicators()
    {
        // Returns a copy taken under the lock and sorted by short name, so callers can enumerate
        // it while watcher callbacks keep loading scripts.
        lock (_lock) return [.. _scripts.Values.OrderBy(x => x.GetShortName())];
    }

    public void Initialize()
    {
        // Existence is checked before CreateDirectory so that default templates are written only
        // when the folder is new.
        bool createDirectory = !Directory.Exists(GetStorageDirectory());
        Directory.CreateDirectory(GetStorageDirectory());

        if (createDirectory)
        {
            ReportTemplates.WriteTemplates(GetStorageDirectory(), _settings); //create default
        }

        // Runs on every start and copies a seed file next to the executable into the storage
        // folder only when no settings file exists there yet.
        CopySeedSettings();

        // Initial loads pass enable false so no change notification fires per file; a single
        // NotifyChanged follows once the watcher is set up.
        foreach (string path in Directory.GetFiles(GetStorageDirectory(), StringTable.wv())) LoadIndicator(path, false);

        _watcher = new FileSystemWatcher(GetStorageDirectory(), StringTable.wv())
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            EnableRaisingEvents = true,
        };
        _watcher.Changed += OnFsChanged;
        _watcher.Created += OnFsChanged;
        _watcher.Renamed += OnFsRenamed;
        _watcher.Deleted += OnFsDeleted;

        NotifyChanged();
        _initialized = true;
    }

    private readonly Dictionary<string, CancellationTokenSource> _debounce = new();

    /// <summary>Coalesce a burst of FS events for one path (editors rewrite in
    /// stages) into a single reload ~300ms after the last write.</summary>
    private void Schedule(string path)
    {
        lock (_debounce)
        {
            // A newer event for the same path cancels the pending delay, so only the last event of
            // a burst survives to trigger a reload.
            if (_debounce.TryGetValue(path, out CancellationTokenSource prior)) prior.Cancel();

            CancellationTokenSource source = new();
            _debounce[path] = source;
            Task.Delay(300, source.Token).ContinueWith(t =>
            {
                // Runs on a thread-pool thread alongside watcher callbacks; LoadIndicator takes
                // _lock around the shared dictionary.
                if (!t.IsCanceled) LoadIndicator(path);
            }, TaskScheduler.Default);
        }
    }

    public void UnloadIndicator(string path)
    {
        lock (_lock)
        {
            // Unloading the collectible context lets its assembly be collected once nothing
            // created from it is still referenced.
            if (_scripts.Remove(path, out StrategyInfo gone)) gone.loadContext?.Unload();
        }
        NotifyChanged();
    }

    public bool IsIndicatorEnabled(string aa) => _settings.IndicatorsEnabled.Contains(aa, StringComparer.OrdinalIgnoreCase);

    /// <summary>Enable/disable a script and persist the choice in the settings.</summary>
    public void SetIndicatorEnabled(string path, bool enabled)
    {
        // Removing every case-insensitive match before adding keeps at most one entry per path,
        // even if the list held duplicates.
        _settings.IndicatorsEnabled.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));

        if (enabled) _settings.IndicatorsEnabled.Add(path);

        // A failed save is ignored; the in-memory setting still changes and listeners are still
        // notified.
        try { _settings.Save(); } catch { }

        NotifyChanged();
    }

    public string GetIndicatorInput(string path, string key) =>
        _settings.IndicatorInputs.TryGetValue(path, out Dictionary<string, string> inputs) &&
        inputs.TryGetValue(key, out string value) ? value : null;
    public void SetIndicatorInput(string path, string key, string value)
    {
        if (!_settings.IndicatorInputs.TryGetValue(path, out Dictionary<string, string> inputs))
            _settings.IndicatorInputs[path] = inputs = new Dictionary<string, string>();

        // Stores the raw string in memory only; CreateInstance parses it later according to the
        // member's type.
        inputs[key] = value;
        NotifyChanged();
    }

    public void NotifyChanged()
    {
        Interlocked.Increment(ref _version);
        _changed?.Invoke();
    }

    public StrategyInfo LoadIndicator(string path, bool enable = true)
    {
        // Every outcome ends in Fail, which stores the entry; a failed entry carries its messages
        // in its tags and has a null StrategyType.
        StrategyInfo charge = new();
        charge.SetName(path);

        string source;
        // An unreadable file still becomes an entry, with the exception message as its tag.
        try { source = ReadAllTextShared(path); }
        catch (Exception error) { charge.GetTags().Add(error.Message); return Fail(charge, enable); }

        SyntaxTree[] trees =
        [
            CSharpSyntaxTree.ParseText(_using, new CSharpParseOptions(LanguageVersion.Latest), StringTable.E()),
            CSharpSyntaxTree.ParseText(source, new CSharpParseOptions(LanguageVersion.Latest), Path.GetFileName(path)),
        ];

        // The GUID suffix gives each compile a distinct assembly name, so a reload never clashes
        // with the still-loaded earlier assembly.
        CSharpCompilation compilation = CSharpCompilation.Create(
            StringTable.ww() + Guid.NewGuid().ToString(StringTable.wX()),
            trees,
            GetCompileReferences(),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));

        using MemoryStream stream = new();
        EmitResult result = compilation.Emit(stream);
        if (!result.Success)
        {
            foreach (Diagnostic diagnostic in result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(20))
            {
                FileLinePositionSpan location = diagnostic.Location.GetLineSpan();
                charge.GetTags().Add(StringTable.wx() + (location.StartLinePosition.Line + 1) + StringTable.mL() +
                    diagnostic.GetMessage(CultureInfo.InvariantCulture));
            }
            return Fail(charge, enable);
        }
        stream.Position = 0;

        // Collectible so that a later reload, rename or delete can unload it.
        AssemblyLoadContext context = new(charge.GetShortName(), isCollectible: true);
        Type type = context.LoadFromStream(stream)
            .GetTypes()
            .FirstOrDefault(t => typeof(Indicator).IsAssignableFrom(t) && !t.IsAbstract);
        if (type == null)
        {
            charge.GetTags().Add(StringTable.wY());
            context.Unload();
            return Fail(charge, enable);
        }

        charge.loadContext = context;
        charge.StrategyType = type;

        try
        {
            // A throwaway instance supplies the display name and each input's default value.
            Indicator probe = (Indicator)Activator.CreateInstance(type);
            charge.SetDescription(probe.Name);

            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                InputAttribute attribute = member.GetCustomAttribute<InputAttribute>();
                if (attribute == null) continue;

                (Type ValueType, object Value) = member switch
                {
                    FieldInfo field => (field.FieldType, field.GetValue(probe)),
                    PropertyInfo property when property.CanWrite => (property.PropertyType, property.GetValue(probe)),
                    _ => (null, null),
                };

                // Only int, double, bool, string and enum inputs are exposed; read-only properties
                // were already mapped to null above and are skipped here too.
                if (ValueType == null || (ValueType != typeof(int) && ValueType != typeof(double) &&
                    ValueType != typeof(bool) && ValueType != typeof(string) && !ValueType.IsEnum)) continue;

                charge.Parameters.Add((member.Name, attribute.Label ?? member.Name, ValueType, Value));
            }
        }
        catch (Exception ex)
        {
            // A constructor or reflection failure keeps the context attached but clears
            // StrategyType, so CreateInstance will report this tag as the error.
            charge.GetTags().Add(StringTable.wy() + ex.Message);
            charge.StrategyType = null;
        }

        return Fail(charge, enable);
    }

    private StrategyInfo Fail(StrategyInfo charge, bool enable)
    {
        lock (_lock)
        {
            // Replaces any earlier entry for the same path, unloading its context first.
            if (_scripts.TryGetValue(charge.GetName(), out StrategyInfo prior)) prior.loadContext?.Unload();

            _scripts[charge.GetName()] = charge;
        }

        if (enable) NotifyChanged();

        return charge;
    }

    // The user's editor writes with a shared stream; a brief read retry avoids
    // a spurious compile error mid-save.
    private static string ReadAllTextShared(string path)
    {
        // Up to five attempts, sleeping 60 ms after each IOException; the final open outside the
        // loop lets its exception reach the caller.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try { using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using StreamReader reader = new(stream); return reader.ReadToEnd(); }
            catch (IOException) when (attempt < 5) { Thread.Sleep(60); }
        }
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader sr = new(fs);
        return sr.ReadToEnd();
    }

    internal Indicator CreateInstance(StrategyInfo s, out string compileError, IReadOnlyDictionary<string, double> overrides = null)
    {
        compileError = null;
        if (s.StrategyType == null)
        {
            // For a failed script, the first stored message becomes the error text.
            compileError = s.GetTags().FirstOrDefault() ?? StringTable.XB();
            return null;
        }

        Indicator instance;
        try { instance = (Indicator)Activator.CreateInstance(s.StrategyType); }
        catch (Exception ex) { compileError = ex.InnerException?.Message ?? ex.Message; return null; }

        foreach ((string Member, string _, Type ValueType, _) in s.Parameters)
        {
            // Saved inputs are looked up by the script's short name. Non-string, non-bool,
            // non-enum values parse as invariant doubles first: "14.6" for an int member becomes
            // 14.6, then 15 through Convert.ChangeType. A value that fails to parse is skipped
            // silently.
            string value = GetIndicatorInput(s.GetShortName(), Member);
            if (value == null) continue;

            try
            {
                object converted = ValueType == typeof(string) ? value :
                    ValueType == typeof(bool) ? bool.Parse(value) :
                    ValueType.IsEnum ? Enum.Parse(ValueType, value, ignoreCase: true) :
                    Convert.ChangeType(double.Parse(value, CultureInfo.InvariantCulture), ValueType,
                        CultureInfo.InvariantCulture);

                MemberInfo info = s.StrategyType.GetMember(Member)[0];
                if (info is FieldInfo field) field.SetValue(instance, converted);
                else if (info is PropertyInfo property) property.SetValue(instance, converted);
            }
            catch { }
        }

        if (overrides != null)
        {
            // Overrides apply after saved inputs, so they take precedence. Int members are rounded
            // first using Math.Round's default to-even rule, so 2.5 becomes 2; bool members are
            // true for any non-zero value.
            foreach ((string member, double value) in overrides)
            {
                try
                {
                    MemberInfo info = s.StrategyType.GetMember(member).FirstOrDefault();
                    Type memberType = (info as FieldInfo)?.FieldType ?? (info as PropertyInfo)?.PropertyType;
                    if (memberType == null) continue;

                    object converted = memberType == typeof(bool) ? value != 0 :
                        Convert.ChangeType(memberType == typeof(int) ? Math.Round(value) : value,
                            memberType, CultureInfo.InvariantCulture);

                    if (info is FieldInfo field) field.SetValue(instance, converted);
                    else if (info is PropertyInfo property) property.SetValue(instance, converted);
                }
                catch { }
            }
        }

        return instance;
    }

    private static void CopyOutput(Indicator instance, IndicatorOutput output)
    {
        output.Name = instance.Name;
        output.Overlay = instance.Overlay;
        // Keeps the pane height between 40 and 400: 500 becomes 400, and 10 becomes 40.
        output.PaneHeight = Math.Clamp(instance.PaneHeight, 40, 400);
        output.PaneMin = instance.PaneMin;
        output.PaneMax = instance.PaneMax;
    }

    public string SaveSource(string name, bool alternateTemplate = false)
    {
        // Keeps only letters, digits and underscores, so "My RSI 2" becomes "MyRSI2"; an empty
        // result or one starting with a digit gets a prefix.
        string safe = new(name.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (safe.Length == 0 || char.IsDigit(safe[0])) safe = StringTable.Xc() + safe;

        string path = Path.Combine(GetStorageDirectory(), safe + StringTable.wP());
        // While the file exists, a counter from 2 is appended (MyRSI22, then MyRSI23); the class
        // name is taken from the final file name so the two match.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(GetStorageDirectory(), safe + n + StringTable.wP());

        string className = Path.GetFileNameWithoutExtension(path);
        string template = alternateTemplate
            ? DefaultFileWriter.FormatTemplate(className, name)
            : ReportTemplates.BuildMessage(className, name);
        File.WriteAllText(path, template);

        return path;
    }

    public static string GetSettingsFilePath() =>
        Path.Combine(GetStorageDirectory(), StringTable.XD());

    public static void CopySeedSettings()
    {
        // Any copy error is swallowed, so a missing or locked seed file does not stop Initialize.
        try
        {
            string BOUND = Path.Combine(AppContext.BaseDirectory, StringTable.Xd());
            if (File.Exists(BOUND) && !File.Exists(GetSettingsFilePath())) File.Copy(BOUND, GetSettingsFilePath(), overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Stops file events only; loaded scripts and their contexts stay in the dictionary.
    /// </summary>
    public void Dispose() => _watcher?.Dispose();

    // ---- fs events ----
    private void OnFsChanged(object sender, FileSystemEventArgs e) => Schedule(e.FullPath);
    /// <summary>
    /// A rename drops the old path's entry immediately and schedules a debounced load under the new
    /// path.
    /// </summary>
    private void OnFsRenamed(object sender, RenamedEventArgs e) { UnloadIndicator(e.OldFullPath); Schedule(e.FullPath); }
    /// <summary>
    /// Deletes unload at once, without the debounce delay.
    /// </summary>
    private void OnFsDeleted(object sender, FileSystemEventArgs e) => UnloadIndicator(e.FullPath);
}
