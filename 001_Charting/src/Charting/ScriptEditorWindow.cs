using System;
using System.IO;
using System.Linq;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Charting;

/// <summary>
/// The indicator script editor: the scripts of the indicator folder on the left, the selected
/// script's source on the right. Save writes the source and compiles it again; New adds a script
/// from the template; the check box turns the script on or off.
/// </summary>
public sealed class ScriptEditorWindow : Window
{
    private readonly IndicatorCache cache;
    private readonly ListBox list = new() { Width = 220 };
    private readonly TextBox editor = new() { AcceptsReturn = true, AcceptsTab = true, FontFamily = new FontFamily(StringTable.Cm()) };
    private readonly CheckBox enabled = new() { Content = StringTable.ScriptEnabled() };
    private readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private string path;

    public ScriptEditorWindow(IndicatorCache cache)
    {
        this.cache = cache;
        Title = StringTable.ScriptEditorTitle();
        Width = 1000;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = global::Charting.Theme.PanelBackground;

        var create = new Button { Content = StringTable.ScriptNew() };
        var save = new Button { Content = StringTable.ScriptSave() };
        save.Classes.Add(StringTable.U());
        create.Click += (_, _) => { Load(); Select(cache.SaveSource(StringTable.ScriptNewName())); };
        save.Click += (_, _) => Save();
        enabled.IsCheckedChanged += (_, _) => { if (path != null) cache.SetIndicatorEnabled(path, enabled.IsChecked == true); };
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is string file) Open(file); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8), Children = { create, save, enabled, status } };
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(list, Dock.Left);
        root.Children.Add(bar);
        root.Children.Add(list);
        root.Children.Add(editor);
        Content = root;
        Load();
    }

    /// <summary>Lists the script files of the indicator folder.</summary>
    private void Load()
    {
        string folder = IndicatorCache.GetStorageDirectory();
        Directory.CreateDirectory(folder);
        list.ItemsSource = Directory.GetFiles(folder, "*" + StringTable.wP()).OrderBy(file => file).ToList();
    }

    private void Select(string file)
    {
        Load();
        list.SelectedItem = file;
    }

    private void Open(string file)
    {
        path = file;
        editor.Text = File.ReadAllText(file);
        enabled.IsChecked = cache.IsIndicatorEnabled(file);
        status.Text = string.Empty;
    }

    /// <summary>Writes the source and compiles it; a compile error is shown beside the buttons.</summary>
    private void Save()
    {
        if (path == null) return;
        File.WriteAllText(path, editor.Text ?? string.Empty);
        try
        {
            cache.LoadIndicator(path, enabled.IsChecked == true);
            status.Text = StringTable.ScriptSaved();
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
        }
    }
}
