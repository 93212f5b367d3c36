namespace Charting;

/// <summary>
/// The desk members the main window calls, in its method form, over the stored desk settings
/// (<see cref="DeskConfig"/>): name, page, symbol, underlying, options view, prices timeframe and
/// dashboard tab. The fields keep the defaults they share with the settings they stand for.
/// </summary>
public static class DeskMembers
{
    public static string Name(this DeskConfig desk) => desk.Header;
    public static void Name(this DeskConfig desk, string name) => desk.Header = name;
    public static string View(this DeskConfig desk) => desk.Footer;
    public static void View(this DeskConfig desk, string value) => desk.Footer = value;
    public static string Symbol(this DeskConfig desk) => desk.Sidebar ?? string.Empty;
    public static void Symbol(this DeskConfig desk, string value) => desk.Sidebar = value;
    public static string Underlying(this DeskConfig desk) => desk.Accent ?? string.Empty;
    public static void Underlying(this DeskConfig desk, string value) => desk.Accent = value;
    public static string OptionsView(this DeskConfig desk) => desk.Content;
    public static void OptionsView(this DeskConfig desk, string value) => desk.SetOptionsView(value);
    public static string Timeframe(this DeskConfig desk) => desk.Border;
    public static void Timeframe(this DeskConfig desk, string value) => desk.Border = value;
    public static string Tab(this DeskConfig desk) => desk.Text;
    public static void Tab(this DeskConfig desk, string value) => desk.Text = value;
    public static DeskConfig Duplicate(this DeskConfig desk) => desk.Clone();
}
