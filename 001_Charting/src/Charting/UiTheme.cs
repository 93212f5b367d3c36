/*
 * Holds the chart theme as static fields that drawing code reads: colours, brushes, pens,
 * typefaces and a cache of formatted text. Apply parses a theme's colour strings. It derives row,
 * hover, selected and focus shades by blending the panel colour toward text or accent, publishes
 * everything to the application resources, rebuilds the pens, clears the cache and then raises
 * ThemeChanged. Configure chooses the interface style and its font, and also clears the cache,
 * because cached text carries the old typeface. CurrencyFormat draws price tags and labels through
 * that cache and formats numbers and money. Most members after the divider forward to these.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using K = App.Resources.StringTable;

namespace Charting;

/// <summary>Colours, pens, fonts and text cache of the chart theme.</summary>
public static class Theme {
    public const string FontUi = "Segoe UI Variable Text, Segoe UI, Trebuchet MS, Roboto, Arial, sans-serif";
    public const string FontMono = "Cascadia Mono, JetBrains Mono, Consolas, monospace";

    /// <summary>
    /// These are colour values kept beside the brushes so that Blend and ContrastBrush can work on
    /// channels. Only Apply sets them; until then each holds the default Color value.
    /// </summary>
    public static Avalonia.Media.Color BuyColor;
    public static Avalonia.Media.Color SellColor;
    public static Avalonia.Media.Color TextColor;
    public static Avalonia.Media.Color PanelColor;
    public static Avalonia.Media.Color AccentColor;

    /// <summary>
    /// These are the font and typefaces in effect before Configure runs. Configure replaces all
    /// three together.
    /// </summary>
    public static FontFamily CurrentFontFamily = new FontFamily(K.qX());
    public static Typeface MonoTypeface = new Typeface(CurrentFontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    public static Typeface BoldTypeface = new Typeface(CurrentFontFamily, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);

    /// <summary>
    /// The style starts as the default, so IsDefaultStyle is true until Configure selects another.
    /// </summary>
    public static string UiStyle = K.C();
    /// <summary>
    /// These are the initial brushes. Apply overwrites each of them from a theme, so until then
    /// every chart draws with these fixed colours.
    /// </summary>
    public static IBrush Display = Brushes.Black;
    public static IBrush Panel = Brushes.Black;
    public static IBrush Line = Brushes.Gray;
    public static IBrush Grid = Brushes.Gray;
    public static IBrush Text = Brushes.White;
    public static IBrush Dim = Brushes.Gray;
    public static IBrush Faint = Brushes.Gray;
    public static IBrush Buy = Brushes.Gold;
    public static IBrush Sell = Brushes.Violet;
    public static IBrush Accent = Brushes.Cyan;
    public static IBrush Warn = Brushes.HotPink;
    public static IBrush Profit = Brushes.LightGreen;
    public static IBrush Loss = Brushes.HotPink;
    public static IBrush Row = Brushes.Gray;
    public static IBrush Hover = Brushes.Gray;
    public static IBrush Selected = Brushes.Gray;
    public static IBrush Focus = Brushes.Gray;
    /// <summary>
    /// These pens are built from the initial brushes. Apply rebuilds them after replacing the
    /// brushes; otherwise they would keep the initial colours.
    /// </summary>
    public static Avalonia.Media.IPen LinePen = CreatePen(Brushes.Gray);
    public static Avalonia.Media.IPen GridPen = CreatePen(Brushes.Gray);
    public static Avalonia.Media.IPen TextPen = CreatePen(Brushes.White);
    public static Avalonia.Media.IPen DimPen = CreatePen(Brushes.Gray);
    public static Avalonia.Media.IPen CrosshairPen = CreatePen(Brushes.White);
    public static Avalonia.Media.IPen BuyDashPen = CreatePen(Brushes.Gold);
    public static Avalonia.Media.IPen SellDashPen = CreatePen(Brushes.Violet);
    public static Avalonia.Media.IPen AccentDashPen = CreatePen(Brushes.Cyan);
    public static Avalonia.Media.IPen WarnDashPen = CreatePen(Brushes.HotPink);
    /// <summary>
    /// The cache key is text, size, brush and weight but not the typeface. Configure and Apply
    /// therefore clear it whenever typefaces or brushes change.
    /// </summary>
    static readonly Dictionary<(string Text, double FontSize, IBrush? Foreground, bool Bold), FormattedText> textCache = [];

    /// <summary>
    /// Color.Parse reads named colours and hex forms, and throws on a string it cannot read.
    /// </summary>
    internal static SolidColorBrush Parse(string value) =>
        new(Avalonia.Media.Color.Parse(value));

    /// <summary>
    /// Returns true for every style except K.lL(), so the default style also counts as rounded.
    /// </summary>
    public static bool IsRounded() => UiStyle != K.lL();

    public static bool IsDefaultStyle => UiStyle == K.C();

    /// <summary>
    /// The default style gets 8, the K.ak() style 4 and the K.lL() style 0. CardGap and
    /// ChromeRadius reuse this value.
    /// </summary>
    public static double ShellPadding => IsDefaultStyle ? 8 : IsRounded() ? 4 : 0;
    public static double ChartPadding => IsDefaultStyle ? 3 : 0;
    public static IBrush ShellEdge => IsDefaultStyle ? Panel : Display;

    /// <summary>Selects the interface style and its font.</summary>
    public static void Configure(string uiStyle) {
        // Only K.lL() and K.ak() are kept. Any other value, null included, falls back to K.C().
        UiStyle = uiStyle == K.lL() || uiStyle == K.ak() ? uiStyle : K.C();
        // IsRounded reads the UiStyle just assigned, so this line must follow that assignment.
        CurrentFontFamily = new FontFamily(IsRounded() ? K.qX() : K.Cm());
        MonoTypeface = new Typeface(CurrentFontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
        BoldTypeface = new Typeface(CurrentFontFamily, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
        // Cached text was built with the old typefaces, and the key cannot tell them apart, so the
        // cache is dropped.
        textCache.Clear();
    }

    /// <summary>Wraps content in the shell border when the default style is active.</summary>
    public static Avalonia.Controls.Control WrapChrome(Avalonia.Controls.Control content, double padding = 12, double margin = 0)
    {
        // Non-default styles get the content back unwrapped, and padding and margin are then
        // ignored.
        if (!IsDefaultStyle)
            return content;
        return new Avalonia.Controls.Border
        {
            Classes = { K.ac() },
            Child = content,
            Padding = new Thickness(padding),
            Margin = new Thickness(margin)
        };
    }

    /// <summary>Black on light colours, white on dark ones.</summary>
    public static IBrush ContrastBrush(Avalonia.Media.Color color) {
        // Uses Rec. 709 luma weights over channels of 0 to 255, ignoring alpha. Pure yellow
        // (255,255,0) gives 0.9278, above 0.55, so it takes black text. Pure blue gives 0.0722, so
        // it takes white text.
        double luminance = (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        return luminance > 0.55 ? Brushes.Black : Brushes.White;
    }

    public static Avalonia.Media.Color Blend(Avalonia.Media.Color a, Avalonia.Media.Color b, double t) {
        // Interpolates each channel linearly: t=0 gives a and t=1 gives b. For example, R from 0
        // to 255 at t=.22 gives 56.1, which rounds to 56. Alpha is dropped, so the result is
        // opaque.
        return Avalonia.Media.Color.FromRgb((byte)Math.Round(a.R + (b.R - a.R) * t), (byte)Math.Round(a.G + (b.G - a.G) * t), (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    static void PublishResources(Flow.Terminal.ThemeColors theme) {
        // Returns without doing anything when no Application exists. It reads the fields Apply
        // assigns, so Apply calls it only after setting them.
        var resources = Avalonia.Application.Current?.Resources;
        if (resources is null)
            return;
        resources[K.F()] = Display;
        resources[K.f()] = Panel;
        resources[K.g()] = Line;
        resources[K.H()] = Text;
        resources[K.h()] = Dim;
        resources[K.I()] = Faint;
        resources[K.i()] = Accent;
        resources[K.j()] = Row;
        resources[K.K()] = Hover;
        resources[K.k()] = Selected;
        resources[K.J()] = Focus;
        resources[K.L()] = Warn;
        resources[K.l()] = Buy;
        resources[K.M()] = Sell;
        // This is a diagonal gradient from the top-left, where the accent is darkened 22%, to the
        // bottom-right, where it is lightened 12%.
        LinearGradientBrush accentGradient = new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Blend(AccentColor, Avalonia.Media.Colors.Black, .22), 0), new GradientStop(Blend(AccentColor, Avalonia.Media.Colors.White, .12), 1) }
        };
        resources[K.m()] = accentGradient;
        resources[K.N()] = ContrastBrush(BuyColor);
        resources[K.n()] = ContrastBrush(SellColor);
        // Publishes an accent ramp: the colour itself, three steps toward black (15%, 30%, 45%)
        // and three steps toward white at the same amounts.
        resources[K.qx()] = AccentColor;
        resources[K.qY()] = Blend(AccentColor, Avalonia.Media.Colors.Black, .15);
        resources[K.qy()] = Blend(AccentColor, Avalonia.Media.Colors.Black, .30);
        resources[K.qZ()] = Blend(AccentColor, Avalonia.Media.Colors.Black, .45);
        resources[K.qz()] = Blend(AccentColor, Avalonia.Media.Colors.White, .15);
        resources[K.RA()] = Blend(AccentColor, Avalonia.Media.Colors.White, .30);
        resources[K.Ra()] = Blend(AccentColor, Avalonia.Media.Colors.White, .45);
        // A single faint tint, 3% from panel toward text, is shared by four keys. The line brush
        // fills three more.
        SolidColorBrush tableAlternate = new(Blend(PanelColor, TextColor, .03));
        resources[K.G()] = tableAlternate;
        resources[K.O()] = tableAlternate;
        resources[K.o()] = tableAlternate;
        resources[K.P()] = tableAlternate;
        resources[K.p()] = Line;
        resources[K.Q()] = Line;
        resources[K.q()] = Line;
    }

    /// <summary>Applies theme colours to brushes, pens and application resources.</summary>
    public static void Apply(Flow.Terminal.ThemeColors theme) {
        // Every theme string passes through Color.Parse, so each must be a readable colour.
        Display = Parse(theme.Background);
        Panel = Parse(theme.Panel);
        Line = Parse(theme.Line);
        Grid = Parse(theme.Grid);
        Text = Parse(theme.Text);
        Dim = Parse(theme.Dim);
        Faint = Parse(theme.Faint);
        Buy = Parse(theme.Buy);
        Sell = Parse(theme.Sell);
        Accent = Parse(theme.Accent);
        Warn = Parse(theme.Warn);
        Profit = Parse(theme.Profit);
        Loss = Parse(theme.Loss);
        // Five colours are parsed again as plain values because the blends below and the resource
        // ramp need raw channels.
        BuyColor = Avalonia.Media.Color.Parse(theme.Buy);
        SellColor = Avalonia.Media.Color.Parse(theme.Sell);
        TextColor = Avalonia.Media.Color.Parse(theme.Text);
        PanelColor = Avalonia.Media.Color.Parse(theme.Panel);
        AccentColor = Avalonia.Media.Color.Parse(theme.Accent);
        // The row states grow stronger in turn: 4.5%, 8.5% and 12% from panel toward text. For
        // example, a panel of 20 and text of 220 give row 29, hover 37 and selected 44. Focus
        // blends 24% toward the accent.
        Row = new SolidColorBrush(Blend(PanelColor, TextColor, .045));
        Hover = new SolidColorBrush(Blend(PanelColor, TextColor, .085));
        Selected = new SolidColorBrush(Blend(PanelColor, TextColor, .12));
        Focus = new SolidColorBrush(Blend(PanelColor, AccentColor, .24));
        // This runs after every colour and brush above is set, because it blends them and
        // publishes them.
        PublishResources(theme);
        LinePen = CreatePen(Line);
        GridPen = CreatePen(Grid);
        TextPen = CreatePen(Text);
        DimPen = CreatePen(Dim);
        // Dash lengths scale with pen thickness. The crosshair gets short dots, buy and sell get 4
        // on and 3 off, and accent and warn get dash-dot.
        CrosshairPen = CreatePen(Text, dash: new DashStyle([1.5, 2.5], 0));
        BuyDashPen = CreatePen(Buy, dash: new DashStyle([4, 3], 0));
        SellDashPen = CreatePen(Sell, dash: new DashStyle([4, 3], 0));
        AccentDashPen = CreatePen(Accent, dash: new DashStyle([6, 3, 1, 3], 0));
        WarnDashPen = CreatePen(Warn, dash: new DashStyle([6, 3, 1, 3], 0));
        // The cache is cleared because cached text holds the old brushes. Listeners are notified
        // last, once every field reflects the new theme.
        textCache.Clear();
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Only the theme overload of Apply raises this event; Configure and Apply(string) never do.
    /// </summary>
    public static event Action? ThemeChanged;

    /// <summary>
    /// Builds an immutable pen. A given dash style is copied into an immutable one, with a null
    /// Dashes list becoming empty, and a null brush gives a pen with no brush.
    /// </summary>
    public static Avalonia.Media.IPen CreatePen(IBrush brush, double thickness = 1, IDashStyle? dash = null) => new Avalonia.Media.Immutable.ImmutablePen(brush?.ToImmutable(), thickness, dash is null ? null : new Avalonia.Media.Immutable.ImmutableDashStyle(dash.Dashes ?? Array.Empty<double>(), dash.Offset));

    /// <summary>Solid brush of the colour with the given opacity.</summary>
    public static IBrush Alpha(Avalonia.Media.Color color, double opacity) =>
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color, Math.Clamp(opacity, 0, 1));

    /// <summary>Cached formatted text in the current typeface.</summary>
    public static FormattedText FormatText(string text, double fontSize, IBrush? brush, bool bold = false) {
        // A hit returns the same shared FormattedText instance, so callers must not change it.
        var key = (text, fontSize, brush, bold);
        if (textCache.TryGetValue(key, out var cached))
            return cached;

        // Past 20000 entries the whole cache is emptied rather than trimmed. This bounds its size,
        // but every later call rebuilds its text.
        if (textCache.Count > 20000)
            textCache.Clear();
        // Text uses the invariant culture and left-to-right flow. Bold selects the SemiBold
        // typeface and normal selects MonoTypeface.
        cached = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold ? BoldTypeface : MonoTypeface, fontSize, brush);
        textCache[key] = cached;
        return cached;
    }

    // ---- the names the views and windows use for the members above --------------------------

    static Avalonia.Media.Color ColorOf(IBrush brush) => brush is ISolidColorBrush solid ? solid.Color : Avalonia.Media.Colors.Gray;

    /// <summary>Light when the background would take black text (the same rule as ContrastBrush).</summary>
    public static bool IsLight() => ContrastBrush(ColorOf(Display)) is ISolidColorBrush b && b.Color == Avalonia.Media.Colors.Black;
    /// <summary>
    /// The theme counts as light when the display background's luminance exceeds 0.55. A non-solid
    /// background reads as gray, which gives 128/255, about 0.50, so it counts as dark.
    /// </summary>
    public static bool IsLightMode() => IsLight();
    public static bool IsDark() => !IsLight();
    /// <summary>
    /// Square means the K.lL() style, the only one IsRounded rejects.
    /// </summary>
    public static bool IsSquare() => !IsRounded();
    // Rounded corners, hover-only chart buttons and the short tool labels go with every rounded style.
    public static bool IsModern() => IsRounded();
    // Cards, the sidebar and the larger headings come only with the default style.
    public static bool UsesCards() => IsDefaultStyle;
    /// <summary>
    /// These names answer the same question, and each is true only in the default style.
    /// </summary>
    public static bool CardsEnabled() => IsDefaultStyle;
    public static bool UsesSidebar() => IsDefaultStyle;
    public static bool IsRetro() => IsDefaultStyle;
    /// <summary>
    /// This depends on the running operating system, not on the style.
    /// </summary>
    public static bool IsMac() => OperatingSystem.IsMacOS();
    /// <summary>
    /// The gap follows ShellPadding, so it is 8, 4 or 0 by style.
    /// </summary>
    public static double CardGap() => ShellPadding;
    /// <summary>The shell's corners follow its padding: 8, 4 or 0 by style.</summary>
    public static double ChromeRadius() => ShellPadding;
    /// <summary>
    /// This overload changes only the style and font. Brushes stay as they are, and ThemeChanged is
    /// not raised.
    /// </summary>
    public static void Apply(string uiStyle) => Configure(uiStyle);
    /// <summary>
    /// Forwards to WrapChrome, so non-default styles get the content back unwrapped.
    /// </summary>
    public static Avalonia.Controls.Control Card(Avalonia.Controls.Control content, double padding = 12, double margin = 0) => WrapChrome(content, padding, margin);

    public static FontFamily FontFamily => CurrentFontFamily;
    public static Typeface UiTypeface => MonoTypeface;

    /// <summary>
    /// All four text builders share FormatText and its cache.
    /// </summary>
    public static FormattedText CreateText(string text, double fontSize, IBrush? brush, bool bold = false) => FormatText(text, fontSize, brush, bold);
    public static FormattedText MakeText(string text, double fontSize, IBrush? brush, bool bold = false) => FormatText(text, fontSize, brush, bold);
    public static FormattedText Build(string text, double fontSize, IBrush? brush, bool bold = false) => FormatText(text, fontSize, brush, bold);
    public static FormattedText Format(string text, double fontSize, IBrush? brush, bool bold = false) => FormatText(text, fontSize, brush, bold);
    /// <summary>
    /// Both pen names build a new pen on each call through CreatePen.
    /// </summary>
    public static Avalonia.Media.IPen MakePen(IBrush brush, double thickness = 1, IDashStyle? dash = null) => CreatePen(brush, thickness, dash);
    public static Avalonia.Media.IPen Pen(IBrush brush, double thickness = 1, IDashStyle? dash = null) => CreatePen(brush, thickness, dash);
    public static IBrush WithAlpha(Avalonia.Media.Color color, double opacity) => Alpha(color, opacity);
    /// <summary>
    /// The brush overloads take the colour of a solid brush, or gray for any other brush. The
    /// brush's own Opacity is ignored, and only the given opacity applies.
    /// </summary>
    public static IBrush WithAlpha(IBrush brush, double opacity) => Alpha(ColorOf(brush), opacity);
    public static IBrush WithOpacity(Avalonia.Media.Color color, double opacity) => Alpha(color, opacity);
    public static IBrush WithOpacity(IBrush brush, double opacity) => Alpha(ColorOf(brush), opacity);
    public static IBrush Brush(Avalonia.Media.Color color, double opacity = 1) => Alpha(color, opacity);
    public static IBrush CreateBrush(Avalonia.Media.Color color, double opacity = 1) => Alpha(color, opacity);
    /// <summary>
    /// Builds an opaque brush from three channel bytes.
    /// </summary>
    public static IBrush BrushFromRgb(byte r, byte g, byte b) => Alpha(Avalonia.Media.Color.FromRgb(r, g, b), 1);
    public static IBrush Solid(Avalonia.Media.Color color) => Alpha(color, 1);
    public static Avalonia.Media.Color Lerp(Avalonia.Media.Color a, Avalonia.Media.Color b, double t) => Blend(a, b, t);
    public static IBrush TextOn(Avalonia.Media.Color color) => ContrastBrush(color);

    public static Avalonia.Media.Color ForegroundColor => TextColor;
    public static Avalonia.Media.Color BrandColor => AccentColor;
    public static Avalonia.Media.Color PrimaryColor => AccentColor;
    /// <summary>
    /// Colours read from brushes are evaluated on each access, so they follow the latest Apply.
    /// </summary>
    public static Avalonia.Media.Color SecondaryColor => ColorOf(Dim);
    public static Avalonia.Media.Color NeutralColor => ColorOf(Dim);
    public static Avalonia.Media.Color DefaultColor => TextColor;
    public static Avalonia.Media.Color ProfitColor => ColorOf(Profit);
    public static Avalonia.Media.Color LossColor => ColorOf(Loss);
    public static Avalonia.Media.Color White => Avalonia.Media.Colors.White;

    /// <summary>
    /// These aliases are properties evaluated on each access, so each returns whatever brush its
    /// field holds at that moment.
    /// </summary>
    public static IBrush Bg => Display;
    public static IBrush Canvas => Display;
    public static IBrush WindowBackground => Display;
    public static IBrush Mantle => Display;
    public static IBrush Background() => Display;
    public static IBrush BackgroundBrush() => Display;
    public static IBrush CanvasBrush() => Display;
    public static IBrush SunkenBrush() => Display;
    public static IBrush PanelBackground => Panel;
    public static IBrush PanelBg => Panel;
    public static IBrush PanelFill => Panel;
    public static IBrush Surface => Panel;
    public static IBrush HeaderBackground => Panel;
    public static IBrush ControlBackground => Row;
    public static IBrush InputBackground => Row;
    public static IBrush ChipBackground => Row;
    public static IBrush PillBackground => Row;
    public static IBrush BadgeFill() => Row;
    public static IBrush Selection => Selected;
    public static IBrush ActiveBg => Selected;
    public static IBrush TabFill => Selected;
    public static IBrush BrandSoft => Focus;
    public static IBrush Border => Line;
    public static IBrush BorderStrong => Line;
    public static IBrush Divider => Line;
    public static IBrush DividerBrush => Line;
    public static IBrush Edge => Line;
    public static IBrush SplitterBrush => Line;
    public static IBrush PanelBorderBrush => Line;
    public static Avalonia.Media.IPen BorderPen => LinePen;
    public static Avalonia.Media.IPen BadgeBorder => LinePen;
    public static IBrush Text_ => Text;
    public static IBrush TextBrush => Text;
    public static IBrush TextBright => Text;
    public static IBrush TextPrimary => Text;
    public static IBrush TextStrong => Text;
    public static IBrush Foreground => Text;
    public static IBrush FgBrush => Text;
    public static IBrush ButtonForeground => Text;
    public static IBrush PrimaryBrush => Text;
    public static IBrush Muted => Dim;
    public static IBrush MutedBrush => Dim;
    public static IBrush MutedText => Dim;
    public static IBrush TextMuted => Dim;
    public static IBrush TextSecondary => Dim;
    public static IBrush NeutralBrush => Dim;
    public static IBrush Secondary => Dim;
    public static IBrush SecondaryBrush => Dim;
    public static IBrush Highlight => Accent;
    public static IBrush AccentBrush => Accent;
    public static IBrush Brand => Accent;
    public static IBrush InfoBrush => Accent;
    public static IBrush PriceChipText => Accent;
    /// <summary>
    /// OnAccent and PriceBadgeText choose black or white for text on the accent, recomputed on each
    /// access.
    /// </summary>
    public static IBrush OnAccent => ContrastBrush(AccentColor);
    public static IBrush PriceBadgeText => ContrastBrush(AccentColor);
    /// <summary>
    /// A new pen is built on each access.
    /// </summary>
    public static Avalonia.Media.IPen PriceBadgeOutline => CreatePen(Accent);
    public static IBrush BuyBrush => Buy;
    public static IBrush Teal => Buy;
    public static IBrush CallTint => Buy;
    public static IBrush SellBrush => Sell;
    public static IBrush Rose => Sell;
    public static IBrush PutTint => Sell;
    public static Avalonia.Media.IPen AvgLong => BuyDashPen;
    public static Avalonia.Media.IPen AvgShort => SellDashPen;
    public static IBrush Gain => Profit;
    public static IBrush Up => Profit;
    public static IBrush Success => Profit;
    public static IBrush AlertBull => Profit;
    public static IBrush Down => Loss;
    public static IBrush Red => Loss;
    public static IBrush Alert => Loss;
    public static IBrush AlertBear => Loss;
    public static IBrush BearishBright => Loss;
    public static IBrush Warning => Warn;
    public static IBrush WarningBrush => Warn;
    public static IBrush Caution => Warn;
    public static IBrush Coral => Warn;
    /// <summary>
    /// The warn colour at 18% opacity, built anew on each access.
    /// </summary>
    public static IBrush WarningBackground => Alpha(ColorOf(Warn), .18);
}

/// <summary>Price tags, labels and number formatting for charts.</summary>
public static class CurrencyFormat {
    /// <summary>
    /// Draws a bold text tag anchored at tip. With left set, the tag's right edge sits at tip; with
    /// vertical set, it is centred on tip.Y, and otherwise tip is its top. The box is the text plus
    /// 10 wide and 4 high, so 40×14 text gives 50×18. Returns the drawn rectangle.
    /// </summary>
    public static Avalonia.Rect Pill(Avalonia.Media.DrawingContext ctx, string text, Avalonia.Point tip, Avalonia.Media.IBrush color, Avalonia.Media.IBrush textBrush, double fontSize = 10.5, bool left = false, bool vertical = true, Avalonia.Media.IBrush? border = null) {
        var ft = Theme.FormatText(text, fontSize, textBrush, true);
        double w = ft.Width + 10;
        double h = ft.Height + 4;
        double x = left ? tip.X - w : tip.X;
        double yy = vertical ? tip.Y - h / 2 : tip.Y;
        // Positions are rounded and offset by half a pixel so that one-pixel borders fall on pixel
        // centres.
        var rect = new Avalonia.Rect(Math.Round(x) + .5, Math.Round(yy) + .5, Math.Round(w), Math.Round(h));
        // Corners have radius 4 in the default style and 2 in the K.ak() style, and are square
        // otherwise.
        if (Theme.IsRounded())
            ctx.DrawRectangle(color, border is null ? null : Theme.CreatePen(border), rect, Theme.IsDefaultStyle ? 4 : 2, Theme.IsDefaultStyle ? 4 : 2);
        else
            ctx.DrawRectangle(color, border is null ? null : Theme.CreatePen(border), rect);
        // An offset of 5 by 2 centres the text inside the 10 and 4 of padding.
        ctx.DrawText(ft, new Avalonia.Point(rect.X + 5, rect.Y + 2));
        return rect;
    }

    /// <summary>
    /// Draws a label in the given colour and a value in text colour, split by a vertical rule. The
    /// extra 22 width is 6 before the label, 6 up to the rule, 5 after it and 5 after the value.
    /// </summary>
    public static Avalonia.Rect Pill(Avalonia.Media.DrawingContext ctx, string label, string value, Avalonia.Point tip, Avalonia.Media.IBrush color, bool left, double fontSize = 10.5) {
        var lab = Theme.FormatText(label, fontSize, color, true);
        var val = Theme.FormatText(value, fontSize, Theme.Text, true);
        double h = Math.Max(lab.Height, val.Height) + 4;
        double w = lab.Width + val.Width + 22;
        double x = Math.Round(left ? tip.X - w : tip.X) + .5;
        double yy = Math.Round(tip.Y - h / 2) + .5;
        var rect = new Avalonia.Rect(x, yy, Math.Round(w), Math.Round(h));
        // Only the default style rounds this tag. The fill is ShellEdge and the border takes the
        // label colour.
        if (Theme.IsDefaultStyle)
            ctx.DrawRectangle(Theme.ShellEdge, Theme.CreatePen(color), rect, 4, 4);
        else
            ctx.DrawRectangle(Theme.ShellEdge, Theme.CreatePen(color), rect);
        ctx.DrawText(lab, new Avalonia.Point(x + 6, yy + 2));
        double split = x + lab.Width + 12;
        ctx.DrawLine(Theme.CreatePen(color), new Avalonia.Point(split, yy), new Avalonia.Point(split, yy + rect.Height));
        ctx.DrawText(val, new Avalonia.Point(split + 5, yy + 2));
        return rect;
    }

    /// <summary>
    /// Text is upper-cased with invariant rules and drawn in Dim when no brush is given.
    /// </summary>
    public static void Label(Avalonia.Media.DrawingContext ctx, string t, double x, double y, Avalonia.Media.IBrush? brush = null, double size = 10) => ctx.DrawText(Theme.FormatText(Upper(t), size, brush ?? Theme.Dim), new Avalonia.Point(x, y));
    public static string Upper(string value) => value.ToUpperInvariant();
    /// <summary>
    /// An inverted range returns its midpoint instead of calling Math.Clamp, which throws when min
    /// exceeds max. For example, Clamp(5, 10, 2) gives 6.
    /// </summary>
    public static double Clamp(double value, double min, double max) => max < min ? (min + max) / 2.0 : Math.Clamp(value, min, max);

    /// <summary>
    /// Values from 10000 up are divided by 1000 and use K.RB() in the current culture. Smaller
    /// values, negatives included, use K.cM() in the invariant culture.
    /// </summary>
    public static string Compact(double value) => value >= 10000 ? (value / 1000).ToString(K.RB()) : value.ToString(K.cM(), CultureInfo.InvariantCulture);
    /// <summary>Signed money, e.g. +$12.50 / −$3.00 (the sign, the currency symbol, the amount).</summary>
    public static string FormatPnl(double value) => (value >= 0 ? K.Ha() : K.HA()) + K.HG() + Math.Abs(value).ToString(K.QV(), CultureInfo.InvariantCulture);
    /// <summary>
    /// Forwards to the two-part Pill.
    /// </summary>
    public static Avalonia.Rect Draw(Avalonia.Media.DrawingContext ctx, string label, string value, Avalonia.Point tip, Avalonia.Media.IBrush color, bool left, double fontSize = 10.5) => Pill(ctx, label, value, tip, color, left, fontSize);
    public static void Text(Avalonia.Media.DrawingContext ctx, string t, double x, double y, Avalonia.Media.IBrush? brush = null, double size = 10) => Label(ctx, t, x, y, brush, size);
    /// <summary>Unsigned amounts keep only a leading minus: −$3.00, $12.50.</summary>
    public static string Money(double value) => (value < 0 ? K.HA() : K.E()) + K.HG() + Math.Abs(value).ToString(K.QV(), CultureInfo.InvariantCulture);
    /// <summary>A plain amount in the money number format, without the currency symbol.</summary>
    public static string Format(double value) => value.ToString(K.QV(), CultureInfo.InvariantCulture);
    /// <summary>
    /// Delegates to ChartRenderer.FormatValue with the money number format.
    /// </summary>
    public static string Fmt(double value) => ChartRenderer.FormatValue(value, K.QV());
}
