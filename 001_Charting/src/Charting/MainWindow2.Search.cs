using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Flow.Terminal;

namespace Charting
{
    /// <summary>
    /// The search window: finds a text in the settings (by name or value) and in the files of the
    /// script and data folders (by name or content). A file hit opens the file.
    /// </summary>
    public sealed partial class MainWindow2
    {
        private const long MaxFileBytes = 1 << 20;
        private readonly StackPanel resultsPanel;

        public MainWindow2(AppSettings appSettings)
        {
            settings = appSettings;
            Title = nameof(MainWindow2);
            Width = 640;
            Height = 520;
            Background = Charting.Theme.WindowBackground;
            searchBox = new TextBox { Watermark = StringTable.CL(), MinWidth = 420 };
            searchButton = new Button { Content = nameof(searchButton) };
            statusText = new TextBlock { Margin = new Thickness(0, 6), TextWrapping = TextWrapping.Wrap };
            resultsPanel = new StackPanel { Spacing = 2 };
            searchBox.KeyDown += OnKeyDown;
            searchBox.TextChanged += OnSearchChanged;
            searchButton.Click += OnButtonClick;

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            bar.Children.Add(searchBox);
            bar.Children.Add(searchButton);
            var root = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(bar, Dock.Top);
            DockPanel.SetDock(statusText, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(statusText);
            root.Children.Add(new ScrollViewer { Content = resultsPanel });
            Content = root;
            Opened += (_, _) => searchBox.Focus();
        }

        /// <summary>Runs one search at a time off the UI thread and lists its hits.</summary>
        internal async Task RunAsync()
        {
            string query = (searchBox.Text ?? "").Trim();
            if (busy || query.Length == 0) return;
            busy = true;
            try
            {
                List<(string Text, string Path)> hits = await Task.Run(() => Search(settings, query));
                resultsPanel.Children.Clear();
                foreach ((string text, string path) in hits)
                {
                    if (path == null)
                    {
                        resultsPanel.Children.Add(new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis });
                        continue;
                    }
                    var open = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch };
                    open.Click += (_, _) => OpenUrl(path);
                    resultsPanel.Children.Add(open);
                }
                statusText.Text = query + StringTable.hp() + hits.Count;
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Hits for the query, ignoring case: settings whose name or value holds it ("name" + dd +
        /// value, no path), then files of the script and data folders whose name or text holds it
        /// (name and the first matching line, with the file's path). Files over 1 MB match by name only.
        /// </summary>
        internal static List<(string Text, string Path)> Search(AppSettings settings, string query)
        {
            var hits = new List<(string, string)>();
            foreach (PropertyInfo p in typeof(AppSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = p.GetIndexParameters().Length == 0 ? p.GetValue(settings) : null;
                string text = value is string || value is ValueType ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
                if (p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || text.Contains(query, StringComparison.OrdinalIgnoreCase))
                    hits.Add((p.Name + StringTable.dd() + text, null));
            }
            foreach (string folder in new[] { IndicatorCache.GetStorageDirectory(), BackupArchive.GetDataFolder() }.Distinct())
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    string line = null;
                    try
                    {
                        if (new FileInfo(file).Length <= MaxFileBytes)
                            line = File.ReadLines(file).FirstOrDefault(l => l.Contains(query, StringComparison.OrdinalIgnoreCase));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    if (line != null || name.Contains(query, StringComparison.OrdinalIgnoreCase))
                        hits.Add((line == null ? name : name + StringTable.hp() + line.Trim(), file));
                }
            }
            return hits;
        }
    }
}
