// Stand-in for the Windows Script Host shell object (COM ProgID "WScript.Shell") that the setup program
// creates its shortcuts with; reached through ProgIdActivation.cs under Mono. Only the members the setup
// calls: CreateShortcut, and the shortcut's TargetPath, WorkingDirectory, IconLocation, Description, Save().
// Save writes a Shell Link (.lnk) file whose target, working folder, icon and description are held as
// strings (no item ID list or link info).
using System.Runtime.InteropServices;
using System.Text;

namespace WScriptShell;

[ComVisible(true), ProgId("WScript.Shell")]
internal sealed class WshShell
{
    public WshShortcut CreateShortcut(string pathLink) => new WshShortcut { FullName = pathLink };
}

internal sealed class WshShortcut
{
    public string FullName { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = ",0";
    public string Description { get; set; } = "";

    public void Save()
    {
        // "path,index": the icon file and the index of the icon inside it.
        var comma = IconLocation.LastIndexOf(',');
        var icon = comma < 0 ? IconLocation : IconLocation.Substring(0, comma);
        int.TryParse(comma < 0 ? "0" : IconLocation.Substring(comma + 1), out var iconIndex);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FullName))!);
        using var w = new BinaryWriter(File.Create(FullName));
        w.Write(0x4C);                                                   // header size
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x04 | 0x08 | 0x10 | 0x40 | 0x80);                       // name, relative path, working dir, icon, Unicode
        w.Write(new byte[4 + 24 + 4]);                                   // attributes, three times, file size
        w.Write(iconIndex);
        w.Write(1);                                                      // show normal
        w.Write(new byte[12]);                                           // hot key, reserved
        foreach (var s in new[] { Description, TargetPath, WorkingDirectory, icon })
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                                                      // terminal block
    }
}
