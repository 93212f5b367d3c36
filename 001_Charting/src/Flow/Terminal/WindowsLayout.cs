/*
 * Models a workspace as a binary tree in which split nodes divide space between two children by a
 * ratio and leaf nodes hold a list of tabs with an active index. WsTab carries per-view settings,
 * WsNode builds and walks the tree, and WsLayout gives one tree a name. DropUnknownViews prunes
 * leaves against the view registry and the catalog titles, and ParentOf finds a node's parent by
 * scanning the whole tree.
 */
using App.Resources;
using Charting;

namespace Flow.Terminal;

/// One view hosted in a pane.
public sealed class WsTab
{
    public string View { get; set; } = StringTable.RW();
    public string Symbol { get; set; } = StringTable.E();
    public string Window { get; set; } = StringTable.Rw();
    public bool Vertical { get; set; } = true;
    public string FieldZ { get; set; } = StringTable.RX();
    public string FieldY { get; set; } = StringTable.Rx();
    public string Moneyness { get; set; } = StringTable.gm();
    public string Legs { get; set; } = StringTable.gm();
    public string HeatMetric { get; set; } = StringTable.RW();
    public string Symbols { get; set; } = StringTable.RY();

    /// <summary>
    /// Only view, symbol and window are set; every other setting keeps its property default.
    /// </summary>
    public static WsTab Of(string view, string symbol = "", string window = "0dte") =>
        new() { View = view, Symbol = symbol, Window = window };

    /// <summary>
    /// Makes a shallow copy; every property is a string or bool, so the copy's settings can be
    /// changed without affecting the original.
    /// </summary>
    public WsTab Clone() => (WsTab)MemberwiseClone();
}

/// One node of the tab tree. A leaf owns a stacked tab set; an internal node
/// splits its space into two children along an axis.
public sealed class WsNode
{
    public bool IsSplit { get; set; }
    /// When IsSplit: true = children stacked top/bottom; false = side by side.
    public bool Stacked { get; set; }
    /// Fraction given to the first child.
    public double Ratio { get; set; } = 0.5;
    public List<WsTab> Tabs { get; set; } = new();
    /// <summary>
    /// Index into Tabs of the selected tab; DropUnknownViews keeps it within range.
    /// </summary>
    public int Active { get; set; }
    public WsNode? Left { get; set; }
    public WsNode? Right { get; set; }

    public static WsNode Panel(params WsTab[] tabs) => new() { Tabs = tabs.ToList() };
    public static WsNode Row(double r, WsNode a, WsNode b) => new() { IsSplit = true, Ratio = r, Left = a, Right = b };
    public static WsNode Col(double r, WsNode a, WsNode b) => new() { IsSplit = true, Stacked = true, Ratio = r, Left = a, Right = b };

    /// <summary>
    /// Copies references, so afterward both nodes share the same children and the same Tabs list,
    /// and changing one node's tabs changes the other's.
    /// </summary>
    public void CopyFrom(WsNode o)
    {
        IsSplit = o.IsSplit; Stacked = o.Stacked; Ratio = o.Ratio;
        Left = o.Left; Right = o.Right; Tabs = o.Tabs; Active = o.Active;
    }

    /// <summary>
    /// Walks the tree in preorder: this node, then the left subtree, then the right, through nested
    /// iterators.
    /// </summary>
    public IEnumerable<WsNode> All()
    {
        yield return this;
        if (Left is not null) foreach (var n in Left.All()) yield return n;
        if (Right is not null) foreach (var n in Right.All()) yield return n;
    }

    public void DropUnknownViews()
    {
        foreach (var n in All().Where(n => !n.IsSplit))
        {
            int Before = n.Tabs.Count;
            // A tab survives if its view is in the registry or is a key of ViewTitles.
            n.Tabs.RemoveAll(b => !Charting2.ViewRegistry.Views.Contains(b.View) && !LayoutCatalog.ViewTitles.ContainsKey(b.View));
            // A leaf emptied by the filter gets one fallback tab, while a leaf that was already
            // empty stays empty.
            if (n.Tabs.Count == 0 && Before > 0) n.Tabs.Add(WsTab.Of(StringTable.Ry(), StringTable.E(), StringTable.gm()));
            // Example: with three tabs and Active 2, removing one tab leaves Active 1; an empty
            // leaf gets 0.
            n.Active = Math.Clamp(n.Active, 0, Math.Max(0, n.Tabs.Count - 1));
        }
    }

    /// <summary>
    /// Compares by reference; returns null for the root or for a node that is not in this tree.
    /// </summary>
    public WsNode? ParentOf(WsNode child)
    {
        foreach (var n in All())
            if (n.Left == child || n.Right == child) return n;
        return null;
    }
}

/// A named workspace: the tab tree plus nothing else.
public sealed class WsLayout
{
    public string Name { get; set; } = StringTable.MG();
    public WsNode Root { get; set; } = WsNode.Panel(WsTab.Of(StringTable.RW(), StringTable.E(), StringTable.Rw()));
}
