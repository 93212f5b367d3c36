using System;
using Avalonia.Controls;

namespace Charting;

/// <summary>One step of the guided tour: the page it shows, its texts and the control it points at.</summary>
public sealed record TourStep(string Page, string Title, string Description, Func<Control> Target)
{
    public string GetPage() => Page;
    public string GetTitle() => Title;
    public string GetDescription() => Description;
}
