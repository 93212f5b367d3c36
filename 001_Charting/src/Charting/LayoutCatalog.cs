/*
 * Supplies the fixed catalog of views and the ready-made workspace layouts built from the tab tree
 * types. ViewGroups and ViewTitles list view names drawn from StringTable. NormalizeView and
 * ResolveViewName translate a handful of view names and pass the rest through. LayoutFactories
 * pairs a layout name with a method that builds its tree, and every factory builds a new WsLayout
 * on each call, so callers can change a returned tree without touching any other layout.
 */
using App.Resources;
using Flow.Terminal;

namespace Charting;

/// Prebuilt layouts and the view catalog.
public static class LayoutCatalog
{
    /// <summary>
    /// Each entry pairs a group label with the view names filed under it, kept in array order.
    /// </summary>
    public static readonly (string Group, string[] Views)[] ViewGroups =
    {
        (StringTable.rq(), new[] { StringTable.rm() }),
        (StringTable.rR(), new[] { StringTable.ra(), StringTable.dR(), StringTable.rh(), StringTable.rI(), StringTable.rH(), StringTable.rB() }),
        (StringTable.du(), new[] { StringTable.RW(), StringTable.rJ(), StringTable.rj(), StringTable.rK() }),
        (StringTable.rr(), new[] { StringTable.rp(), StringTable.rQ(), StringTable.rS() }),
        (StringTable.rs(), new[] { StringTable.rT(), StringTable.rt(), StringTable.Gz() }),
        (StringTable.rU(), new[] { StringTable.rk(), StringTable.ru(), StringTable.rL(), StringTable.rM() }),
        (StringTable.dW(), new[] { StringTable.rV() }),
        (StringTable.rb(), new[] { StringTable.RZ(), StringTable.ri(), StringTable.Fm(), StringTable.rl() }),
        (StringTable.rN(), new[] { StringTable.rn(), StringTable.rO(), StringTable.Ry(), StringTable.ro(), StringTable.Rz() }),
        (StringTable.rv(), new[] { StringTable.rA() }),
    };
    /// <summary>
    /// Maps six view names to title strings; DropUnknownViews also accepts any key here as a known
    /// view, and FindKeyByValue searches this map in reverse.
    /// </summary>
    public static readonly Dictionary<string, string> ViewTitles = new()
    {
        [StringTable.dR()] = StringTable.dr(), [StringTable.ra()] = StringTable.dT(), [StringTable.rh()] = StringTable.du(),
        [StringTable.rI()] = StringTable.dW(), [StringTable.rH()] = StringTable.dx(), [StringTable.rB()] = StringTable.dZ(),
    };

    /// <summary>
    /// Pairs each layout name with the method that builds it; calling Make returns a fresh tree
    /// each time.
    /// </summary>
    public static readonly (string Name, Func<WsLayout> Make)[] LayoutFactories =
    {
        (StringTable.MG(), CreateQuadGrid),
        (StringTable.Nf(), CreateSinglePanel),
        (StringTable.rN(), CreateQuadrants),
        (StringTable.rP(), CreateSixPanel),
        (StringTable.dT(), CreateWideSplit),
    };

    /// <summary>
    /// The five listed views map to fixed replacements; any other view is lowercased with the
    /// invariant culture, so the result does not depend on the current locale. The comparisons are
    /// ordinal and case-sensitive, so a differently cased spelling of one of the five falls through
    /// to the lowercasing branch.
    /// </summary>
    public static string NormalizeView(string view)
    {
        if (view == StringTable.RZ()) return StringTable.rb();
        if (view == StringTable.Rz()) return StringTable.rC();
        if (view == StringTable.rA()) return StringTable.rc();
        if (view == StringTable.ra()) return StringTable.rD();
        if (view == StringTable.rB()) return StringTable.rd();
        return view.ToLowerInvariant();
    }

    /// <summary>
    /// Unlike NormalizeView, this checks six views and returns any other input unchanged, without
    /// changing its case.
    /// </summary>
    public static string ResolveViewName(string view)
    {
        if (view == StringTable.RZ()) return StringTable.rE();
        if (view == StringTable.Rz()) return StringTable.re();
        if (view == StringTable.rA()) return StringTable.rF();
        if (view == StringTable.ra()) return StringTable.rf();
        if (view == StringTable.rB()) return StringTable.rG();
        if (view == StringTable.Ry()) return StringTable.rg();
        return view;
    }

