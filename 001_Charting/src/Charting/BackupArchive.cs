/*
 * Packs the application's data folder into a zip archive and unpacks one back into it.
 * CreateBackup writes the files in Paths, an optional extra file and, when asked, the asset folder
 * under a prefix. RestoreBackup first copies the current files to a timestamped folder, then
 * extracts entries that resolve inside the data folder. It leaves existing asset files alone
 * except one list file, which it merges. Both return how many entries they wrote.
 */
using System.IO.Compression;
using App.Resources;

namespace Charting;

public static class BackupArchive
{
    public static string GetDataFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.d());
    public static int CreateBackup(string path, bool includeAssets, bool includeCrashLog)
    {
        // ZipArchiveMode.Create fails on a file that already exists, so an old archive is removed
        // first.
        if (File.Exists(path)) File.Delete(path);
        int count = 0;
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The files in Paths, plus the extra file when includeCrashLog is set; files that do not
        // exist are skipped and not counted.
        foreach (string name in Paths.Concat(includeCrashLog ? new[] { StringTable.PU() } : Array.Empty<string>()))
        {
            string file = Path.Combine(GetDataFolder(), name);
            if (File.Exists(file)) { archive.CreateEntryFromFile(file, name); count++; }
        }
        string assets = Path.Combine(GetDataFolder(), StringTable.ch());
        if (includeAssets && Directory.Exists(assets))
            foreach (string file in Directory.GetFiles(assets, StringTable.pj(), SearchOption.AllDirectories))
            {
                // Asset entries go under the pK() prefix with forward slashes, which is the prefix
                // RestoreBackup uses to recognise them.
                archive.CreateEntryFromFile(file, StringTable.pK() + Path.GetRelativePath(assets, file).Replace('\\', '/')); count++;
            }
        return count;
    }
    public static (int Count, string Backup) RestoreBackup(string path)
    {
        using ZipArchive archive = ZipFile.OpenRead(path);
        // An archive without the first entry of Paths is rejected before anything on disk changes.
        if (archive.Entries.All(input => input.FullName != StringTable.aJ())) throw new InvalidDataException(StringTable.pk());
        string backup = Path.Combine(GetDataFolder(), StringTable.pL() + DateTime.Now.ToString(StringTable.pl()));
        Directory.CreateDirectory(backup);
        foreach (string name in Paths.Append(StringTable.PU())) if (File.Exists(Path.Combine(GetDataFolder(), name))) File.Copy(Path.Combine(GetDataFolder(), name), Path.Combine(backup, name), true);
        int count = 0;
        // The trailing separator makes the prefix test exact: with root C:\Data\, an entry
        // resolving to C:\DataX\f, or climbing out through ../, is skipped.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(GetDataFolder())) + Path.DirectorySeparatorChar;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries have an empty Name and produce nothing.
            if (entry.Name.Length == 0) continue;
            string target = Path.GetFullPath(Path.Combine(GetDataFolder(), entry.FullName.Replace('\\', '/')));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            if (entry.FullName.StartsWith(StringTable.pK()) && File.Exists(target))
            {
                if (target.EndsWith(StringTable.cI(), StringComparison.OrdinalIgnoreCase))
                {
                    // Only append entries not already present
                    File.Copy(target, Path.Combine(backup, StringTable.cI()), true);
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        var existing = File.ReadAllLines(target).ToHashSet();
                        // Only lines of the archived list missing from the current file are added:
                        // current {A,B} and archived {B,C} appends C.
                        var toAppend = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(name => !existing.Contains(name));
                        File.AppendAllLines(target, toAppend);
                        count++;
                    }
                }
                // Existing asset files are never overwritten
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, true); count++;
        }
        return (count, backup);
    }
    private static readonly string[] Paths = [StringTable.aJ(), StringTable.pM(), StringTable.PR()];
}
