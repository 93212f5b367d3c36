/*
 * Builds two tool windows in code. The picker window takes a list of commands, a list of names and
 * a callback. Typing filters the commands, arrow keys move the selection, and Enter or a double
 * tap either passes an exact name match to the callback or runs the selected command, closing the
 * window either way. The picker also closes on Escape or when it loses activation. The notes
 * window edits one text file in the user's application data folder, saves it at most once a second
 * while it is being edited, and saves it again when the window closes.
 */
using System.Linq;
using App.Resources;

namespace Charting {
    public sealed partial class SymbolPickerWindow:Avalonia.Controls.Window {
        public SymbolPickerWindow(System.Collections.Generic.IReadOnlyList<PaletteCommand> commands,System.Action<string> onChosen,
        System.Collections.Generic.IReadOnlyList<string> names) {
            this.Width = 560;
            this.Height = 420;
            this.CanResize = false;
            this.SystemDecorations = Avalonia.Controls.SystemDecorations.BorderOnly;
            this.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
            this.Background = global::Charting.Theme.Display;
            this.Title = StringTable.Ck();

            Avalonia.Controls.TextBox searchBox = new Avalonia.Controls.TextBox { Watermark = StringTable.CL() ,
                Margin = new Avalonia.Thickness(10, 10, 10, 6) };
            Avalonia.Controls.ListBox resultList = new Avalonia.Controls.ListBox { Margin = new Avalonia.Thickness(10, 0, 10, 10) ,
                Background = global::Charting.Theme.Panel };
            // Holds the commands in the same order as the list's rows, so a row index selects its
            // command. ApplyFilter replaces this list on every text change.
            System.Collections.Generic.List<PaletteCommand> filtered = new System.Collections.Generic.List<PaletteCommand>(commands);

            // An empty query shows every command. Otherwise, commands whose Name starts with the
            // query come first. After them come the other commands whose Name joined with Hint
            // contains every space-separated word of the query. Each group keeps its original
            // order, and no command appears in both. Example: for the query 'li wi', a command
            // named 'Line' is not a prefix match, so it appears only if its name and hint contain
            // both 'li' and 'wi'.
            void ApplyFilter() {
                string query = (searchBox.Text ?? StringTable.E()).Trim();
                filtered = query.Length == 0
                    ? commands.ToList()
                    : commands.Where(cmd => cmd.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase))
                        .Concat(commands.Where(cmd => !cmd.Name.StartsWith(query, System.StringComparison.OrdinalIgnoreCase)
                            && query.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
                                .All(word => (cmd.Name + StringTable.Ct() + cmd.Hint).Contains(word, System.StringComparison.OrdinalIgnoreCase))))
                        .ToList();
                // The name is padded and left-aligned to at least eight characters, so hints line
                // up after shorter names.
                resultList.ItemsSource = filtered.Select(cmd => $"{cmd.Name,-8}{StringTable.Ct()}{cmd.Hint}").ToList();
                // Selecting the first row lets Enter act without the user touching the list.
                if (filtered.Count > 0) resultList.SelectedIndex = 0;
            }

            void ActivateSelected() {
                string query = (searchBox.Text ?? StringTable.E()).Trim();
                // An exact, case-insensitive match of the whole query against names takes priority
                // over the selected command. The callback receives the entry from names with that
                // entry's own casing.
                string match = names.FirstOrDefault(name => name.Equals(query, System.StringComparison.OrdinalIgnoreCase));
                if (match != null) {
                    onChosen(match);
                    this.Close();
                    return;
                }
                int index = resultList.SelectedIndex;
                if (index >= 0 && index < filtered.Count) {
                    // In this branch the window closes before the command's action runs. In the
                    // name branch the callback runs first.
                    this.Close();
                    filtered[index].Action();
                }
            }