    /// <summary>
    /// Returns the first key whose title equals value; if none matches, FirstOrDefault yields a
    /// default pair, so the result is null.
    /// </summary>
    public static string FindKeyByValue(string value) =>
        ViewTitles.FirstOrDefault(kv => kv.Value == value).Key;

    /// <summary>
    /// Builds a tab with the shared default symbol and window used by most tabs in the layouts
    /// below.
    /// </summary>
    private static WsTab Tab(string view) => WsTab.Of(view, StringTable.E(), StringTable.Rw());

    /// <summary>
    /// Row puts its children side by side and gives the ratio to the left child. Here the left
    /// panel gets 55 percent of the width, and the right side is stacked into two panels of equal
    /// height, each holding two tabs.
    /// </summary>
    public static WsLayout CreateWideSplit() => new()
    {
        Name = StringTable.dT(),
        Root = WsNode.Row(0.55, WsNode.Panel(Tab(StringTable.ra()), Tab(StringTable.rH())),
            WsNode.Col(0.5, WsNode.Panel(Tab(StringTable.dR()), Tab(StringTable.rh())),
                            WsNode.Panel(Tab(StringTable.rI()), Tab(StringTable.rB()))))
    };

    public static WsLayout CreateSinglePanel() => new()
    {
        Name = StringTable.Nf(),
        Root = WsNode.Panel(Tab(StringTable.rm()))
    };

    /// <summary>
    /// The top and bottom rows each get half the height and are split in half across. Three tabs
    /// here are built through WsTab.Of with a different window argument instead of Tab.
    /// </summary>
    public static WsLayout CreateQuadrants() => new()
    {
        Name = StringTable.rN(),
        Root = WsNode.Col(0.5,
            WsNode.Row(0.5,
                WsNode.Panel(WsTab.Of(StringTable.rn(), StringTable.E(), StringTable.gm()), WsTab.Of(StringTable.Rz(), StringTable.E(), StringTable.gm())),
                WsNode.Panel(Tab(StringTable.rO()), WsTab.Of(StringTable.Ry(), StringTable.E(), StringTable.gm()))),
            WsNode.Row(0.5,
                WsNode.Panel(Tab(StringTable.ro()), Tab(StringTable.Ry())),
                WsNode.Panel(Tab(StringTable.rA()))))
    };

    /// <summary>
    /// The left part takes 64 percent of the width and is stacked 58/42, with its lower part split
    /// again into two equal side-by-side panels. The right 36 percent holds two stacked single-tab
    /// panels.
    /// </summary>
    public static WsLayout CreateQuadGrid() => new()
    {
        Name = StringTable.MG(),
        Root = WsNode.Row(0.64,
            WsNode.Col(0.58, WsNode.Panel(Tab(StringTable.ri()), Tab(StringTable.Fm()), Tab(StringTable.RZ())),
                WsNode.Row(0.5, WsNode.Panel(Tab(StringTable.RW()), Tab(StringTable.rJ()), Tab(StringTable.rj()), Tab(StringTable.rK())),
                    WsNode.Panel(Tab(StringTable.rk()), Tab(StringTable.rL()), Tab(StringTable.rA())))),
            WsNode.Col(0.5, WsNode.Panel(Tab(StringTable.rl())), WsNode.Panel(Tab(StringTable.rM())))),
    };

    /// <summary>
    /// Each half-height row gives its first panel 0.333 of the width and splits the rest in half,
    /// so each of the three panels ends up near one third (0.667 × 0.5 ≈ 0.333).
    /// </summary>
    public static WsLayout CreateSixPanel() => new()
    {
        Name = StringTable.rP(),
        Root = WsNode.Col(0.5,
            WsNode.Row(0.333, WsNode.Panel(Tab(StringTable.RW())),
                WsNode.Row(0.5, WsNode.Panel(Tab(StringTable.rJ())), WsNode.Panel(Tab(StringTable.rj())))),
            WsNode.Row(0.333, WsNode.Panel(Tab(StringTable.rK())),
                WsNode.Row(0.5, WsNode.Panel(Tab(StringTable.rp())), WsNode.Panel(Tab(StringTable.rQ()))))),
    };

    /// <summary>
    /// Builds new instances on every call, so the returned layouts share no nodes or tabs with each
    /// other or with earlier calls.
    /// </summary>
    public static List<WsLayout> AllLayouts() => new()
    {
        CreateQuadGrid(),
        CreateSinglePanel(),
        CreateQuadrants(),
        CreateWideSplit(),
    };
}
