// Stand-in for the licence service behind `cgd` (activation page and deactivation of a licence key).
// The real service is an outside server that is not part of this project; this stand-in always refuses:
// no key is ever activated, `a` gives no activation URL and `B` deactivates nothing.
using System.Threading.Tasks;

namespace Charting;

internal static class cgd
{
    /// <summary>Activation URL for the key, or null when the service refuses (always).</summary>
    public static Task<string?> a(string? key) => Task.FromResult<string?>(null);

    /// <summary>Deactivates the key on the service; refused, so it reports false.</summary>
    public static Task<bool> B(string? key) => Task.FromResult(false);
}
