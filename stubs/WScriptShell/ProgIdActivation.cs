// Stand-in for COM activation by ProgID, which Mono lacks (its Type.GetTypeFromProgID throws "Unmanaged
// activation is not supported"). Compiled into the setup program, this class stands before System.Type in
// namespace FenmeTia, so Program.Shortcut's `Type.GetTypeFromProgID("WScript.Shell")` reaches it: the system's
// lookup first (real COM on Windows), else the managed class of this assembly that carries that [ProgId].
using System.Reflection;
using System.Runtime.InteropServices;

namespace FenmeTia;

internal static class Type
{
    public static System.Type? GetTypeFromProgID(string progID)
    {
        try { return System.Type.GetTypeFromProgID(progID); }
        catch (NotImplementedException)
        {
            return typeof(Type).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progID);
        }
    }
}
