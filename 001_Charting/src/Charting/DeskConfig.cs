/*
 * Holds default desk layout text values, a set of vector icon path strings with a helper that
 * turns one into a non-interactive Avalonia shape, and a record describing one sidebar item.
 * DeskConfig starts every property from StringTable, can be copied with Clone, and changes only
 * Content through SetOptionsView.
 */
using System;
using App.Resources;
using Avalonia.Controls;
using Avalonia.Media;

namespace Charting
{
    /// <summary>
    /// Mutable settings whose seven string properties each start from a StringTable call when
    /// constructed; Sidebar and Accent use the same call.
    /// </summary>
    public sealed class DeskConfig
    {
        public string Header { get; set; } = StringTable.jO();

        public string Footer { get; set; } = StringTable.dH();

        public string Sidebar { get; set; } = StringTable.E();

        public string Content { get; set; } = StringTable.aM();

        public string Accent { get; set; } = StringTable.E();

        public string Border { get; set; } = StringTable.Ef();

        public string Text { get; set; } = StringTable.Bf();

        /// <summary>
        /// MemberwiseClone gives a shallow copy, but every field here is an immutable string, so
        /// setting a property on the copy leaves the original unchanged.
        /// </summary>
        public DeskConfig Clone() => (DeskConfig)MemberwiseClone();
        public void SetOptionsView(string view) => Content = view;
    }

    /// <summary>Named geometric icon paths.</summary>
    public static class IconLibrary
    {
        /// <summary>
        /// Each constant is path markup for Geometry.Parse, and CreateIcon's Stretch.Uniform
        /// rescales it to whatever size is requested.
        /// </summary>
        public const string IconSave = "M5 2.5v3 M5 14.5v3 M3 5.5h4v9H3z M14 2v3.5 M14 12.5v5 M12 5.5h4v7h-4z";
        public const string IconStack = "M10 2.5l7.5 4-7.5 4-7.5-4z M2.5 10.5l7.5 4 7.5-4 M2.5 14l7.5 4 7.5-4";
        public const string IconGrid = "M3 3h6v6H3z M11 3h6v6h-6z M3 11h6v6H3z M11 11h6v6h-6z";
        public const string IconEye = "M2 10c2-6.5 4-6.5 6 0s4 6.5 6 0 M14 10c1-3 2.4-4.5 4-4.5";
        public const string IconFlow = "M15 3.5H5l6 6.5-6 6.5h10";
        public const string IconGlobe = "M10 2.5a7.5 7.5 0 1 0 0.01 0z M2.5 10h15 M10 2.5c-3.2 3.6-3.2 11.4 0 15 M10 2.5c3.2 3.6 3.2 11.4 0 15";
        public const string IconChart = "M2 10h3.5l2.5-6 4.5 12 2.5-6H18";
        public const string IconUser = "M10 9.5a3.5 3.5 0 1 0 0-7 3.5 3.5 0 0 0 0 7z M3.5 17.5c0-3.6 2.9-5.5 6.5-5.5s6.5 1.9 6.5 5.5";
        public const string IconBars = "M2.5 17.5h15 M5 17.5v-6 M9 17.5V5 M13 17.5V9 M17 17.5v-3.5";
        public const string IconSliders = "M3 5h8 M15 5h2 M13 3v4 M3 10h2 M9 10h8 M7 8v4 M3 15h8 M15 15h2 M13 13v4";
        public const string IconSearch = "M8.5 14a5.5 5.5 0 1 0 0-11 5.5 5.5 0 0 0 0 11z M12.5 12.5L17 17";
        public const string IconChevronDown = "M5 8l5 5 5-5";
        public const string IconExternal = "M11 3h6v6 M17 3l-7 7 M14 12v4.5H3.5V6H8";

        public static Avalonia.Controls.Shapes.Path CreateIcon(string data, double size = 20, IBrush stroke = null, double thickness = 1.5)
        {
            // Stretch.Uniform scales the path's own bounds to fit size while keeping its aspect
            // ratio. A null stroke falls back to Theme.Dim.
            var p = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Width = size, Height = size, Stretch = Stretch.Uniform, Stroke = stroke ?? Theme.Dim, StrokeThickness = thickness, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round };
            // With hit testing off, pointer input passes through to the control hosting the icon,
            // so an icon inside a button does not intercept its clicks.
            p.IsHitTestVisible = false;
            return p;
        }
    }

    /// <summary>
    /// Target is a factory, so an entry's control is created only when the delegate is invoked, not
    /// when the entry is built.
    /// </summary>
    public sealed record SidebarEntry(string Label, Func<Control> Target, string Hint, string Tooltip);
}
