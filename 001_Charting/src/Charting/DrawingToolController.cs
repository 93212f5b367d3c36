using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Media;
using Flow.Protocol;
using Flow.Terminal.Controls;

namespace Charting {
    /// <summary>
    /// Drawing tools on the chart: trendlines, fib, channels, supply/demand, shapes, callout, Elliott, position planners.
    /// </summary>
    public sealed partial class DrawingToolController {
        /// <summary>
        /// Process-wide drawing store. Every method here reads the drawing list through it and
        /// persists changes with its Save call.
        /// </summary>
        private readonly DrawingStore store = DrawingStore.GetInstance();

        /// <summary>
        /// Starts at the first DefaultColors entry. HandlePointerDown copies it into each new
        /// drawing, and SetColor replaces it.
        /// </summary>
        private string currentColor = DefaultColors[0];

        /// <summary>Drawing colors.</summary>
        public static readonly string[] DefaultColors = new[] { StringTable.RG(), StringTable.al(), StringTable.RC(), StringTable.RD(), StringTable.aL(), StringTable.Re(), StringTable.xR() };

        /// <summary>Fib levels.</summary>
        private static readonly double[] FibLevels = { 0.0, 0.236, 0.382, 0.5, 0.618, 0.786, 1.0, 1.272, 1.618 };

        private static readonly double[] FibExtensionLevels = { 0.0, 0.618, 1.0, 1.272, 1.618, 2.0, 2.618 };

        private static readonly int[] FibTimeSequence = { 0, 1, 2, 3, 5, 8, 13, 21, 34, 55, 89 };

        private static readonly double[] FibFanLevels = { 0.236, 0.382, 0.5, 0.618, 0.786 };

        /// <summary>
        /// Ratio/label pairs that run from 8 down to 0.125. Each ratio is paired with a label
        /// string from StringTable.
        /// </summary>
        private static readonly (double Ratio, string Label)[] GannRatios = {
            (8.0, StringTable.aaP()),
            (4.0, StringTable.aap()),
            (3.0, StringTable.aaQ()),
            (2.0, StringTable.aaq()),
            (1.0, StringTable.aak()),
            (0.5, StringTable.aaR()),
            (1.0 / 3.0, StringTable.aar()),
            (0.25, StringTable.aaS()),
            (0.125, StringTable.aas())
        };

        /// <summary>
        /// DrawTool.None means no tool is armed. A press then selects or drags an existing drawing
        /// instead of starting a new one.
        /// </summary>
        private DrawTool currentTool = DrawTool.None;

        /// <summary>
        /// Passed as the last argument of ToChartPoint when placing points and dragging handles.
        /// Body drags always pass false.
        /// </summary>
        private bool isPinned;

        /// <summary>
        /// While set, HandlePointerDown, RemoveHitDrawing and IsHit refuse input, and Render
        /// returns before drawing anything.
        /// </summary>
        private bool isLocked;

        /// <summary>
        /// While set, FinishDrawing returns right after saving. The current tool therefore stays
        /// armed for the next drawing, and changed is not raised.
        /// </summary>
        private bool isHidden;

        /// <summary>Last position label rectangle (in screen coordinates) + drawing identifier — for click.</summary>
        private (Rect Bounds, string Id)? labelHit;

        /// <summary>
        /// Set from outside and read only by DrawPositionLabel. A value of 0 or less is treated as
        /// no price, so a position is never shown as triggered.
        /// </summary>
        private double lastPrice;

        /// <summary>Tool mode ended.</summary>
        private event Action changed;

        /// <summary>Position label clicked.</summary>
        private event Action<ChartDrawing> labelClicked;

        /// <summary>Text/callout needs editing.</summary>
        private event Action<ChartDrawing> textRequested;

        /// <summary>The drawing in progress is placed by clicks rather than by dragging.</summary>
        private bool awaitingClick;

        /// <summary>
        /// Screen point of the press that created ActiveDrawing. HandlePointerUp measures the
        /// release against it to decide between drag placement and click placement.
        /// </summary>
        private Point pressPoint;

        /// <summary>
        /// Snapshot taken at press time: the drawing, the handle index (-1 for the body), the chart
        /// point under the press, a deep copy of the points, and the stop and target. Each drag
        /// event applies its offset to this snapshot, so repeated moves do not accumulate rounding
        /// or error.
        /// </summary>
        private (ChartDrawing Drawing, int Handle, DPoint Start, List<DPoint> StartPoints, double StartStop, double StartTarget)? drag;

        public DrawingStore GetContext() {
            return store;
        }

        public DrawTool GetCurrentTool() {
            return currentTool;
        }

        public void SetCurrentTool(DrawTool tool) {
            currentTool = tool;
        }

        public bool GetIsPinned() {
            return isPinned;
        }

        public void SetIsPinned(bool value) {
            isPinned = value;
        }

        public bool GetIsLocked() {
            return isLocked;
        }

        public void SetIsLocked(bool value) {
            isLocked = value;
        }

        public bool GetIsHidden() {
            return isHidden;
        }

        public void SetIsHidden(bool value) {
            isHidden = value;
        }

        /// <summary>Color used for newly drawn drawings.</summary>
        public string GetSelectedId() {
            return currentColor;
        }

        public void SetSelectedId(string value) {
            currentColor = value;
        }

        /// <summary>Selected drawing (Id); color changes apply to it and hold for newly drawn ones.</summary>
        public string HintText { get; set; }

        /// <summary>New drawing being drawn — previewed up to release.</summary>
        public ChartDrawing ActiveDrawing { get; private set; }

        /// <summary>
        /// Subscribes to the end of tool mode. It is raised by FinishDrawing (unless hidden is set)
        /// and by CancelDrawing when a tool was armed.
        /// </summary>
        public void AddChanged(Action handler) {
            changed += handler;
        }

        public void RemoveChanged(Action handler) {
            changed -= handler;
        }

        /// <summary>
        /// This overload subscribes to position-label clicks, which are raised from
        /// HandlePointerDown when a press lands inside labelHit.
        /// </summary>
        public void AddChanged(Action<ChartDrawing> handler) {
            labelClicked += handler;
        }

        public void RemoveChanged(Action<ChartDrawing> handler) {
            labelClicked -= handler;
        }

        public double GetLastPrice() {
            return lastPrice;
        }

        public void SetLastPrice(double value) {
            lastPrice = value;
        }