            searchBox.TextChanged += (_, _) => ApplyFilter();
            searchBox.KeyDown += (_, e) => {
                if (e.Key == Avalonia.Input.Key.Enter) {
                    ActivateSelected();
                    e.Handled = true;
                } else if (e.Key == Avalonia.Input.Key.Escape) {
                    this.Close();
                    e.Handled = true;
                } else if (e.Key == Avalonia.Input.Key.Down && resultList.ItemCount > 0) {
                    resultList.SelectedIndex = System.Math.Min(resultList.ItemCount - 1, resultList.SelectedIndex + 1);
                    e.Handled = true;
                } else if (e.Key == Avalonia.Input.Key.Up && resultList.ItemCount > 0) {
                    resultList.SelectedIndex = System.Math.Max(0, resultList.SelectedIndex - 1);
                    e.Handled = true;
                }
            };
            resultList.DoubleTapped += (_, _) => ActivateSelected();
            // Switching to another window deactivates the picker and closes it, just as Escape
            // does.
            this.Deactivated += (_, _) => this.Close();

            Avalonia.Controls.DockPanel root = new Avalonia.Controls.DockPanel();
            Avalonia.Controls.DockPanel.SetDock(searchBox, Avalonia.Controls.Dock.Top);
            root.Children.Add(searchBox);
            root.Children.Add(resultList);
            this.Content = root;
            // The first filter runs only when the window opens. Until then the list is empty;
            // after it, the list starts with every command and row 0 is selected when there are
            // commands.
            this.Opened += (_, _) => {
                ApplyFilter();
                searchBox.Focus();
            };
        }
    }
    public sealed class JournalNotesWindow:Avalonia.Controls.Window {
        public static string NotesPath => System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), StringTable.d(), StringTable.Cl());

        public JournalNotesWindow() {
            Title = StringTable.CM();
            Width = 700;
            Height = 600;
            Background =global::Charting.Theme.Panel;

            string text=StringTable.E();
            bool canSave=true;
            // A missing or unreadable file opens an empty editor instead of failing the window.
            // An unreadable file is never overwritten.
            try { if(System.IO.File.Exists(NotesPath)) text=System.IO.File.ReadAllText(NotesPath); } catch { canSave=false; }

            Avalonia.Controls.TextBox editor=new Avalonia.Controls.TextBox {
                Text= text,AcceptsReturn=true,AcceptsTab=true,TextWrapping=Avalonia.Media.TextWrapping.Wrap,
                Margin=new Avalonia.Thickness(10), VerticalContentAlignment=Avalonia.Layout.VerticalAlignment.Top,
                FontFamily=new Avalonia.Media.FontFamily(StringTable.Cm())};
            Avalonia.Controls.Button stampButton=new Avalonia.Controls.Button {
                Content=StringTable.CN(),
                Margin=new Avalonia.Thickness(10, 10, 0, 0)
            };
            stampButton.Click+=(_, _) => {
                // Appends a local-time timestamp and moves the caret to the end, so typing
                // continues after the stamp.
                editor.Text=editor.Text+StringTable.aCE()+System.DateTime.Now.ToString(StringTable.aCe())+StringTable.ci();
                editor.CaretIndex=editor.Text.Length;
                editor.Focus();
            };

            // isDirty is cleared before the write, so a failed write is not retried until the next
            // edit or until the window closes.
            Avalonia.Threading.DispatcherTimer saveTimer=new Avalonia.Threading.DispatcherTimer { Interval=System.TimeSpan.FromSeconds(1)} ;
            bool isDirty=false;
            // This handler is attached after Text was set from the file, so loading the file does
            // not count as an edit.
            editor.TextChanged+=(_, _) => isDirty=true;
            saveTimer.Tick+=(_, _) => {
                if(!isDirty||!canSave) return;
                isDirty=false;
                try {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NotesPath));
                    System.IO.File.WriteAllText(NotesPath, editor.Text??StringTable.E());
                } catch { }
            };
            saveTimer.Start();

            // Closing writes the text once more, whether or not it changed, unless the file could
            // not be read at load.
            Closed+=(_, _) => {
                saveTimer.Stop();
                if(canSave) try {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NotesPath));
                    System.IO.File.WriteAllText(NotesPath, editor.Text??StringTable.E());
                } catch { }
            };

            Avalonia.Controls.DockPanel root=new Avalonia.Controls.DockPanel();
            Avalonia.Controls.DockPanel.SetDock(stampButton, Avalonia.Controls.Dock.Top);
            root.Children.Add(stampButton);
            root.Children.Add(editor);
            Content=root;
        }
    }
    
}
