/*
 * Draws a guided tour on top of other controls: a dimmed layer with a rounded hole around the
 * current step's target control, and a card with the step counter, title, description and back,
 * next and skip buttons. Show stores the steps and callbacks, and ApplyStep fills the card. On a
 * later Background-priority dispatcher pass, ApplyStep finds the target's rectangle in overlay
 * coordinates and starts a timer-driven animation toward it. Each tick moves currentRect toward
 * toRect, places the card and repaints the nested Spotlight child, which draws by calling back
 * into DrawOverlay. Keys, buttons and size changes all go through ApplyStep or Close.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Charting
{
    public sealed class TourOverlay : Canvas
    {
        const double CardWidth = 360d;
        const double CardCornerRadius = 12d;
        const double AnimationDurationMs = 260d;
        const double CardGap = 18d;
        const int FrameIntervalMs = 16;

        /// <summary>
        /// These defaults let ApplyStep and Close run before Show without null checks; an empty
        /// list makes ApplyStep return at once.
        /// </summary>
        List<TourStep> steps = new();
        int stepIndex;
        Action<string> stepChanged = _ => { };
        Action closed = () => { };
        /// <summary>
        /// currentRect is the hole that is drawn now; fromRect and toRect are the two ends of the
        /// running animation.
        /// </summary>
        Rect currentRect;
        Rect fromRect;
        Rect toRect;
        DateTime animationStart;
        readonly DispatcherTimer animationTimer;
        readonly Border card;
        readonly TextBlock stepLabel;
        readonly TextBlock titleLabel;
        readonly TextBlock descriptionLabel;
        readonly Button backButton;
        readonly Button nextButton;
        readonly Button skipButton;
        readonly Spotlight spotlight;

        public TourOverlay()
        {
            stepLabel = new TextBlock { Classes = { "avalonia-rayon-adim" } };
            titleLabel = new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold };
            descriptionLabel = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 19,
                Foreground = global::Charting.Theme.MutedText
            };
            backButton = new Button { Content = "Geri" };
            nextButton = new Button { Content = "Ileri", Classes = { "avalonia-rayon-ileri" } };
            skipButton = new Button { Content = "Atla", Classes = { "avalonia-rayon-ok" } };
            IsVisible = false;
            // A transparent brush, unlike a null one, makes the whole canvas hit-testable, so
            // pointer input does not reach the controls beneath while the tour is open.
            Background = Brushes.Transparent;
            var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var navigation = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { backButton, nextButton }
            };
            // The navigation buttons dock to the right; skip is added last, so it fills the
            // remaining space on the left.
            DockPanel.SetDock(navigation, Dock.Right);
            footer.Children.Add(navigation);
            footer.Children.Add(skipButton);
            var border = new Border
            {
                Width = CardWidth,
                Padding = new Thickness(20, 18),
                CornerRadius = new CornerRadius(CardCornerRadius),
                Background = new SolidColorBrush(Color.Parse("#E61C1320")),
                BorderBrush = global::Charting.Theme.WithAlpha(global::Charting.Theme.Accent, 0.6),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 24 64 0 rgba(0,0,0,0.42)"),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children = { stepLabel, titleLabel, descriptionLabel, footer }
                }
            };
            card = border;
            // The spotlight is added before the card, so the card is drawn above the dimmed layer.
            spotlight = new Spotlight { Owner = this };
            Children.Add(spotlight);
            Children.Add(card);
            backButton.Click += OnBackClick;
            nextButton.Click += OnNextClick;
            skipButton.Click += OnSkipClick;
            // The timer starts disabled; only ApplyStep starts it, and UpdateAnimation stops it
            // once the animation ends.
            animationTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(FrameIntervalMs), DispatcherPriority.Normal, OnTimerTick)
            {
                IsEnabled = false
            };
            // Focusable must be true for the Focus call in Show to take keyboard focus, so that
            // these key handlers receive input.
            KeyDown += HandleKeyDown;
            Focusable = true;
        }

        public void Show(List<TourStep> tourSteps, Action<string> onStepChanged, Action onClosed)
        {
            // The list is kept by reference, so later changes to it by the caller affect this
            // tour.
            steps = tourSteps;
            stepChanged = onStepChanged;
            closed = onClosed;
            IsVisible = true;
            spotlight.Width = Bounds.Width;
            spotlight.Height = Bounds.Height;
            // All three rectangles start as a zero-size point at the centre, so the first hole
            // grows out from the middle. Bounds may still be zero here; OnSizeChanged reapplies
            // the step once a real size arrives.
            fromRect = currentRect = toRect = new Rect(Bounds.Width / 2, Bounds.Height / 2, 0, 0);
            Focus();
            ApplyStep(0);
        }

        /// <summary>
        /// Close keeps steps and stepIndex; a later Show replaces them.
        /// </summary>
        void Close()
        {
            IsVisible = false;
            animationTimer.Stop();
            closed();
        }

        void HandleKeyDown(object? sender, KeyEventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            // Enter, Space and Right act like the next button: on the last step they close the
            // tour.
            if (e.Key is Key.Enter or Key.Space or Key.Right)
            {
                if (stepIndex >= steps.Count - 1)
                {
                    Close();
                }
                else
                {
                    ApplyStep(stepIndex + 1);
                }

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Left)
            {
                // Left on the first step clamps back to index 0 and reapplies the same step.
                ApplyStep(stepIndex - 1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        public void GoToStep(int index) => ApplyStep(index);
        void ApplyStep(int index)
        {
            if (steps.Count == 0)
                return;
            // Out-of-range indexes are clamped, not rejected: with 3 steps, -1 becomes 0 and 5
            // becomes 2.
            stepIndex = Math.Clamp(index, 0, steps.Count - 1);
            var step = steps[stepIndex];
            // The page callback runs before the target is looked up. The lookup is posted at
            // Background priority, so the page change can be laid out before the target's position
            // is read.
            stepChanged(step.GetPage());
            stepLabel.Text = $"{stepIndex + 1} / {steps.Count}";
            titleLabel.Text = step.GetTitle();
            descriptionLabel.Text = step.GetDescription();
            backButton.IsVisible = stepIndex > 0;
            nextButton.Content = stepIndex == steps.Count - 1 ? "Son adim" : "Ileri";
            Dispatcher.UIThread.Post(() =>
            {
                // The fallback is a 2x2 rectangle at the centre, used when the target is null, not
                // visible, or cannot be translated.
                var centerX = Bounds.Width / 2 - 1;
                var centerY = Bounds.Height / 2 - 1;
                Rect targetRect = new Rect(centerX, centerY, 2, 2);
                Avalonia.Controls.Control? target = step.Target();
                if (target is { IsEffectivelyVisible: true })
                {
                    Point? origin = target
                        .TranslatePoint(new Point(0, 0), this);
                    // TranslatePoint returns null when the target and this overlay share no visual
                    // tree; the fallback then stays.
                    if (origin is { } topLeft)
                    {
                        // The hole is padded by 6 and then kept 4 inside the overlay edges. In an
                        // 800x600 overlay, a 100x40 target at (0,0) becomes (-6,-6,112,52), then
                        // (4,4,102,42).
                        targetRect = new Rect(topLeft, target.Bounds.Size)
                            .Inflate(6)
                            .Intersect(new Rect(Bounds.Size).Deflate(4));
                    }
                }

                // The new animation starts from wherever the hole is now, so changing step
                // mid-animation does not make it jump.
                fromRect = currentRect;
                toRect = targetRect;
                animationStart = DateTime.UtcNow;
                // When this environment variable is set, each resolved step is appended to the
                // file it names as a diagnostic line.
                var logPath = Environment.GetEnvironmentVariable("TEST_RAYON");
                if (logPath != null)
                {
                    System.IO.File.AppendAllText(
                        logPath,
                        $"STEP_{this.stepIndex}_TARGET={target?.GetType().Name} " +
                        $"VISIBLE={target?.IsEffectivelyVisible} BOUNDS={this.Bounds} " +
                        $"RECT={targetRect}" +
                        Environment.NewLine
                    );
                }

                UpdateAnimation();
                animationTimer.Start();
            }, DispatcherPriority.Background);
        }

        void UpdateAnimation()
        {
            // f is the share of the 260 ms duration that has passed, clamped to 0..1.
            var f = Math.Clamp((DateTime.UtcNow - animationStart).TotalMilliseconds / AnimationDurationMs, 0, 1);
            // Cubic ease-out: at 130 ms the linear 0.5 becomes 1 - 0.125 = 0.875, so the motion is
            // fast at first and slows toward the end.
            f = 1 - Math.Pow(1 - f, 3);
            currentRect = new Rect(
                Lerp(fromRect.X, toRect.X, f), Lerp(fromRect.Y, toRect.Y, f),
                Lerp(fromRect.Width, toRect.Width, f), Lerp(fromRect.Height, toRect.Height, f)
            );
            PositionCard();
            spotlight.InvalidateVisual();
            if (f >= 1) animationTimer.Stop();
        }

        static double Lerp(double from, double to, double t) => from + (to - from) * t;

        void PositionCard()
        {
            // The card is measured at its fixed width with unbounded height, to get the height it
            // needs for the current text.
            card.Measure(new Size(card.Width, double.PositiveInfinity));
            var cardWidth = card.Width;
            var cardHeight = card.DesiredSize.Height;
            // The area is at least the card size plus 20, so every clamp range below keeps its
            // minimum at or below its maximum.
            var areaWidth = Math.Max(Bounds.Width, cardWidth + 20);
            var areaHeight = Math.Max(Bounds.Height, cardHeight + 20);
            // The card is placed against the final target rectangle, not the animated one, so it
            // moves at once while the hole is still animating.
            var rect = toRect;

            // The card tries the right of the target, then the left, below, above, and finally a
            // clamped spot near the target's bottom. For a 100x40 target at x=700 in an 800-wide
            // overlay, the right fails (700+100+18+360 > 790); the left fits because 700-18-360 >
            // 10.
            var position =
                rect.Right + CardGap + cardWidth < areaWidth - 10
                    ? new Point(rect.Right + CardGap, Math.Clamp(rect.Y, 10, areaHeight - cardHeight - 10))
                    : rect.X - CardGap - cardWidth > 10
                        ? new Point(rect.X - CardGap - cardWidth, Math.Clamp(rect.Y, 10, areaHeight - cardHeight - 10))
                        : rect.Bottom + CardGap + cardHeight < areaHeight - 10
                            ? new Point(Math.Clamp(rect.X, 10, areaWidth - cardWidth - 10), rect.Bottom + CardGap)
                            : rect.Y - CardGap - cardHeight > 10
                                ? new Point(Math.Clamp(rect.X, 10, areaWidth - cardWidth - 10), rect.Y - CardGap - cardHeight)
                                : new Point(
                                    Math.Clamp(rect.Center.X - cardWidth / 2, 10, areaWidth - cardWidth - 10),
                                    Math.Clamp(rect.Bottom - cardHeight - 24, 10, areaHeight - cardHeight - 10)
                                );
            Canvas.SetLeft(card, position.X);
            Canvas.SetTop(card, position.Y);
        }

        internal void DrawOverlay(DrawingContext drawingContext)
        {
            if (!IsVisible)
                return;
            var bounds = new Rect(Bounds.Size);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Under the even-odd rule the area inside both the outer rectangle and the inner
                // rounded rectangle stays unfilled, which cuts the hole.
                context.SetFillRule(FillRule.EvenOdd);
                context.BeginFigure(bounds.TopLeft, true);
                context.LineTo(bounds.TopRight);
                context.LineTo(bounds.BottomRight);
                context.LineTo(bounds.BottomLeft);
                context.EndFigure(true);

                Rect rect = currentRect;
                // The corner radius is at most half the shorter side, so the arcs never overlap: a
                // 2x2 fallback gives 1, and the zero-size start gives 0.
                var rr = Math.Min(10, Math.Min(rect.Width, rect.Height) / 2);
                context.BeginFigure(new Point(rect.X + rr, rect.Y), true);
                context.LineTo(new Point(rect.Right - rr, rect.Y));
                context.ArcTo(new Point(rect.Right, rect.Y + rr), new Size(rr, rr), 0, false,
                    SweepDirection.Clockwise);
                context.LineTo(new Point(rect.Right, rect.Bottom - rr));
                context.ArcTo(new Point(rect.Right - rr, rect.Bottom), new Size(rr, rr), 0, false,
                    SweepDirection.Clockwise);
                context.LineTo(new Point(rect.X + rr, rect.Bottom));
                context.ArcTo(new Point(rect.X, rect.Bottom - rr), new Size(rr, rr), 0, false,
                    SweepDirection.Clockwise);
                context.LineTo(new Point(rect.X, rect.Y + rr));
                context.ArcTo(new Point(rect.X + rr, rect.Y), new Size(rr, rr), 0, false, SweepDirection.Clockwise);
                context.EndFigure(true);
            }

            drawingContext.DrawGeometry(new SolidColorBrush(Color.FromArgb(185, 3, 3, 8)), null, geometry);
            // The outline is stroked twice, first with a wide translucent pen and then with a thin
            // one, using a fixed radius of 10.
            RoundedRect rounded = new RoundedRect(currentRect, 10);
            drawingContext.DrawRectangle(null,
                new Pen(new SolidColorBrush(Color.FromArgb(70, 124, 92, 255)), 8), rounded);
            drawingContext.DrawRectangle(null,
                new Pen(new SolidColorBrush(Color.FromArgb(230, 167, 139, 250)), 1.6), rounded);
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // The spotlight is kept the same size as the overlay so its drawing covers the whole
            // area. While the tour is shown, the step is reapplied so the hole is placed again
            // after layout changes.
            spotlight.Width = e.NewSize.Width;
            spotlight.Height = e.NewSize.Height;
            if (IsVisible)
                ApplyStep(stepIndex);
        }
        void OnBackClick(object? sender, RoutedEventArgs e) => ApplyStep(stepIndex - 1);
        void OnNextClick(object? sender, RoutedEventArgs e)
        {
            if (stepIndex >= steps.Count - 1)
                Close();
            else
                ApplyStep(stepIndex + 1);
        }

        void OnSkipClick(object? sender, RoutedEventArgs e) => Close();
        void OnTimerTick(object? sender, EventArgs e) => UpdateAnimation();

        /// <summary>
        /// Spotlight only forwards rendering to its owner; the constructor sets Owner before the
        /// spotlight is added to the tree.
        /// </summary>
        sealed class Spotlight : Control
        {
            public TourOverlay Owner = null!;

            public override void Render(DrawingContext context) => Owner.DrawOverlay(context);
        }
    }
}