        /// <summary>
        /// Raised for a freshly placed Text drawing and for a double-click on a Text or Callout
        /// drawing.
        /// </summary>
        public void AddTextRequested(Action<ChartDrawing> handler) {
            textRequested += handler;
        }

        public void RemoveTextRequested(Action<ChartDrawing> handler) {
            textRequested -= handler;
        }

        /// <summary>
        /// Linear search of the whole store by HintText. It yields null when nothing is selected or
        /// the id no longer exists.
        /// </summary>
        public ChartDrawing SelectedDrawing {
            get {
                return GetContext().GetDrawings().FirstOrDefault(d => d.Id == HintText);
            }
        }

        /// <summary>
        /// True while a new drawing is being placed or an existing one is being dragged.
        /// </summary>
        public bool HasPending() {
            return ActiveDrawing != null || drag.HasValue;
        }

        /// <summary>Number of points a tool needs.</summary>
        private static int RequiredPoints(DrawTool tool) {
            // Long and Short report 1 because HandlePointerDown adds their second point (the right
            // edge of the box) itself.
            switch (tool) {
                case DrawTool.HLine:
                case DrawTool.HRay:
                case DrawTool.VLine:
                case DrawTool.Long:
                case DrawTool.Short:
                case DrawTool.Text:
                    return 1;
                case DrawTool.Channel:
                case DrawTool.Pitchfork:
                case DrawTool.FibExt:
                case DrawTool.Triangle:
                case DrawTool.ElliottAbc:
                    return 3;
                case DrawTool.Elliott:
                    return 5;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Maps the timestamp through the transform's time-to-X function and the price through its
        /// price-to-Y function.
        /// </summary>
        private static Point ToScreen(ChartTransform transform, DPoint point) {
            return new Point(transform.GetTimeToX().Invoke(point.Ts), transform.GetPriceToY().Invoke(point.Px));
        }

        /// <summary>
        /// Click: starts a new drawing, adds a point to one in progress, selects a drawing to drag or
        /// requests text editing on double-click. Returns true if the click was handled.
        /// </summary>
        public bool HandlePointerDown(ChartTransform transform, Point point, string root, int clickCount, int stopTicks, int targetTicks, int quantity) {
            // Checks run in a fixed order: lock, position label, continuing a click-by-click
            // drawing, starting a new drawing, then hit-testing existing drawings.
            if (GetIsLocked()) { return false; }
            // labelHit comes from the last Render. A press on the label therefore wins over every
            // other action, even while a tool is armed.
            if (labelHit.HasValue && labelHit.Value.Bounds.Contains(point)) {
                string labelId = labelHit.Value.Id;
                ChartDrawing labelled = GetContext().GetDrawings().FirstOrDefault(d => d.Id == labelId);
                if (labelled != null) { labelClicked?.Invoke(labelled); return true; }
            }

            // In click mode the last point is the rubber-band preview. The click fixes it, then
            // either appends a new preview point or finishes the drawing. Example for Channel,
            // which needs 3 points: the press gives 2 points, a dragged release appends a third,
            // and the next click sets Pts[2]; since the count now equals 3, the drawing finishes.
            if (ActiveDrawing != null && awaitingClick) {
                List<DPoint> pts = ActiveDrawing.Pts;
                pts[pts.Count - 1] = ToChartPoint(transform, point, GetIsPinned());
                if (ActiveDrawing.Pts.Count < RequiredPoints(ActiveDrawing.Tool)) { ActiveDrawing.Pts.Add(ToChartPoint(transform, point, GetIsPinned())); }
                else { FinishDrawing(); }

                return true;
            }

            // Only a press inside the plot bounds starts a drawing. A press outside falls through
            // to the hit test below.
            if (GetCurrentTool() != DrawTool.None) {
                Rect bounds = transform.GetBounds();
                if (bounds.Contains(point)) {
                    DPoint start = ToChartPoint(transform, point, GetIsPinned());
                    // Quantity is clamped to at least 1, and the drawing takes the current color.
                    ChartDrawing drawing = new ChartDrawing { Root = root, Tool = GetCurrentTool(), Color = GetSelectedId(), Qty = Math.Max(1, quantity) };
                    drawing.Pts.Add(start);
                    DrawTool tool = GetCurrentTool();
                    if (tool == DrawTool.Long || tool == DrawTool.Short) {
                        // Falls back to 0.25 when the instrument reports a non-positive tick size.
                        double tickSize = transform.GetInstrument().GetInfo().TickSize > 0 ? transform.GetInstrument().GetInfo().TickSize : 0.25;
                        int direction = GetCurrentTool() == DrawTool.Long ? 1 : -1;
                        // Stop and target sit whole ticks away on opposite sides of entry, and
                        // each tick count is clamped to at least 1. Example, Long at 5000 with 8
                        // stop ticks, 16 target ticks and tick 0.25: stop 4998, target 5004. For
                        // Short the signs flip.
                        drawing.Stop = start.Px - direction * Math.Max(1, stopTicks) * tickSize;
                        drawing.Target = start.Px + direction * Math.Max(1, targetTicks) * tickSize;
                        // The box width in time is interval × max(12, 120 / max(1, transform tick
                        // size)). A transform tick size of 4 gives 30 intervals; 10 or more gives
                        // 12.
                        drawing.Pts.Add(new DPoint(start.Ts + (long)(transform.GetInterval() * Math.Max(12.0, 120.0 / Math.Max(1.0, transform.GetTickSize()))), start.Px));
                        // Position colors follow direction and override the selected color.
                        drawing.Color = direction > 0 ? StringTable.RC() : StringTable.RD();
                        // A position is complete on the press, so it is stored, selected and
                        // finished immediately.
                        GetContext().GetDrawings().Add(drawing);
                        HintText = drawing.Id;
                        FinishDrawing(drawing);
                        return true;
                    }

                    // One-point tools also complete on the press. Text then asks for its content
                    // through textRequested.
                    if (RequiredPoints(GetCurrentTool()) == 1) {
                        GetContext().GetDrawings().Add(drawing);
                        HintText = drawing.Id;
                        FinishDrawing(drawing);
                        if (drawing.Tool == DrawTool.Text) { textRequested?.Invoke(drawing); }

                        return true;
                    }

                    // A Callout starts with a default text from StringTable.
                    if (GetCurrentTool() == DrawTool.Callout) { drawing.Text = StringTable.aaE(); }

                    // The second point starts as a copy of the first. It is the preview point that
                    // HandlePointerDrag and HandlePointerUp move.
                    drawing.Pts.Add(new DPoint(start.Ts, start.Px));
                    GetContext().GetDrawings().Add(drawing);
                    HintText = drawing.Id;
                    ActiveDrawing = drawing;
                    // The drawing starts in drag mode. HandlePointerUp later decides whether to
                    // switch to click placement.
                    awaitingClick = false;
                    pressPoint = point;
                    return true;
                }
            }

            (ChartDrawing Drawing, int Handle)? hit = HitTest(transform, point, root);
            // A hit always selects the drawing. A double-click on Text or Callout requests editing
            // instead of starting a drag.
            if (hit.HasValue) {
                (ChartDrawing Drawing, int Handle) value = hit.Value;
                HintText = value.Drawing.Id;
                DrawTool hitTool = value.Drawing.Tool;
                if (clickCount == 2 && (hitTool == DrawTool.Text || hitTool == DrawTool.Callout)) {
                    textRequested?.Invoke(value.Drawing);
                    return true;
                }

                // The press point is taken unpinned. The original points, stop and target are
                // copied so that drag offsets are always measured from the press.
                drag = (value.Drawing, value.Handle, ToChartPoint(transform, point, false), value.Drawing.Pts.Select(p => new DPoint(p.Ts, p.Px)).ToList(), value.Drawing.Stop, value.Drawing.Target);
                return true;
            }

            // A press on empty space clears the selection and returns false, so the event is left
            // to the caller.
            HintText = null;
            return false;
        }

        /// <summary>Drag in progress: pull current point/handle/drawing.</summary>
        public bool HandlePointerDrag(ChartTransform transform, Point point) {
            // While a new drawing is being placed, only its last (preview) point follows the
            // pointer.
            if (ActiveDrawing != null) {
                DPoint current = ToChartPoint(transform, point, GetIsPinned());
                List<DPoint> pts = ActiveDrawing.Pts;
                pts[pts.Count - 1] = current;
                return true;
            }

            if (!drag.HasValue) { return false; }
            var state = drag.Value;
            // The pin option applies only to handle drags. Body drags use the raw position so the
            // shape moves by the true pointer offset.
            DPoint moved = ToChartPoint(transform, point, state.Handle >= 0 && GetIsPinned());
            ChartDrawing d = state.Drawing;
            double tickSize = transform.GetInstrument().GetInfo().TickSize > 0 ? transform.GetInstrument().GetInfo().TickSize : 0.25;
            long deltaTime = moved.Ts - state.Start.Ts;
            // The price offset goes through PriceMath.RoundToTick with the instrument tick size.
            // The time offset is used as is.
            double deltaPrice = PriceMath.RoundToTick(moved.Px - state.Start.Px, tickSize);
            bool isPosition = d.Tool == DrawTool.Long || d.Tool == DrawTool.Short;
            // A body drag shifts every point from its snapshot. For positions it also shifts stop
            // and target, so the whole box moves together.
            if (state.Handle < 0) {
                for (int i = 0; i < d.Pts.Count; i++) { d.Pts[i] = new DPoint(state.StartPoints[i].Ts + deltaTime, state.StartPoints[i].Px + deltaPrice); }

                if (isPosition) {
                    d.Stop = state.StartStop + deltaPrice;
                    d.Target = state.StartTarget + deltaPrice;
                }
            }
            else if (isPosition) {
                // Position handle indices match the order returned by GetHandles: 0 entry, 1 right
                // edge, 2 stop, 3 target.
                switch (state.Handle) {
                    case 0:
                        // The entry handle moves the whole box: both points, stop and target.
                        d.Pts[0] = new DPoint(state.StartPoints[0].Ts + deltaTime, state.StartPoints[0].Px + deltaPrice);
                        d.Pts[1] = new DPoint(state.StartPoints[1].Ts + deltaTime, state.StartPoints[1].Px + deltaPrice);
                        d.Stop = state.StartStop + deltaPrice;
                        d.Target = state.StartTarget + deltaPrice;
                        break;
                    case 1:
                        // The right edge changes only in time and keeps the entry price. It stays
                        // at least one interval after Pts[0]; for example, with a 60000 interval,
                        // dragging left of the entry leaves it at Pts[0].Ts + 60000.
                        d.Pts[1] = new DPoint(Math.Max(d.Pts[0].Ts + transform.GetInterval(), moved.Ts), d.Pts[0].Px);
                        break;
                    case 2:
                        // The stop and target handles take the pointer price directly; it is not
                        // tick-rounded here.
                        d.Stop = moved.Px;
                        break;
                    case 3:
                        d.Target = moved.Px;
                        break;
                }
            }
            else if (state.Handle < d.Pts.Count) {
                d.Pts[state.Handle] = moved;
            }

            return true;
        }

        /// <summary>Release: a drag places the next point; a plain click switches to click-by-click placement.</summary>
        public bool HandlePointerUp(ChartTransform transform, Point point) {
            if (ActiveDrawing != null) {
                // The test uses Manhattan distance. A press at (100,100) released at (104,103) has
                // moved 7 pixels, which is more than 6, so it counts as a drag. A release at
                // (103,102) has moved 5, so it switches to click mode. Once in click mode, later
                // releases never add points; only clicks in HandlePointerDown do.
                if (Math.Abs(point.X - pressPoint.X) + Math.Abs(point.Y - pressPoint.Y) > 6.0 && !awaitingClick) {
                    List<DPoint> pts = ActiveDrawing.Pts;
                    pts[pts.Count - 1] = ToChartPoint(transform, point, GetIsPinned());
                    // A drag fixes the point under the release. If more points are needed, a new
                    // preview point is appended and click mode takes over.
                    if (ActiveDrawing.Pts.Count < RequiredPoints(ActiveDrawing.Tool)) {
                        ActiveDrawing.Pts.Add(ToChartPoint(transform, point, GetIsPinned()));
                        awaitingClick = true;
                    }
                    else {
                        FinishDrawing();
                    }
                }
                else {
                    // A short press-release leaves the preview point in place and switches to
                    // click-by-click placement.
                    awaitingClick = true;
                }

                return true;
            }

            // The drag is saved once on release, not on every move.
            if (!drag.HasValue) { return false; }
            drag = null;
            GetContext().Save();
            return true;
        }

        /// <summary>Finish drawing: save and, unless the tool is kept, leave tool mode.</summary>
        private void FinishDrawing(ChartDrawing drawing = null) {
            // Pending state is cleared before saving, so HasPending is false when changed handlers
            // run.
            ActiveDrawing = null;
            awaitingClick = false;
            GetContext().Save();
            // With hidden set, the tool stays armed and no tool-mode-ended event fires.
            if (GetIsHidden()) { return; }
            SetCurrentTool(DrawTool.None);
            changed?.Invoke();
        }

        /// <summary>Cancel tool / drawing in progress (Esc).</summary>
        public void CancelDrawing() {
            // The unfinished drawing is removed from the store list; Save is not called here.
            if (ActiveDrawing != null) {
                GetContext().GetDrawings().Remove(ActiveDrawing);
                ActiveDrawing = null;
                awaitingClick = false;
            }

            // The drag is dropped without restoring the snapshot, so a dragged drawing stays where
            // it was last moved.
            drag = null;
            if (GetCurrentTool() != DrawTool.None) {
                SetCurrentTool(DrawTool.None);
                changed?.Invoke();
            }
        }

        /// <summary>Delete selected drawing. Returns true if drawing existed.</summary>
        public bool DeleteSelected() {
            // With nothing selected, it returns false without saving.
            if (HintText == null) { return false; }
            // Removes every drawing with the selected id. Save runs even when the count is 0.
            int removed = GetContext().GetDrawings().RemoveAll(d => d.Id == HintText);
            HintText = null;
            GetContext().Save();
            return removed > 0;
        }

        /// <summary>Delete the drawing under the cursor.</summary>
        public bool RemoveHitDrawing(ChartTransform transform, Point point, string root) {
            // Uses the same hit test as selection, so handles of the selected drawing and bodies
            // within 6 pixels count as hits.
            if (GetIsLocked()) { return false; }
            (ChartDrawing Drawing, int Handle)? hit = HitTest(transform, point, root);
            if (!hit.HasValue) { return false; }
            ChartDrawing drawing = hit.Value.Drawing;
            GetContext().GetDrawings().Remove(drawing);
            if (HintText == drawing.Id) { HintText = null; }
            GetContext().Save();
            return true;
        }

        /// <summary>Delete all drawings of the given root.</summary>
        public void DeleteByRoot(string root) {
            // Only drawings whose Root equals root are removed; selection is cleared regardless of
            // which root it belonged to.
            GetContext().GetDrawings().RemoveAll(d => d.Root == root);
            HintText = null;
            GetContext().Save();
        }

        /// <summary>Paint selected drawing and remember color for new drawings.</summary>
        public void SetColor(string color) {
            // The color is always remembered for new drawings, but the store is saved only when a
            // selected drawing was actually recolored.
            SetSelectedId(color);
            ChartDrawing selected = SelectedDrawing;
            if (selected != null) { selected.Color = color; GetContext().Save(); }
        }

        public bool IsHit(ChartTransform transform, Point point, string root) {
            // The lock check comes first, so a locked controller reports no hits at all.
            return !GetIsLocked() && HitTest(transform, point, root).HasValue;
        }

        /// <summary>Drawing under cursor: handle >= 0 — vertex, -1 — body.</summary>
        private (ChartDrawing Drawing, int Handle)? HitTest(ChartTransform transform, Point point, string root) {
            // Searches in reverse store order. Render paints in store order, so the drawing
            // painted on top is found first.
            foreach (ChartDrawing drawing in GetContext().GetDrawings().Where(d => d.Root == root).Reverse()) {
                if (drawing.Pts.Count == 0) { continue; }
                // Only the selected drawing exposes handles. Each handle is a 7-pixel half-width
                // square, checked before any body test.
                if (drawing.Id == HintText) {
                    List<Point> handles = GetHandles(transform, drawing);
                    for (int i = 0; i < handles.Count; i++) {
                        if (Math.Abs(handles[i].X - point.X) <= 7.0 && Math.Abs(handles[i].Y - point.Y) <= 7.0) { return (drawing, i); }
                    }
                }

                // The body tolerance is 6 pixels, slightly tighter than the handle boxes.
                if (HitsBody(transform, drawing, point, 6.0)) { return (drawing, -1); }
            }

            return null;
        }

        /// <summary>Control points of a drawing in screen coordinates.</summary>
        private static List<Point> GetHandles(ChartTransform transform, ChartDrawing drawing) {
            // Position handles sit at entry, at the right edge at entry height, and on the left
            // edge at stop and target. The HLine handle is clamped 20 pixels inside the plot; the
            // VLine handle sits at mid-height.
            Point first = ToScreen(transform, drawing.Pts[0]);
            switch (drawing.Tool) {
                case DrawTool.Long:
                case DrawTool.Short: {
                        Point second = ToScreen(transform, drawing.Pts[1]);
                        return new List<Point> { first, new Point(second.X, first.Y), new Point(first.X, transform.GetPriceToY().Invoke(drawing.Stop)), new Point(first.X, transform.GetPriceToY().Invoke(drawing.Target)) };
                    }
                case DrawTool.HLine:
                    return new List<Point> { new Point(Math.Clamp(first.X, transform.GetBounds().Left + 20.0, transform.GetBounds().Right - 20.0), first.Y) };
                case DrawTool.VLine:
                    return new List<Point> { new Point(first.X, transform.GetBounds().Top + transform.GetBounds().Height / 2.0) };
                default:
                    return drawing.Pts.Select(p => ToScreen(transform, p)).ToList();
            }
        }

        /// <summary>Distance from point to segment in screen units (for hit test).</summary>
        private static double DistanceToSegment(Point point, Point from, Point to) {
            // Projects the point onto the segment with parameter t clamped to 0..1; a zero-length
            // segment uses t = 0. Example: point (5,5) against (0,0)-(10,0) gives t = 0.5 and
            // distance 5; point (15,0) clamps to t = 1 and also gives distance 5.
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared <= 0.0 ? 0.0 : Math.Clamp(((point.X - from.X) * dx + (point.Y - from.Y) * dy) / lengthSquared, 0.0, 1.0);
            double offsetX = from.X + t * dx - point.X;
            double offsetY = from.Y + t * dy - point.Y;
            return Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
        }

        /// <summary>Hit test "body" of drawing under cursor with given tolerance.</summary>
        private static bool HitsBody(ChartTransform transform, ChartDrawing drawing, Point probe, double tolerance) {
            Point first = ToScreen(transform, drawing.Pts[0]);
            // One-point drawings use the first point as their second.
            Point second = drawing.Pts.Count > 1 ? ToScreen(transform, drawing.Pts[1]) : first;
            Rect area;
            switch (drawing.Tool) {
                case DrawTool.Trend:
                case DrawTool.Arrow:
                    return DistanceToSegment(probe, first, second) <= tolerance;
                case DrawTool.Ray: {
                        (Point rayStart, Point rayEnd) = ExtendLine(transform.GetBounds(), first, second, false);
                        return DistanceToSegment(probe, rayStart, rayEnd) <= tolerance;
                    }
                case DrawTool.Extended: {
                        (Point lineStart, Point lineEnd) = ExtendLine(transform.GetBounds(), first, second, true);
                        return DistanceToSegment(probe, lineStart, lineEnd) <= tolerance;
                    }
                case DrawTool.HLine:
                    return Math.Abs(probe.Y - first.Y) <= tolerance;
                case DrawTool.HRay:
                    // A horizontal ray is hit only from its start point rightward, within
                    // tolerance.
                    return Math.Abs(probe.Y - first.Y) <= tolerance && probe.X >= first.X - tolerance;
                case DrawTool.VLine:
                    return Math.Abs(probe.X - first.X) <= tolerance;
                case DrawTool.Rect:
                case DrawTool.Measure:
                    // The rectangle is inflated by the tolerance, so any point inside the box
                    // counts, not only its border.
                    area = new Rect(first, second).Normalize().Inflate(tolerance);
                    return area.Contains(probe);
                case DrawTool.Fib: {
                        double left = Math.Min(first.X, second.X);
                        double right = Math.Max(first.X, second.X);
                        if (probe.X < left - tolerance || probe.X > right + tolerance) { return false; }

                        // Hits any level line between the two X positions. This formula gives the
                        // same prices as DrawDrawing: with p0 = 100 and p1 = 110, level 0.618
                        // gives 100 + 10 × 0.382 = 103.82 = 110 − 10 × 0.618.
                        return FibLevels.Any(level => Math.Abs(transform.GetPriceToY().Invoke(drawing.Pts[0].Px + (drawing.Pts[1].Px - drawing.Pts[0].Px) * (1.0 - level)) - probe.Y) <= tolerance);
                    }
                case DrawTool.Long:
                case DrawTool.Short: {
                        // The position area spans from stop to target vertically and between the
                        // two points horizontally. It uses a fixed 2-pixel margin instead of the
                        // tolerance.
                        double top = Math.Min(transform.GetPriceToY().Invoke(drawing.Stop), transform.GetPriceToY().Invoke(drawing.Target));
                        double bottom = Math.Max(transform.GetPriceToY().Invoke(drawing.Stop), transform.GetPriceToY().Invoke(drawing.Target));
                        area = new Rect(new Point(first.X, top), new Point(second.X, bottom)).Normalize().Inflate(2.0);
                        return area.Contains(probe);
                    }
                case DrawTool.Text: {
                        // The label is measured at 12 units with the same placeholder used when
                        // the text is empty, so the hit box tracks the painted text.
                        FormattedText text = Theme.FormatText(string.IsNullOrEmpty(drawing.Text) ? StringTable.Gf() : drawing.Text, 12.0, Theme.Text, false);
                        area = new Rect(first.X - 2.0, first.Y - text.Height / 2.0 - 2.0, text.Width + 4.0, text.Height + 4.0);
                        return area.Contains(probe);
                    }
                // These tools are hit anywhere inside the box spanned by their first two points.
                case DrawTool.RegChannel:
                case DrawTool.FibTime:
                case DrawTool.Ellipse:
                case DrawTool.PriceRange:
                case DrawTool.DateRange:
                    area = new Rect(first, second).Normalize().Inflate(tolerance);
                    return area.Contains(probe);
                case DrawTool.Supply:
                case DrawTool.Demand: {
                        // Supply and demand zones reach the right edge of the plot, matching a
                        // zone that extends forward in time.
                        Point topLeft = new Point(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y));
                        area = new Rect(topLeft, new Point(transform.GetBounds().Right, Math.Max(first.Y, second.Y))).Inflate(tolerance);
                        return area.Contains(probe);
                    }
                default:
                    // Other tools are treated as polylines through their points. Triangle also
                    // gets its closing edge from the third point back to the first.
                    for (int i = 1; i < drawing.Pts.Count; i++) {
                        if (DistanceToSegment(probe, ToScreen(transform, drawing.Pts[i - 1]), ToScreen(transform, drawing.Pts[i])) <= tolerance) { return true; }
                    }

                    return drawing.Tool == DrawTool.Triangle && drawing.Pts.Count == 3
                        && DistanceToSegment(probe, ToScreen(transform, drawing.Pts[2]), ToScreen(transform, drawing.Pts[0])) <= tolerance;
            }
        }

        /// <summary>Ends of an extended line: projected far beyond the screen (both ways when extending, else one way).</summary>
        private static (Point, Point) ExtendLine(Rect bounds, Point from, Point to, bool extend) {
            // A degenerate direction (both deltas under 1e-9) returns the points unchanged.
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            if (Math.Abs(dx) < 1E-09 && Math.Abs(dy) < 1E-09) { return (from, to); }

            // The scale makes the projected length 4 × (width + height), far past the visible
            // area. Example: bounds 800×600 with direction (3,4) of length 5 give scale 1120 and
            // an end offset of (3360,4480).
            double scale = (bounds.Width + bounds.Height) * 4.0 / Math.Sqrt(dx * dx + dy * dy);
            Point end = new Point(from.X + dx * scale, from.Y + dy * scale);
            return (extend ? new Point(from.X - dx * scale, from.Y - dy * scale) : from, end);
        }

        /// <summary>Draw all drawings of the root; the position label is kept for clicks.</summary>
        public void Render(DrawingContext context, ChartTransform transform, string root) {
            // The label rectangle is rebuilt on every render, so a label that is no longer painted
            // stops catching clicks.
            labelHit = null;
            if (GetIsLocked()) { return; }
            foreach (ChartDrawing drawing in GetContext().GetDrawings().Where(d => d.Root == root)) {
                if (drawing.Pts.Count == 0) { continue; }
                // A failure while painting one drawing is swallowed, so the remaining drawings
                // still render.
                try { DrawDrawing(context, transform, drawing); }
                catch { }

                // The clickable label is shown only for the selected Long or Short that already
                // has both points.
                bool isSelectedPosition = drawing.Id == HintText && (drawing.Tool == DrawTool.Long || drawing.Tool == DrawTool.Short);
                if (isSelectedPosition && drawing.Pts.Count > 1) { DrawPositionLabel(context, transform, drawing); }

                if (drawing.Id != HintText) { continue; }
                // Handles are painted as 8×8 boxes centered on the points that HitTest checks.
                foreach (Point handle in GetHandles(transform, drawing)) {
                    Rect box = new Rect(handle.X - 4.0, handle.Y - 4.0, 8.0, 8.0);
                    context.FillRectangle(Theme.Panel, box);
                    context.DrawRectangle(null, Theme.CreatePen(ParseBrush(drawing.Color), 1.2, null), box);
                }
            }
        }

        /// <summary>Clickable label of the selected position: side, pending/active state, quantity and entry.</summary>
        private void DrawPositionLabel(DrawingContext context, ChartTransform transform, ChartDrawing drawing) {
            // Long counts as triggered when its entry is above the last price, and Short when its
            // entry is below it. Example: Long entry 5000 with last price 4990 is triggered; with
            // a last price of 0 neither side ever is.
            int direction = drawing.Tool == DrawTool.Long ? 1 : -1;
            double entry = drawing.Pts[0].Px;
            bool triggered = GetLastPrice() > 0 && (direction > 0 ? entry > GetLastPrice() : entry < GetLastPrice());
            string text = StringTable.aae() + (direction > 0 ? StringTable.aAI() : StringTable.aAh()) + StringTable.Ct()
                + (triggered ? StringTable.aAG() : StringTable.aAf()) + StringTable.Ct() + drawing.Qty + StringTable.jH()
                + OverlayPainter.FormatPrice(transform.GetInstrument(), entry);
            FormattedText label = Theme.FormatText(text, 10.5, Theme.Panel, true);
            // The label sits 8 pixels right of whichever point is further right, vertically
            // centered on the entry price.
            double x = Math.Max(transform.GetTimeToX().Invoke(drawing.Pts[0].Ts), transform.GetTimeToX().Invoke(drawing.Pts[1].Ts));
            Rect box = new Rect(x + 8.0, transform.GetPriceToY().Invoke(entry) - label.Height / 2.0 - 4.0, label.Width + 14.0, label.Height + 8.0);
            context.FillRectangle(direction > 0 ? Theme.Buy : Theme.Sell, box);
            context.DrawText(label, new Point(box.X + 7.0, box.Y + 4.0));
            // Only one drawing can be selected, so at most one label rectangle is kept per render.
            labelHit = (box, drawing.Id);
        }

        /// <summary>
        /// Falls back to the theme text brush when the color string cannot be parsed.
        /// </summary>
        private static IBrush ParseBrush(string color) {
            try {
                return new SolidColorBrush(Color.Parse(color));
            }
            catch {
                return Theme.Text;
            }
        }

        /// <summary>
        /// Falls back to white when the color string cannot be parsed.
        /// </summary>
        private static Color ParseColor(string color) {
            try {
                return Color.Parse(color);
            }
            catch {
                return Colors.White;
            }
        }

        /// <summary>Actually draw drawing. Fib ratios 0..1.618, values in points.</summary>
        private static void DrawDrawing(DrawingContext context, ChartTransform transform, ChartDrawing drawing) {
            Instrument instrument = transform.GetInstrument();
            IBrush brush = ParseBrush(drawing.Color);
            IPen pen = Theme.CreatePen(brush, drawing.Width, null);
            Point start = ToScreen(transform, drawing.Pts[0]);
            Point end = drawing.Pts.Count > 1 ? ToScreen(transform, drawing.Pts[1]) : start;
            // pointValue converts price distance to money: tick 0.25 with tick value 12.5 gives 50
            // per point. It becomes 1 when the tick size is not positive.
            double tickSize = instrument.GetInfo().TickSize > 0 ? instrument.GetInfo().TickSize : 0.25;
            double pointValue = instrument.GetInfo().TickSize > 0 ? instrument.GetInfo().TickValue / instrument.GetInfo().TickSize : 1.0;

            // Local helper so that all labels, including those from DrawMultiPointTool, format
            // prices for this instrument.
            string FormatPrice(double price) {
                return OverlayPainter.FormatPrice(instrument, price);
            }

            switch (drawing.Tool) {
                // Tools not listed below draw nothing.
                default:
                    return;
                case DrawTool.Trend:
                    context.DrawLine(pen, start, end);
                    return;
                case DrawTool.Arrow: {
                        context.DrawLine(pen, start, end);
                        // The head is a filled triangle with its tip at the end point. Its two
                        // corners lie 11 pixels back at ±0.4 radians from the line's angle.
                        double angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
                        double headLength = 11.0;
                        StreamGeometry head = new StreamGeometry();
                        using (StreamGeometryContext geometry = head.Open()) {
                            geometry.BeginFigure(end, true);
                            geometry.LineTo(new Point(end.X - headLength * Math.Cos(angle - 0.4), end.Y - headLength * Math.Sin(angle - 0.4)));
                            geometry.LineTo(new Point(end.X - headLength * Math.Cos(angle + 0.4), end.Y - headLength * Math.Sin(angle + 0.4)));
                            geometry.EndFigure(true);
                        }

                        context.DrawGeometry(brush, null, head);
                        return;
                    }
                case DrawTool.Ray: {
                        (Point rayStart, Point rayEnd) = ExtendLine(transform.GetBounds(), start, end, false);
                        context.DrawLine(pen, rayStart, rayEnd);
                        return;
                    }
                case DrawTool.Extended: {
                        (Point lineStart, Point lineEnd) = ExtendLine(transform.GetBounds(), start, end, true);
                        context.DrawLine(pen, lineStart, lineEnd);
                        return;
                    }
                case DrawTool.HLine:
                    context.DrawLine(pen, new Point(transform.GetBounds().Left, start.Y), new Point(transform.GetBounds().Right, start.Y));
                    // A price pill is drawn at the right edge on the line's Y.
                    CurrencyFormat.Pill(context, FormatPrice(drawing.Pts[0].Px), new Point(transform.GetBounds().Right - 4.0, start.Y), brush, Theme.Panel, 10.5, true, true, null);
                    return;
                case DrawTool.HRay:
                    context.DrawLine(pen, start, new Point(transform.GetBounds().Right, start.Y));
                    CurrencyFormat.Pill(context, FormatPrice(drawing.Pts[0].Px), new Point(transform.GetBounds().Right - 4.0, start.Y), brush, Theme.Panel, 10.5, true, true, null);
                    return;
                case DrawTool.VLine:
                    context.DrawLine(pen, new Point(start.X, transform.GetBounds().Top), new Point(start.X, transform.GetBounds().Bottom));
                    return;
                case DrawTool.Rect: {
                        Rect box = new Rect(start, end).Normalize();
                        // A 14% alpha fill of the drawing color sits under the outline.
                        context.FillRectangle(Theme.Alpha(ParseColor(drawing.Color), 0.14), box);
                        context.DrawRectangle(null, pen, box);
                        return;
                    }
                case DrawTool.Fib: {
                        double left = Math.Min(start.X, end.X);
                        double right = Math.Max(start.X, end.X);
                        double firstPrice = drawing.Pts[0].Px;
                        double secondPrice = drawing.Pts[1].Px;
                        // A dashed, half-transparent diagonal joins the two anchor points.
                        context.DrawLine(Theme.CreatePen(Theme.Alpha(ParseColor(drawing.Color), 0.5), 1.0, new DashStyle(new double[] { 3.0, 3.0 }, 0.0)), start, end);
                        foreach (double level in FibLevels) {
                            // Level 0 lands on the second point's price and level 1 on the first
                            // point's price.
                            double levelPrice = secondPrice + (firstPrice - secondPrice) * level;
                            // Rounding then adding 0.5 centers the 1-pixel line on a pixel so it
                            // renders sharp.
                            double levelY = Math.Round(transform.GetPriceToY().Invoke(levelPrice)) + 0.5;
                            // The 0 and 1 levels are fully opaque; inner levels use 75% alpha.
                            bool isEdge = level == 0.0 || level == 1.0;
                            IPen levelPen = Theme.CreatePen(Theme.Alpha(ParseColor(drawing.Color), isEdge ? 1.0 : 0.75), 1.0, null);
                            context.DrawLine(levelPen, new Point(left, levelY), new Point(right, levelY));
                            FormattedText levelLabel = Theme.FormatText(level.ToString(StringTable.zK(), CultureInfo.InvariantCulture) + StringTable.jw() + FormatPrice(levelPrice) + StringTable.NX(), 9.5, brush, false);
                            // Level labels are right-aligned just left of the fib's left edge.
                            context.DrawText(levelLabel, new Point(left - levelLabel.Width - 4.0, levelY - levelLabel.Height / 2.0));
                        }

                        return;
                    }
                case DrawTool.Measure: {
                        Rect box = new Rect(start, end).Normalize();
                        double change = drawing.Pts[1].Px - drawing.Pts[0].Px;
                        // Green for a rise from the first point to the second, red for a fall.
                        Color color = change >= 0.0 ? Theme.ProfitColor : Theme.LossColor;
                        context.FillRectangle(Theme.Alpha(color, 0.15), box);
                        context.DrawLine(Theme.CreatePen(new SolidColorBrush(color), 1.0, null), new Point(box.Center.X, start.Y), new Point(box.Center.X, end.Y));
                        context.DrawLine(Theme.CreatePen(new SolidColorBrush(color), 1.0, null), new Point(start.X, box.Center.Y), new Point(end.X, box.Center.Y));
                        // Ticks round the price change to whole ticks. Percent is relative to the
                        // first price (0 when that price is 0). Bars divide the time span by the
                        // interval, which is clamped to at least 1.
                        double ticks = Math.Round(change / tickSize);
                        double percent = drawing.Pts[0].Px != 0.0 ? change / drawing.Pts[0].Px * 100.0 : 0.0;
                        double bars = Math.Round((double)(drawing.Pts[1].Ts - drawing.Pts[0].Ts) / Math.Max(1L, transform.GetInterval()));
                        // The span uses the absolute millisecond difference. A 93-minute span has
                        // TotalHours 1.55, so it shows 1 hour and 33 minutes; a span under one
                        // hour shows minutes only.
                        TimeSpan span = TimeSpan.FromMilliseconds(Math.Abs(drawing.Pts[1].Ts - drawing.Pts[0].Ts));
                        string timeText;
                        if (span.TotalDays >= 1.0) {
                            timeText = (int)span.TotalDays + StringTable.aaF() + span.Hours + StringTable.lI();
                        }
                        else if (span.TotalHours >= 1.0) {
                            timeText = (int)span.TotalHours + StringTable.DG() + span.Minutes + StringTable.Dg();
                        }
                        else {
                            timeText = span.Minutes + StringTable.Dg();
                        }

                        // The money value is ticks times tick value, using the rounded tick count.
                        string measureText = (change >= 0.0 ? StringTable.Ha() : StringTable.E()) + FormatPrice(change) + StringTable.jw()
                            + percent.ToString(StringTable.cr()) + StringTable.aaf()
                            + ticks.ToString(StringTable.aaG()) + StringTable.aag()
                            + bars.ToString(StringTable.cM()) + StringTable.aaH()
                            + timeText + StringTable.hp()
                            + CurrencyFormat.FormatPnl(ticks * instrument.GetInfo().TickValue) + StringTable.aah();
                        FormattedText measured = Theme.FormatText(measureText, 10.0, Theme.Text, true);
                        // The label goes above the box for a rise and below it for a fall.
                        double labelTop = change >= 0.0 ? box.Top - measured.Height - 6.0 : box.Bottom + 6.0;
                        Rect labelBox = new Rect(box.Center.X - measured.Width / 2.0 - 6.0, labelTop - 2.0, measured.Width + 12.0, measured.Height + 4.0);
                        context.FillRectangle(new SolidColorBrush(color), labelBox);
                        // The text is formatted twice: the first copy only sizes the box, the
                        // second is drawn in the panel color over the colored box.
                        context.DrawText(Theme.FormatText(measureText, 10.0, Theme.Panel, true), new Point(labelBox.X + 6.0, labelBox.Y + 2.0));
                        return;
                    }
                case DrawTool.Text: {
                        FormattedText text = Theme.FormatText(string.IsNullOrEmpty(drawing.Text) ? StringTable.Gf() : drawing.Text, 12.0, brush, true);
                        context.DrawText(text, new Point(start.X, start.Y - text.Height / 2.0));
                        return;
                    }
                case DrawTool.Channel:
                case DrawTool.RegChannel:
                case DrawTool.Pitchfork:
                case DrawTool.FibExt:
                case DrawTool.FibTime:
                case DrawTool.FibFan:
                case DrawTool.GannFan:
                case DrawTool.Ellipse:
                case DrawTool.Triangle:
                case DrawTool.Supply:
                case DrawTool.Demand:
                case DrawTool.Callout:
                case DrawTool.Elliott:
                case DrawTool.ElliottAbc:
                case DrawTool.PriceRange:
                case DrawTool.DateRange:
                    // Multi-point tools are painted by DrawMultiPointTool, which receives the same
                    // brush, pen and price formatter.
                    DrawMultiPointTool(context, transform, drawing, brush, pen, FormatPrice);
                    return;
                case DrawTool.Long:
                case DrawTool.Short: {
                        int direction = drawing.Tool == DrawTool.Long ? 1 : -1;
                        double left = Math.Min(start.X, end.X);
                        double right = Math.Max(start.X, end.X);
                        double entryY = start.Y;
                        double stopY = transform.GetPriceToY().Invoke(drawing.Stop);
                        double targetY = transform.GetPriceToY().Invoke(drawing.Target);
                        Color profitColor = Theme.ProfitColor;
                        Color lossColor = Theme.LossColor;
                        // The profit area fills from entry to target and the loss area from entry
                        // to stop, each at 18% alpha.
                        context.FillRectangle(Theme.Alpha(profitColor, 0.18), new Rect(new Point(left, entryY), new Point(right, targetY)).Normalize());
                        context.FillRectangle(Theme.Alpha(lossColor, 0.18), new Rect(new Point(left, entryY), new Point(right, stopY)).Normalize());
                        context.DrawLine(Theme.CreatePen(Theme.Text, 1.0, null), new Point(left, entryY), new Point(right, entryY));
                        context.DrawLine(Theme.CreatePen(new SolidColorBrush(profitColor), 1.0, null), new Point(left, targetY), new Point(right, targetY));
                        context.DrawLine(Theme.CreatePen(new SolidColorBrush(lossColor), 1.0, null), new Point(left, stopY), new Point(right, stopY));
                        double entry = drawing.Pts[0].Px;
                        // Multiplying by direction keeps both tick counts positive for a normal
                        // setup. Example: Long at 5000, target 5004, stop 4998, tick 0.25, tick
                        // value 12.5, quantity 2 gives 16 and 8 ticks, reward 400, risk 200 and
                        // ratio 2.
                        double targetTicks = Math.Round((drawing.Target - entry) * direction / tickSize);
                        double stopTicks = Math.Round((entry - drawing.Stop) * direction / tickSize);
                        double reward = targetTicks * instrument.GetInfo().TickValue * drawing.Qty;
                        double risk = stopTicks * instrument.GetInfo().TickValue * drawing.Qty;
                        // The ratio shows 0 when the stop is at or beyond entry.
                        double ratio = stopTicks > 0.0 ? targetTicks / stopTicks : 0.0;
                        double centerX = (left + right) / 2.0;
                        // Screen Y grows downward, so a smaller Y means the target is above entry.
                        // The target tag then goes above its line and the stop tag below its own,
                        // keeping both outside the box.
                        bool targetAbove = targetY < entryY;

                        void DrawTag(string tagText, double tagY, Color tagColor, bool above) {
                            FormattedText tag = Theme.FormatText(tagText, 10.0, Theme.Panel, true);
                            Rect tagBox = new Rect(centerX - tag.Width / 2.0 - 5.0, above ? tagY - tag.Height - 6.0 : tagY + 3.0, tag.Width + 10.0, tag.Height + 3.0);
                            context.FillRectangle(new SolidColorBrush(tagColor), tagBox);
                            context.DrawText(tag, new Point(tagBox.X + 5.0, tagBox.Y + 1.5));
                        }

                        DrawTag(StringTable.aaI() + FormatPrice(drawing.Target) + StringTable.hp() + targetTicks.ToString(StringTable.cM()) + StringTable.aai() + CurrencyFormat.FormatPnl(reward), targetY, profitColor, targetAbove);
                        DrawTag(StringTable.aaJ() + FormatPrice(drawing.Stop) + StringTable.hp() + stopTicks.ToString(StringTable.cM()) + StringTable.aai() + CurrencyFormat.FormatPnl(-risk), stopY, lossColor, !targetAbove);
                        // The entry box is centered on the entry line and shows side, quantity,
                        // entry price and reward-to-risk ratio.
                        FormattedText entryText = Theme.FormatText((direction > 0 ? StringTable.cp() : StringTable.cP()) + StringTable.Ct() + drawing.Qty + StringTable.jH() + FormatPrice(entry) + StringTable.aaj() + ratio.ToString(StringTable.cl()), 10.0, Theme.Text, true);
                        Rect entryBox = new Rect(centerX - entryText.Width / 2.0 - 5.0, entryY - entryText.Height / 2.0 - 1.0, entryText.Width + 10.0, entryText.Height + 2.0);
                        context.FillRectangle(Theme.Panel, entryBox);
                        context.DrawRectangle(null, Theme.CreatePen(Theme.Text, 1.0, null), entryBox);
                        context.DrawText(entryText, new Point(entryBox.X + 5.0, entryBox.Y + 1.0));
                        // Live P/L shows only while the current time in milliseconds falls between
                        // the two point timestamps and the instrument has a price. Example: Long
                        // entry 5000, last price 5002, pointValue 50, quantity 2 gives 200.
                        long now = Wire.NowMs();
                        if (instrument.GetLastPrice() > 0.0 && now >= drawing.Pts[0].Ts && now <= drawing.Pts[1].Ts) {
                            double profit = (instrument.GetLastPrice() - entry) * direction * pointValue * drawing.Qty;
                            FormattedText profitText = Theme.FormatText(StringTable.aaK() + CurrencyFormat.FormatPnl(profit), 9.5, profit >= 0.0 ? Theme.Buy : Theme.Sell, true);
                            // The live P/L is drawn just right of the box at the last price's
                            // height.
                            context.DrawText(profitText, new Point(right + 4.0, transform.GetPriceToY().Invoke(instrument.GetLastPrice()) - profitText.Height / 2.0));
                        }

                        return;
                    }
            }
        }
    }
}
