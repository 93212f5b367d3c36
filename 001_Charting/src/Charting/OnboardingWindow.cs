/*
 * Builds and runs a frameless first-run setup wizard over the settings and services reached
 * through a TradeManager. The wizard keeps a list of steps, each a title, a subtitle and a
 * builder. The constructor fills the list from one of two fixed sequences, chosen by
 * Program.Debug. ShowStep clamps the index, calls the builder again, and redraws the buttons and
 * the progress rail. Most step pages write each edit straight into the shared settings object and
 * save it at once, so nothing is lost when the page is rebuilt or the window is dismissed. Closing
 * always marks onboarding as done and saves. Only a non-debug finish queues the completion
 * callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using App.Resources;
using Flow.Core;
using Flow.Terminal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Charting
{
    // -----------------------------------------------------------------------
    // First-run wizard
    // -----------------------------------------------------------------------

    public sealed partial class OnboardingWindow : Window
    {
        /// <summary>
        /// Source of the settings object and of every service the steps drive (connection start,
        /// link status, license, basket data, messaging client).
        /// </summary>
        private readonly TradeManager _controller;
        /// <summary>
        /// Invoked only from Close, and only when the wizard finishes through Next on the last step
        /// outside debug mode.
        /// </summary>
        private readonly Action _onCompleted;
        /// <summary>
        /// Builders run again on every ShowStep, so a revisited page is rebuilt from the current
        /// settings rather than kept.
        /// </summary>
        private readonly List<(string Title, string Subtitle, Func<Control> Build)> _steps = new();
        /// <summary>
        /// Emptied and refilled with one button per step on every ShowStep.
        /// </summary>
        private readonly StackPanel _progress = new() { Spacing = 4 };
        private readonly ContentControl _body = new();
        private readonly Button _back = new() { Content = StringTable.kp() };
        private readonly Button _next = new() { Content = StringTable.kQ(), Classes = { StringTable.U() } };
        private readonly Button _skip = new() { Content = StringTable.nO(), Classes = { StringTable.X() } };
        /// <summary>
        /// Index of the shown step, kept within 0 to _steps.Count - 1 by ShowStep.
        /// </summary>
        private int _current;

        public OnboardingWindow(TradeManager controller, Action onCompleted)
        {
            _controller = controller;
            _onCompleted = onCompleted;
            Title = StringTable.no();
            Width = 920; Height = 640;
            MinWidth = 820; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // With no system frame and a transparent background, the rounded card built below is
            // the whole visible window, and its PointerPressed handler provides dragging.
            SystemDecorations = SystemDecorations.None;
            Background = Brushes.Transparent;
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            // If the icon asset cannot be opened, the exception is swallowed and the window opens
            // without an icon.
            try { Icon = new WindowIcon(AssetLoader.Open(new Uri(StringTable.DW()))); } catch { }

            // Debug mode gets five steps and the normal build gets eight. Both place the broker,
            // GEX and LSE pages at positions 1 to 3, and both use StringTable.ns() as the title of
            // the last step.
            if (Program.Debug)
            {
                _steps.Add((StringTable.nP(), StringTable.np(), StepReady));
                _steps.Add((StringTable.nQ(), StringTable.nq(), StepBroker));
                _steps.Add((StringTable.jZ(), StringTable.nR(), StepGex));
                _steps.Add((StringTable.nr(), StringTable.nS(), StepLse));
                _steps.Add((StringTable.ns(), StringTable.nT(), StepDebugSummary));
            }
            else
            {
                _steps.Add((StringTable.nP(), StringTable.nt(), StepWelcome));
                _steps.Add((StringTable.nU(), StringTable.nu(), StepBroker));
                _steps.Add((StringTable.jZ(), StringTable.nV(), StepGex));
                _steps.Add((StringTable.nv(), StringTable.nW(), StepLse));
                _steps.Add((StringTable.nw(), StringTable.nX(), StepFredEia));
                _steps.Add((StringTable.nx(), StringTable.nY(), StepTelegram));
                _steps.Add((StringTable.ny(), StringTable.nZ(), StepMcp));
                _steps.Add((StringTable.ns(), StringTable.hI(), StepSummary));
            }

            var rail = new Border
            {
                Width = 250, Padding = new Thickness(18, 22),
                Background = global::Charting.Theme.WithAlpha(Colors.Black, 0.25)
            };
            rail.BorderBrush = global::Charting.Theme.BorderStrong;
            rail.BorderThickness = new Thickness(0, 0, 1, 0);

            var nav = new Avalonia.Controls.StackPanel { Spacing = 18 };
            nav.Children.Add(new Avalonia.Controls.StackPanel { Spacing = 2, Children =
            {
                new TextBlock { Text = StringTable.nz(), FontSize = 18, FontWeight = FontWeight.Bold },
                new TextBlock { Text = Program.Debug ? StringTable.Oa()
                    : StringTable.OA(), Classes = { StringTable.R() } }
            }});
            nav.Children.Add(_progress);
            rail.Child = nav;

            // In a DockPanel the last child added fills the space left over. So the rail must be
            // docked left and added before mainArea, which then takes the rest.
            DockPanel.SetDock(rail, Dock.Left);

            var bottomBar = new DockPanel { Margin = new Thickness(32, 0, 32, 24) };
            var navButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            navButtons.Children.Add(_back); navButtons.Children.Add(_next);
            DockPanel.SetDock(navButtons, Dock.Right);
            bottomBar.Children.Add(navButtons);
            // The skip button's panel is the bottom bar's last child and is not docked, so it
            // fills the space left of the docked navigation buttons.
            bottomBar.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { _skip } });
            DockPanel.SetDock(bottomBar, Dock.Bottom);

            // bottomBar is added first and docked to the bottom, so the scroll viewer added next
            // fills everything above it.
            var mainArea = new DockPanel();
            mainArea.Children.Add(bottomBar);
            mainArea.Children.Add(new ScrollViewer { Content = new Border { Padding = new Thickness(36, 30, 36, 12), Child = _body } });

            var chrome = new DockPanel();
            chrome.Children.Add(rail);
            chrome.Children.Add(mainArea);

            var card = new Border
            {
                CornerRadius = new CornerRadius(16), ClipToBounds = true,
                BorderBrush = global::Charting.Theme.WithAlpha(global::Charting.Theme.BrandColor, 0.35), BorderThickness = new Thickness(1),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Avalonia.Media.Color.Parse(StringTable.OB()), 0),
                        new GradientStop(Avalonia.Media.Color.Parse(StringTable.Ob()), .5),
                        new GradientStop(Avalonia.Media.Color.Parse(StringTable.OC()), 1),
                    }
                },
                Child = chrome
            };
            // drag from anywhere on the chrome
            card.PointerPressed += (_, e) =>
            {
                // Dragging starts only when the press lands on a layout panel or plain text.
                // Presses on buttons, text boxes and combo boxes reach their own controls instead
                // of moving the window.
                if (e.Source is Border or StackPanel or DockPanel or TextBlock
                    && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
            };
            Content = card;

            // Back is hidden on step 0. Even if it fired there, ShowStep would clamp -1 back to 0.
            _back.Click += (_, _) => ShowStep(_current - 1);
            _next.Click += Next_Click;
            // Skip and Escape both close without launching. They still mark onboarding as done,
            // through Close.
            _skip.Click += (_, _) => Close(launch: false);
            KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(launch: false); };
            // Builds the first page and the rail. Until this call the body and the progress panel
            // are empty.
            ShowStep(0);
        }

        /// <summary>
        /// Goes through the same clamping as the buttons. With eight steps, GoToStep(99) shows step
        /// 7 and GoToStep(-5) shows step 0.
        /// </summary>
        public void GoToStep(int i) => ShowStep(i);

        private void ShowStep(int i)
        {
            // Needs at least one step, because Math.Clamp throws when the upper bound falls below
            // zero. Both constructor branches add five or more.
            _current = Math.Clamp(i, 0, _steps.Count - 1);
            // A fresh control tree replaces the old page. Status notes and unsaved control state
            // are lost, but values typed into fields survive because Field writes them to settings
            // on every change.
            _body.Content = _steps[_current].Build();

            _back.IsVisible = _current > 0;
            // The last step gets the finish label, whose text is the last step's own subtitle
            // string in each mode (nT or hI). Step 0 gets Oc(), and every other step gets kQ().
            // With eight steps, _current = 7 picks hI().
            _next.Content = _current == _steps.Count - 1 ? (Program.Debug ? StringTable.nT() : StringTable.hI())
                : _current == 0 ? StringTable.Oc() : StringTable.kQ();
            // On the last step, skip shows CR() but still calls Close(launch: false).
            _skip.Content = _current == _steps.Count - 1 ? StringTable.CR() : StringTable.nO();

            _progress.Children.Clear();
            for (int n = 0; n < _steps.Count; n++)
            {
                // C# for-loop variables are shared by every closure made in the loop. Without this
                // copy, every rail button would call ShowStep with the final value of n,
                // _steps.Count, which clamps to the last step.
                int step = n;
                // Dot colouring: the current step uses Brand, earlier steps use BrandSoft with the
                // OD() mark, and later steps get a faint fill showing their 1-based number. For
                // example, step index 2 shows "3".
                var dot = new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    Background = n == _current ? global::Charting.Theme.Brand : n < _current ? global::Charting.Theme.BrandSoft
                        : global::Charting.Theme.WithAlpha(global::Charting.Theme.ForegroundColor, 0.06),
                    Child = new TextBlock
                    {
                        Text = n < _current ? StringTable.OD() : (n + 1).ToString(),
                        FontSize = 11, FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = n == _current ? Brushes.White : n < _current ? global::Charting.Theme.Foreground : global::Charting.Theme.Muted
                    }
                };
                var label = new StackPanel
                {
                    Spacing = 0, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = _steps[n].Title, FontWeight = n == _current ? FontWeight.SemiBold : FontWeight.Normal,
                            Foreground = n == _current ? global::Charting.Theme.Foreground : global::Charting.Theme.Muted },
                        new TextBlock { Text = _steps[n].Subtitle, FontSize = 10.5, Foreground = global::Charting.Theme.WithAlpha(global::Charting.Theme.ForegroundColor, 0.4),
                            TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                };
                var item = new Button
                {
                    Classes = { StringTable.X() }, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 6),
                    Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
                        Children = { dot, label } }
                };
                // Sets the StringTable.V() class only on the current step's button and removes it
                // from the others.
                item.Classes.Set(StringTable.V(), n == _current);
                item.Click += (_, _) => ShowStep(step);
                _progress.Children.Add(item);
            }
        }

        private void Next_Click(object? sender, RoutedEventArgs e)
        {
            // On the last step Next finishes and launches. Anywhere else it advances one step.
            if (_current == _steps.Count - 1) Close(launch: true);
            else ShowStep(_current + 1);
        }

        private void Close(bool launch)
        {
            // The flag is set whether the user finished or skipped. A save failure is ignored and
            // the window still closes.
            _controller.GetSettings().OnboardingDone = true;
            try { _controller.GetSettings().Save(); } catch { }
            // Calls the inherited parameterless Window.Close, not this two-argument overload, so
            // there is no recursion.
            this.Close();
            // Posting at Background priority runs the callback after the close has been processed
            // on the UI thread. Debug mode never calls it.
            if (launch && !Program.Debug)
                Avalonia.Threading.Dispatcher.UIThread.Post(_onCompleted, Avalonia.Threading.DispatcherPriority.Background);
        }

        // -------- reusable wizard bits --------

        private static StackPanel Step(string heading, string body) => new()
        {
            Spacing = 14, MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock { Text = heading, FontSize = 24, FontWeight = FontWeight.Bold },
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap,
                    Foreground = global::Charting.Theme.Muted, FontSize = 13, LineHeight = 20 }
            }
        };

        /// <summary>
        /// Builds a numbered list with 1-based badges. An empty argument list returns an empty
        /// panel.
        /// </summary>
        private static Control Bullets(params string[] items)
        {
            var list = new StackPanel { Spacing = 10 };
            for (int i = 0; i < items.Length; i++)
            {
                list.Children.Add(new DockPanel { Children =
                {
                    new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                        Background = global::Charting.Theme.BrandSoft, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top,
                        Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 11, FontWeight = FontWeight.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                    new TextBlock { Text = items[i], TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 19 }
                }});
            }
            // Docks each row's badge, its first child, to the left, so the wrapping text fills the
            // rest of the row.
            foreach (var dp in list.Children.OfType<DockPanel>())
                DockPanel.SetDock(dp.Children[0], Dock.Left);
            return list;
        }

        private static Button LinkButton(string text, string url)
        {
            // The button text gets StringTable.Od() appended, and the tooltip shows the raw url.
            var b = new Button { Content = text + StringTable.Od(), Classes = { StringTable.X() }, Foreground = global::Charting.Theme.Brand };
            ToolTip.SetTip(b, url);
            // Opens the url through the OS shell. A failure to start the process is swallowed.
            b.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
            return b;
        }

        private static Control Field(string label, string value, Action<string> apply, bool mask = false, string? watermark = null)
        {
            // Every change is passed to apply as soon as it happens, with no explicit save step.
            // The setting tracks each keystroke.
            var tb = new TextBox { Text = value, Watermark = watermark, MinWidth = 380 };
            if (mask) { tb.PasswordChar = '•'; tb.Classes.Add(StringTable.OE()); }
            // A null Text is replaced by StringTable.E() before trimming, so apply always receives
            // a trimmed non-null string.
            tb.TextChanged += (_, _) => apply((tb.Text ?? StringTable.E()).Trim());
            return new StackPanel { Spacing = 6, Children = { new TextBlock { Text = label, FontWeight = FontWeight.SemiBold }, tb } };
        }

        private static TextBlock Note() => new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = global::Charting.Theme.Muted };

        /// <summary>
        /// Ok and Err prefix the message and colour it success or bearish. Info shows the text
        /// unprefixed in the muted colour.
        /// </summary>
        private static void Ok(TextBlock t, string text) { t.Text = StringTable.Oe() + text; t.Foreground = global::Charting.Theme.Success; }
        private static void Err(TextBlock t, string text) { t.Text = StringTable.OF() + text; t.Foreground = global::Charting.Theme.BearishBright; }
        private static void Info(TextBlock t, string text) { t.Text = text; t.Foreground = global::Charting.Theme.Muted; }

        /// <summary>
        /// Save errors are swallowed, so a failed write leaves the in-memory settings changed but
        /// unsaved, with no message.
        /// </summary>
        private void Persist() { try { _controller.GetSettings().Save(); } catch { } }

        /// <summary>
        /// OnOffText and YesNoText both map true to StringTable.OD() and false to StringTable.ol().
        /// </summary>
        internal static string OnOffText(bool on) => on ? StringTable.OD() : StringTable.ol();

        internal static string YesNoText(bool yes) => yes ? StringTable.OD() : StringTable.ol();

        // ---- steps ----

        private Control StepWelcome()
        {
            var s = Step(StringTable.Of(), StringTable.OG());
            // Four fixed bullets, followed by a small faded footnote also used by StepReady.
            s.Children.Add(Bullets(StringTable.Og(), StringTable.OH(), StringTable.Oh(), StringTable.OI()));
            s.Children.Add(new TextBlock { Text = StringTable.Oi(), Foreground = global::Charting.Theme.WithAlpha(global::Charting.Theme.ForegroundColor, 0.45), FontSize = 11.5 });
            return s;
        }

        private Control StepBroker()
        {
            var settings = _controller.GetSettings();
            var s = Step(StringTable.nU(), Program.Debug ? StringTable.Oj() : StringTable.OJ());
            var items = new[] { StringTable.OK(), StringTable.Ok(), StringTable.OL(), StringTable.Ol() };

            // Index 3 is the simulator. Settings store only UseSimulator, so the combo reopens at
            // 3 when it is set and at 0 otherwise.
            var combo = new ComboBox { ItemsSource = items, SelectedIndex = settings.UseSimulator ? 3 : 0, MinWidth = 300 };
            s.Children.Add(new StackPanel { Spacing = 6, Children = { new TextBlock { Text = StringTable.OM(), FontWeight = FontWeight.SemiBold }, combo } });

            var details = new ContentControl();
            s.Children.Add(details);

            // A token that is empty or equal to StringTable.aN() is replaced and saved as soon as
            // this page is built, even if the user never presses a button.
            if (settings.Token == "" || settings.Token == StringTable.aN())
            {
                settings.Token = GenerateAccessToken();
                Persist();
            }
            var tokenBox = new TextBox { Text = settings.Token, IsReadOnly = true, MinWidth = 300 };
            var copy = new Button { Content = StringTable.Om() };
            var regenerate = new Button { Content = StringTable.ON(), Classes = { StringTable.X() } };
            // Regenerating overwrites the setting, updates the read-only box and saves
            // immediately.
            regenerate.Click += (_, _) =>
            {
                settings.Token = GenerateAccessToken();
                tokenBox.Text = settings.Token;
                Persist();
            };
            var tokenRow = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = StringTable.On(), FontWeight = FontWeight.SemiBold },
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                        Children = { tokenBox, copy, regenerate } }
                }
            };
            s.Children.Add(tokenRow);

            var connectBtn = new Button { Content = StringTable.OO(), Classes = { StringTable.U() } };
            var status = Note();
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
                Children = { connectBtn, status } });

            void ShowDetails()
            {
                // Modes 0 to 2 hide nothing and share the final bullet aDs(). Mode 3 hides the
                // token row, relabels the connect button and shows two simulator bullets.
                int mode = combo.SelectedIndex;
                tokenRow.IsVisible = mode < 3; // not for the simulator
                connectBtn.Content = mode == 3 ? StringTable.aDR() : StringTable.OO();
                details.Content = mode switch
                {
                    0 => Bullets(StringTable.aDr(), StringTable.aDS(), StringTable.aDs()),
                    1 => Bullets(StringTable.aDT(), StringTable.aDt(), StringTable.aDs()),
                    2 => Bullets(StringTable.aDU(), StringTable.aDu(), StringTable.aDs()),
                    _ => Bullets(StringTable.aDV(), StringTable.aDv()),
                };
            }
            combo.SelectionChanged += (_, _) => ShowDetails();
            // Called once here so the details and the token-row visibility match the initial
            // selection before any change event fires.
            ShowDetails();

            copy.Click += async (_, _) =>
            {
                // With no top-level or clipboard available, the click does nothing. After a
                // successful copy the button label stays on aoH().
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                if (cb is null) return;
                await cb.SetTextAsync(settings.Token);
                copy.Content = StringTable.aoH();
            };

            connectBtn.Click += async (_, _) =>
            {
                // The choice is written to settings and saved before StartAsync, so the controller
                // starts in the mode selected in the combo.
                bool wantSim = combo.SelectedIndex == 3;
                settings.UseSimulator = wantSim;
                Persist();
                Info(status, wantSim ? StringTable.aoI() : StringTable.aoh());

                // A start failure shows the exception message and skips polling.
                try { await _controller.StartAsync(); }
                catch (Exception ex) { Err(status, ex.Message); return; }

                // wait for the link to come up
                for (int i = 0; i < 40; i++)
                {
                    // Polls 40 times at 250 ms, about 10 seconds, stopping early on Connected or
                    // Crashed. After that it reports the timeout message aok().
                    await System.Threading.Tasks.Task.Delay(250);

                    if (_controller.GetOrders().GetLinkStatus() == LinkStatus.Connected)
                    {
                        // + binds tighter than ?:, so the bridge name is appended only in the
                        // non-simulator case. When the status or its Bridge is null, aoJ() is used
                        // instead.
                        Ok(status, wantSim ? StringTable.aoj() : StringTable.aoi() + (_controller.GetState().GetStatus()?.Bridge ?? StringTable.aoJ()));
                        return;
                    }

                    if (_controller.GetOrders().GetLinkStatus() == LinkStatus.Crashed)
                    {
                        Err(status, StringTable.aoK());
                        return;
                    }
                }
                Err(status, StringTable.aok());
            };

            return s;
        }

        private Control StepGex()
        {
            var settings = _controller.GetSettings();
            var s = Step(StringTable.jZ(), StringTable.OP());
            // Each change goes to settings, to the license service and to disk. The field is
            // masked and shows StringTable.Op() as a watermark.
            var apiKey = Field(StringTable.hT(), settings.GexLevelsLicenseKey,
                v => { settings.GexLevelsLicenseKey = v; _controller.GetGexLicense().SetLicenseKey(v); Persist(); }, true, StringTable.Op());
            s.Children.Add(apiKey);

            var test = new Button { Content = StringTable.OQ(), Classes = { StringTable.U() } };
            var status = Note();
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
                Children = { test, status } });

            test.Click += async (_, _) =>
            {
                // An empty key is rejected before any reload is requested.
                if (settings.GexLevelsLicenseKey.Length == 0)
                {
                    Err(status, StringTable.aoL());
                    return;
                }
                Info(status, StringTable.aol());
                // Points the basket source at the last used underlying and forces a reload. The
                // check below reads that same symbol's basket.
                _controller.GetPnl().SetSymbol(settings.LastUnderlying);
                _controller.GetPnl().ReloadNow();

                // the license check comes back asynchronously: poll for the verdict
                for (int i = 0; i < 40; i++)
                {
                    // Polls 40 times at 300 ms, about 12 seconds. Success needs a non-null
                    // snapshot and a non-default licensedAt, and it is checked before the error. A
                    // basket carrying both counts as success.
                    await Task.Delay(300);
                    var (snap, _, error, licensedAt) = _controller.GetPnl().GetBasket(settings.LastUnderlying);
                    if (snap != null && licensedAt != default)
                    { Ok(status, StringTable.aoM() + settings.LastUnderlying + StringTable.aom()); return; }
                    if (error != null) { Err(status, error); return; }
                }
                Err(status, StringTable.aoN());
            };
            return s;
        }

        private Control StepLse()
        {
            // The handler carries the owner, the settings and the status note, so its methods can
            // be used directly as the field callback and the click handler.
            var handler = new LseKeyHandler { Owner = this, Settings = _controller.GetSettings() };
            var s = Step(StringTable.nv(), StringTable.Oq());
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = { LinkButton(StringTable.OR(), StringTable.Or()) } });
            s.Children.Add(Field(StringTable.OS(), handler.Settings.LseApiKey,
                handler.OnKeySaved, true, StringTable.Os()));
            var test = new Button { Content = StringTable.OQ(), Classes = { StringTable.U() } };
            // Assigned before the test button is shown, so OnSaveClicked always finds a status
            // note.
            handler.StatusText = Note();
            test.Click += handler.OnSaveClicked;
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
                Children = { test, handler.StatusText } });
            return s;
        }

        private Control StepFredEia()
        {
            var settings = _controller.GetSettings();
            var s = Step(StringTable.OT(), StringTable.Ot());
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4,
                Children = { LinkButton(StringTable.OU(), StringTable.Ou()), LinkButton(StringTable.OV(), StringTable.Ov()) } });
            // FRED and EIA keys are masked. The SecContact field is left unmasked and has a
            // watermark.
            s.Children.Add(Field(StringTable.OW(), settings.FredApiKey,
                v => { settings.FredApiKey = v; Persist(); }, true));
            s.Children.Add(Field(StringTable.Ow(), settings.EiaApiKey,
                v => { settings.EiaApiKey = v; Persist(); }, true));
            s.Children.Add(Field(StringTable.OX(), settings.SecContact,
                v => { settings.SecContact = v; Persist(); }, false, StringTable.Ox()));
            return s;
        }

        private Control StepTelegram()
        {
            var settings = _controller.GetSettings();
            var s = Step(StringTable.OY(), StringTable.Oy());
            s.Children.Add(Bullets(StringTable.OZ(), StringTable.Oz(), StringTable.oA()));
            s.Children.Add(Field(StringTable.iF(), settings.TelegramToken,
                v => { settings.TelegramToken = v; Persist(); }, true));
            var test = new Button { Content = StringTable.oa(), Classes = { StringTable.U() } };
            var status = Note();
            s.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
                Children = { test, status } });

            test.Click += async (_, _) =>
            {
                // An empty token is reported at once and no request is made.
                if (settings.TelegramToken.Length == 0)
                {
                    Err(status, StringTable.aoo());
                    return;
                }
                Info(status, StringTable.aoP());
                try
                {
                    // A 15-second timeout. A timeout, a network error or a non-success status all
                    // land in the catch below and show the exception message.
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    var root = await http.GetStringAsync(StringTable.aOT() + settings.TelegramToken + StringTable.aOt());
                    // Every match of the aOU() pattern counts as a candidate chat. With none, the
                    // user sees aop() and nothing is changed.
                    var ids = System.Text.RegularExpressions.Regex.Matches(root, StringTable.aOU());
                    if (ids.Count == 0) { Err(status, StringTable.aop()); return; }

                    settings.TelegramChatId = ids[^1].Groups[1].Value;   // most recent chat
                    // The chat id and the enabled flag are saved before the test message is sent,
                    // so they stay set even if sending fails.
                    settings.TelegramEnabled = true;
                    Persist();
                    _controller.GetTelegram().SetToken(settings.TelegramToken);
                    _controller.GetTelegram().SetChatId(settings.TelegramChatId);
                    // The client is given the token and chat id first. A failed send shows the
                    // client's last error, or aoR() when there is none.
                    bool sent = await _controller.GetTelegram().SendAsync(StringTable.aoQ());
                    if (sent) Ok(status, StringTable.aoq());
                    else Err(status, _controller.GetTelegram().GetLastError() ?? StringTable.aoR());
                }
                catch (Exception ex) { Err(status, ex.Message); }
            };
            return s;
        }

        /// <summary>
        /// Eight random bytes give 16 hex characters. They are lowercased because
        /// Convert.ToHexString returns uppercase, and the prefix Oo() goes in front.
        /// </summary>
        private static string GenerateAccessToken() =>
            StringTable.Oo() + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

        private Control StepMcp()
        {
            var settings = _controller.GetSettings();
            var s = Step(StringTable.oB(), StringTable.ob());

            // Both the on and off content are ic(). Each toggle writes McpEnabled and saves at
            // once.
            var toggle = new ToggleSwitch { IsChecked = settings.McpEnabled, OnContent = StringTable.ic(), OffContent = StringTable.ic() };
            toggle.IsCheckedChanged += (_, _) => { settings.McpEnabled = toggle.IsChecked == true; Persist(); };
            s.Children.Add(toggle);

            // Built from the running executable's path. A null ProcessPath is joined as an empty
            // string by string concatenation.
            string configJson = StringTable.oC() + System.Environment.ProcessPath + StringTable.oc();
            var box = new TextBox { Text = configJson, IsReadOnly = true, FontFamily = new FontFamily(StringTable.Cm()), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            var copy = new Button { Content = StringTable.oD() };
            // Copies the same string shown in the box. The label change to aoH() stays until the
            // page is rebuilt.
            copy.Click += async (_, _) =>
            {
                var cb = TopLevel.GetTopLevel(this)?.Clipboard;
                if (cb is null) return;
                await cb.SetTextAsync(configJson);
                copy.Content = StringTable.aoH();
            };
            s.Children.Add(new TextBlock { Text = StringTable.od(), TextWrapping = TextWrapping.Wrap, Foreground = global::Charting.Theme.Muted });
            s.Children.Add(box);
            s.Children.Add(copy);
            return s;
        }

        private Control StepReady()
        {
            // The debug-mode counterpart of StepWelcome, with four bullets and the shared faded
            // footnote.
            var s = Step(StringTable.Cr(), StringTable.oE());
            s.Children.Add(Bullets(StringTable.oe(), StringTable.oF(), StringTable.of(), StringTable.oG()));
            s.Children.Add(new TextBlock { Text = StringTable.Oi(), Foreground = global::Charting.Theme.WithAlpha(global::Charting.Theme.ForegroundColor, 0.45), FontSize = 11.5 });
            return s;
        }

        private Control StepDebugSummary()
        {
            // Read when the page is built. Because ShowStep rebuilds pages, it reflects edits made
            // on earlier steps.
            var s = Step(StringTable.og(), StringTable.oH());
            var settings = _controller.GetSettings();
            s.Children.Add(new TextBlock
            {
                Text = $"{OnOffText(!settings.UseSimulator)}{StringTable.oh()}{(settings.UseSimulator ? StringTable.oI() : StringTable.E())}{StringTable.ci()}{OnOffText(settings.GexLevelsLicenseKey.Length > 0)}{StringTable.oi()}{OnOffText(settings.LseApiKey.Length > 0)}{StringTable.oJ()}",
                FontSize = 13, LineHeight = 24
            });
            return s;
        }

        private Control StepSummary()
        {
            var s = Step(StringTable.og(), StringTable.oj());
            var settings = _controller.GetSettings();
            s.Children.Add(new TextBlock
            {
                Text = $"{YesNoText(!settings.UseSimulator)}{StringTable.oh()}{(settings.UseSimulator ? StringTable.oI() : StringTable.E())}{StringTable.ci()}{YesNoText(settings.GexLevelsLicenseKey.Length > 0)}{StringTable.oi()}{YesNoText(settings.LseApiKey.Length > 0)}{StringTable.oK()}{YesNoText(settings.FredApiKey.Length > 0 || settings.EiaApiKey.Length > 0)}{StringTable.ok()}{YesNoText(settings.TelegramEnabled)}{StringTable.oL()}",
                FontSize = 13, LineHeight = 24
            });
            return s;
        }

        private sealed partial class LseKeyHandler
        {
            /// <summary>
            /// All three fields are set by object initializers in StepLse, and StatusText is set
            /// just after. They must be filled before either method runs.
            /// </summary>
            internal AppSettings Settings = null!;
            internal OnboardingWindow Owner = null!;
            internal TextBlock StatusText = null!;

            internal void OnKeySaved(string key)
            {
                // Called on every change of the field, so the key in settings always matches the
                // trimmed text box.
                Settings.LseApiKey = key;
                Owner.Persist();
            }

            /// <summary>Saves the key and says whether one is set.</summary>
            internal void OnSaveClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                // The key is already in settings through OnKeySaved, so this only saves again. The
                // status reflects whether the stored key is non-empty, and no network check is
                // made.
                Owner.Persist();
                StatusText.Text = Settings.LseApiKey.Length > 0 ? StringTable.StatusOn() : StringTable.StatusOff();
            }
        }
    }
}
