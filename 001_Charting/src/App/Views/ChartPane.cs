/*
 * Turns pointer and wheel input on a price chart into view changes (bar width, horizontal bar
 * offset, vertical zoom and price offset), drawing-tool actions, order placement, cancellation and
 * modification, and the creation or editing of custom range boxes kept in the host's settings.
 * XToTime and YToPrice map pixels back to bar times and prices using plotBounds, barWidth, the
 * price range and timeStamps. A press picks one interaction through a fixed priority chain and
 * records it in dragOrigin/dragMode, rangeAnchorX, vpDragState, draggedVp or isDraggingVp. Moves
 * update the view from that state, and the release commits the result and clears it. A static weak
 * list of live panes lets a change of active chart repaint the other panes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using Flow.Terminal.Controls;
using Selvolor.Indicators;
using ChartRenderer = App.Controls.ChartRenderer;

namespace App.Views;

public sealed partial class ChartPane : SafeRenderControl
{
	private double GetVolumeHeight()
	{
		// A disabled volume strip takes no height at all.
		if (!chartHost.GetSettings().Chart.Volume) return 0;
		// A stored height outside 30..300 is pulled into range, so 500 gives 300 and 10 gives 30.
		return Math.Clamp(chartHost.GetSettings().Chart.VolumeHeight, 30, 300);
	}

	private double GetRightMargin()
	{
		return Math.Clamp(chartHost.GetSettings().Chart.RightMargin, 0, 400);
	}

	/// <summary>
	/// Returns null for blank text or text Color.Parse rejects, so callers can fall back to a
	/// default brush instead of failing.
	/// </summary>
	private static IBrush? ParseBrush(string? l)
	{
		if (string.IsNullOrWhiteSpace(l)) return null;
		try { return new ImmutableSolidColorBrush(Color.Parse(l.Trim())); }
		catch { return null; }
	}

	public double GetBarWidth()
	{
		return barWidth;
	}

	public double GetBarOffset()
	{
		return barOffset;
	}

	public void AddViewChangedHandler(Action handler)
	{
		viewChanged += handler;
	}

	public void RemoveViewChangedHandler(Action handler)
	{
		viewChanged -= handler;
	}

	private bool HasManualScale()
	{
		// True once the price axis has been zoomed or shifted; OnPointerMoved only pans vertically
		// in that state.
		if (zoomFactor != 1)
		{
			return true;
		}
		return priceOffset != 0;
	}

	/// <summary>
	/// A negative token clears the active chart. The early return skips the repaint pass when
	/// nothing changed. The lock matches the one in the constructor because the list is static and
	/// shared by every pane. Dead weak references are pruned first so closed panes do not pile up,
	/// and every other live pane is repainted to reflect the new active chart.
	/// </summary>
	private static void SetActiveChart(ChartPane? chart, long token)
	{
		if (activeChartToken == token && activeChart == chart)
		{
			return;
		}
		activeChartToken = token;
		activeChart = ((token < 0) ? null : chart);
		lock (liveCharts)
		{
			liveCharts.RemoveAll((WeakReference<ChartPane> reference) => !reference.TryGetTarget(out var _));
			foreach (WeakReference<ChartPane> item in liveCharts)
			{
				if (item.TryGetTarget(out var result) && result != chart)
				{
					result.InvalidateVisual();
				}
			}
		}
	}

	public bool IsBusy()
	{
		return isBusy;
	}

	public void SetIsBusy(bool value)
	{
		isBusy = value;
	}

	public string? DrawingKey
	{
		get
		{
			return drawingKey;
		}
		set
		{
			drawingKey = value;
		}
	}

	public long? GetPendingTime()
	{
		return pendingTime;
	}

	public void SetPendingTime(long? value)
	{
		pendingTime = value;
	}

	public bool HasSelection()
	{
		if (DrawingKey == null)
		{
			return pendingTime.HasValue;
		}
		return true;
	}

	public ChartInstrument? ActiveInstrument
	{
		get
		{
			// A set DrawingKey selects its instrument through the host; otherwise the host's
			// current instrument is used.
			if (DrawingKey != null)
			{
				return chartHost.ResolveInstrument(DrawingKey);
			}
			return chartHost.CurrentInstrument;
		}
	}

	private bool IsCurrentSymbol(ChartInstrument instrument)
	{
		return chartHost.CurrentSymbol == instrument.GetSpec().Sym;
	}

	public DrawingToolController GetDrawings()
	{
		return drawings;
	}

	public void AddDrawingChangedHandler(Action handler)
	{
		drawingChanged += handler;
	}

	public void RemoveDrawingChangedHandler(Action handler)
	{
		drawingChanged -= handler;
	}

	public void AddDragCompletedHandler(Action handler)
	{
		dragCompleted += handler;
	}

	public void RemoveDragCompletedHandler(Action handler)
	{
		dragCompleted -= handler;
	}

	private long XToTime(double x)
	{
		if (timeStamps.Length == 0)
		{
			return 0L;
		}
		// Counts whole bars between x and the centre of the rightmost bar slot (right edge minus
		// margin minus half a bar), then removes timeIndexShift. Example: barWidth 8, margin 0,
		// shift 0 and x = Right - 4 - 16 gives 2, so index = timeIndexBase - 2.
		int barsFromRight = (int)Math.Round((plotBounds.Right - GetRightMargin() - barWidth / 2.0 - x) / barWidth - timeIndexShift);
		int index = timeIndexBase - barsFromRight;
		// Positions before the first bar are extrapolated at one barDurationMs per bar: index -3
		// with 60000 ms gives timeStamps[0] - 180000.
		if (index < 0)
		{
			return timeStamps[0] + (long)((double)index * barDurationMs);
		}
		if (index >= timeStamps.Length)
		{
			// Past the end the same rule applies: index Length + 1 gives the last stamp plus two
			// bar durations.
			return timeStamps[^1] + (long)((double)(index - timeStamps.Length + 1) * barDurationMs);
		}
		return timeStamps[index];
	}

	private ChartViewport? FindVp(Point point, bool customOnly)
	{
		// Each box is hit-tested with 6 px of slack on every side. LastOrDefault returns the last
		// matching box in vpList. customOnly limits the search to Custom boxes.
		return vpList.Where((ChartViewport vp) => (!customOnly || vp.Kind == VpKind.Custom) && vp.Bounds.Inflate(6.0).Contains(point)).LastOrDefault();
	}

	public bool RemoveSelectedVp()
	{
		if (selectedVpId != null)
		{
			// The selection is removed from the persisted settings, not just from the drawn list,
			// and save failures are swallowed so the removal still shows on screen.
			chartHost.GetSettings().CustomVps.RemoveAll((CustomVp cv) => cv.Id == selectedVpId);
			selectedVpId = null;
			try
			{
				chartHost.GetSettings().Save();
			}
			catch
			{
			}
			InvalidateVisual();
			return true;
		}
		return false;
	}

	private bool IsOnPositionLine(Point point)
	{
		// lastCursorY starts as NaN, so no hit is possible until a line position has been
		// recorded; the line counts within 5 px.
		if (!double.IsNaN(lastCursorY) && cursorLineValid != 0.0 && plotBounds.Contains(point))
		{
			return Math.Abs(point.Y - lastCursorY) <= 5.0;
		}
		return false;
	}

	private double YToPrice(double y)
	{
		// A zero-height plot would divide by zero, so it yields 0.
		if (plotBounds.Height <= 0.0)
		{
			return 0.0;
		}
		// fraction is 0 at the bottom edge and 1 at the top.
		double fraction = (plotBounds.Bottom - y) / plotBounds.Height;
		if (!logScale)
		{
			return minPrice + fraction * (maxPrice - minPrice);
		}
		// Log scale interpolates in log space: with min 100 and max 200, the midpoint gives
		// sqrt(100*200), about 141.42, instead of the linear 150.
		return Math.Exp(Math.Log(minPrice) + fraction * (Math.Log(maxPrice) - Math.Log(minPrice)));
	}

	private double RoundToTick(double price)
	{
		return PriceMath.RoundToTick(price, tickStep);
	}

	private OrderOverlay.OrderLine? FindOrderLine(Point l)
	{
		// Only lines within 5 px qualify, and the nearest wins. Null means no order line is under
		// the point.
		return hitBars.Where((OrderOverlay.OrderLine c) => Math.Abs(c.GetY() - l.Y) <= 5.0).OrderBy((OrderOverlay.OrderLine c) => Math.Abs(c.GetY() - l.Y)).FirstOrDefault();
	}

	/// <summary>
	/// Sets the view defaults that ResetView later restores (barWidth 8, zoom 1), registers the
	/// pane in the static live list and subscribes to host refreshes and drawing events.
	/// </summary>
	public ChartPane(TradeManager host)
		: base()
	{
		barWidth = 8.0;
		zoomFactor = 1.0;
		indicatorFilter = new LabelHelper();
		indicatorSorter = new ChartMath();
		indicatorSelector = new ChartRenderer();
		indicatorLabeler = new HeatColorPalette();
		vpList = new List<ChartViewport>();
		timeStamps = Array.Empty<long>();
		barDurationMs = 60000L;
		drawings = new DrawingToolController();
		defaultTool = StringTable.DefaultDrawingRoot();
		hitBars = new List<OrderOverlay.OrderLine>();
		lastCursorY = double.NaN;
		tickStep = 0.25;
		cachedIndicators = new Dictionary<string, (string Value, DateTime Received, IndicatorOutput? Out)>();
		lock (liveCharts)
		{
			// A weak reference keeps the static list from holding a closed pane alive.
			liveCharts.Add(new WeakReference<ChartPane>(this));
		}
		chartHost = host;
		base.ClipToBounds = true;
		host.AddRefreshedHandler(OnRefreshed);
		GetDrawings().AddChanged(OnDrawingsChanged);
		GetDrawings().AddTextRequested(OnTextRequested);
		GetDrawings().AddChanged(OnTradeDrawing);
	}

	public void BeginDrawing(DrawTool tool)
	{
		// Any half-finished drawing is cancelled before the tool switches, so points from the old
		// tool never carry over.
		GetDrawings().CancelDrawing();
		GetDrawings().SetCurrentTool(tool);
		drawingChanged?.Invoke();
		InvalidateVisual();
	}

	public void CancelDrawing()
	{
		GetDrawings().CancelDrawing();
		GetDrawings().HintText = null;
		InvalidateVisual();
	}

	public bool CommitDrawing()
	{
		// Removes the selected drawing and reports whether one was deleted.
		bool result = GetDrawings().DeleteSelected();
		InvalidateVisual();
		return result;
	}

	public void ApplyDefaultTool()
	{
		// Deletes the drawings filed under defaultTool as their root.
		GetDrawings().DeleteByRoot(defaultTool);
		InvalidateVisual();
	}

	private async Task EditNoteAsync(ChartDrawing drawing)
	{
		// Without an owning Window the modal dialog cannot be shown, so the edit is skipped.
		Window? owner = TopLevel.GetTopLevel(this) as Window;
		if (owner == null)
		{
			return;
		}
		TextBox field = new TextBox
		{
			Text = drawing.Text,
			AcceptsReturn = false,
			Width = 320.0
		};
		bool ok = false;
		Window dialog = new Window
		{
			Width = 360.0,
			Height = 120.0,
			Title = StringTable.NoteDialogTitle(),
			Background = Charting.Theme.WindowBackground,
			CanResize = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		Button okButton = new Button
		{
			Content = StringTable.OkButtonLabel()
		};
		okButton.Click += delegate
		{
			ok = true;
			dialog.Close();
		};
		// Return confirms like the OK button; Escape closes with ok still false.
		field.KeyDown += delegate(object? sender, KeyEventArgs args)
		{
			switch (args.Key)
			{
			case Key.Return:
				ok = true;
				dialog.Close();
				break;
			case Key.Escape:
				dialog.Close();
				break;
			}
		};
		dialog.Content = new StackPanel
		{
			Margin = new Thickness(14.0),
			Spacing = 10.0,
			Children = { field, okButton }
		};
		dialog.Opened += delegate
		{
			field.Focus();
		};
		await dialog.ShowDialog(owner);
		// Confirmed non-blank text is trimmed and stored. Otherwise a drawing that still has no
		// text is removed, so cancelling a new note leaves nothing behind. The context is saved in
		// both cases.
		if (ok && !string.IsNullOrWhiteSpace(field.Text))
		{
			drawing.Text = field.Text.Trim();
		}
		else if (string.IsNullOrEmpty(drawing.Text))
		{
			GetDrawings().GetContext().GetDrawings().Remove(drawing);
		}
		GetDrawings().GetContext().Save();
		InvalidateVisual();
	}

	private static string FormatInterval(long milliseconds)
	{
		// Integer division truncates: 90000 gives 1 minute, 5400000 gives 1 hour, 45000 gives 45
		// seconds, and anything under 1000 gives 0 seconds.
		if (milliseconds >= 60000)
		{
			if (milliseconds >= 3600000)
			{
				return $"{milliseconds / 3600000}{StringTable.HourSuffix()}";
			}
			return $"{milliseconds / 60000}{StringTable.MinuteSuffix()}";
		}
		return $"{milliseconds / 1000}{StringTable.SecondSuffix()}";
	}

	private void DrawZoomButtons(DrawingContext context, Rect area)
	{
		double top = area.Bottom - 30.0;
		double left = area.Right - 200.0;
		// The rectangles are kept in fields because OnPointerPressed hit-tests clicks against
		// them.
		shrinkButtonRect = new Rect(left, top, 28.0, 22.0);
		growButtonRect = new Rect(left + 28.0, top, 28.0, 22.0);
		resetButtonRect = new Rect(left + 56.0, top, 44.0, 22.0);
		if (Charting.Theme.IsModern())
		{
			// With the modern theme the buttons appear only while the pointer is over the area;
			// otherwise their rectangles are zeroed.
			if (!(cursorPosition is { } pointer) || !area.Contains(pointer))
			{
				shrinkButtonRect = growButtonRect = resetButtonRect = default(Rect);
				return;
			}
			// The group spans 30 + 4 + 30 + 4 + 44 = 112 px, so starting 56 px left of centre
			// centres it.
			left = area.X + area.Width / 2.0 - 56.0;
			shrinkButtonRect = new Rect(left, top, 30.0, 24.0);
			growButtonRect = new Rect(left + 34.0, top, 30.0, 24.0);
			resetButtonRect = new Rect(left + 68.0, top, 44.0, 24.0);
			(Rect Box, string Text)[] buttons = new (Rect, string)[3]
			{
				(shrinkButtonRect, StringTable.ShrinkButtonLabel()),
				(growButtonRect, StringTable.GrowButtonLabel()),
				(resetButtonRect, StringTable.ResetButtonLabel())
			};
			for (int i = 0; i < buttons.Length; i++)
			{
				var box = buttons[i].Box;
				var text = buttons[i].Text;
				context.DrawRectangle(overlayBrush, null, box, 4.0, 4.0);
				FormattedText formattedText = Charting.Theme.CreateText(text, 13.0, Charting.Theme.ButtonForeground, true);
				// The label is centred in its box by halving the leftover width and height.
				context.DrawText(formattedText, new Point(box.X + (box.Width - formattedText.Width) / 2.0, box.Y + (box.Height - formattedText.Height) / 2.0));
			}
		}
		else
		{
			(Rect Box, string Text)[] buttons = new (Rect, string)[3]
			{
				(shrinkButtonRect, StringTable.ShrinkButtonLabelClassic()),
				(growButtonRect, StringTable.GrowButtonLabel()),
				(resetButtonRect, StringTable.ResetButtonLabelClassic())
			};
			for (int j = 0; j < buttons.Length; j++)
			{
				var box = buttons[j].Box;
				var text = buttons[j].Text;
				context.DrawRectangle(Charting.Theme.PanelBackground, Charting.Theme.BorderPen, box);
				FormattedText formattedText = Charting.Theme.CreateText(text, 11.0, Charting.Theme.TextBrush, false);
				context.DrawText(formattedText, new Point(box.X + (box.Width - formattedText.Width) / 2.0, box.Y + (box.Height - formattedText.Height) / 2.0));
			}
		}
	}

	/// <summary>
	/// Uses the same thresholds and truncation as FormatInterval with the unit strings instead of
	/// the suffix strings.
	/// </summary>
	private static string FormatIntervalLabel(long milliseconds)
	{
		if (milliseconds >= 60000)
		{
			if (milliseconds >= 3600000)
			{
				return $"{milliseconds / 3600000}{StringTable.HourUnit()}";
			}
			return $"{milliseconds / 60000}{StringTable.MinuteUnit()}";
		}
		return $"{milliseconds / 1000}{StringTable.SecondUnit()}";
	}

	private static double NiceStep(double value)
	{
		if (value > 0.0)
		{
			// Splits the value into a power of ten and a 1..10 mantissa, then snaps the mantissa
			// to 1, 2, 5 or 10. Example: 0.37 gives magnitude 0.1 and mantissa 3.7, hence 5 and a
			// step of 0.5; 720 gives 7.2, hence 10 and a step of 1000. Non-positive input gives 1.
			double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(value)));
			double normalized = value / magnitude;
			return ((normalized < 1.5) ? 1 : ((normalized < 3.0) ? 2 : ((!(normalized < 7.0)) ? 10 : 5))) * magnitude;
		}
		return 1.0;
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || IsOnPriceAxis(e.GetPosition(this)))
		{
			// 0.892857... is 1/1.12, so one notch each way cancels out; the factor stays within
			// 0.02..50.
			zoomFactor = Math.Clamp(zoomFactor * ((e.Delta.Y > 0.0) ? 0.8928571428571428 : 1.12000000000000010658141036401), 0.02, 50.0);
		}
		else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
		{
			// Shift moves 5 bars per notch and stops at offset 0.
			barOffset = Math.Max(0.0, barOffset + ((e.Delta.Y > 0.0) ? 5.0 : (-5.0)));
		}
		else
		{
			// 0.869565... is 1/1.15, so zooming in then out restores the width; bars stay 1..60 px
			// wide.
			barWidth = Math.Clamp(barWidth * ((e.Delta.Y > 0.0) ? 1.15 : 0.8695652173913044), 1.0, 60.0);
		}
		e.Handled = true;
		InvalidateVisual();
		viewChanged?.Invoke();
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		Point point = e.GetPosition(this);
		PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
		bool isCtrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
		bool isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		// Order matters: axis handling comes first, so a press over an axis never reaches drawing
		// or trading logic below.
		if (properties.IsLeftButtonPressed && IsOnPriceAxis(point))
		{
			// A double-click on the price axis clears only the vertical zoom and offset, leaving
			// the bar width.
			if (e.ClickCount == 2)
			{
				zoomFactor = 1.0;
				priceOffset = 0.0;
				InvalidateVisual();
				e.Handled = true;
				return;
			}
			dragOrigin = point;
			dragMode = 1;
			dragStartZoom = zoomFactor;
			e.Pointer.Capture(this);
			e.Handled = true;
			return;
		}
		if (properties.IsLeftButtonPressed && IsOnTimeAxis(point))
		{
			if (e.ClickCount == 2)
			{
				ResetView();
				return;
			}
			dragOrigin = point;
			dragMode = 2;
			dragStartBarWidth = barWidth;
			e.Pointer.Capture(this);
			e.Handled = true;
			return;
		}
		if (properties.IsRightButtonPressed)
		{
			// A right-click on an order line cancels that order before drawing tools can consume
			// the click.
			OrderOverlay.OrderLine? line = FindOrderLine(point);
			if (line != null)
			{
				chartHost.GetOrders().CancelOrder(line.GetOrderId());
				e.Handled = true;
				return;
			}
		}
		if (properties.IsRightButtonPressed && (GetDrawings().GetCurrentTool() != DrawTool.None || GetDrawings().ActiveDrawing != null))
		{
			CancelDrawing();
			e.Handled = true;
		}
		else if (properties.IsLeftButtonPressed && activeDrawingTool != null && (GetDrawings().GetCurrentTool() != DrawTool.None || GetDrawings().ActiveDrawing != null) && GetDrawings().HandlePointerDown(activeDrawingTool, point, defaultTool, e.ClickCount, chartHost.GetSettings().BracketStopTicks, chartHost.GetSettings().BracketTargetTicks, chartHost.GetQuantityLots()))
		{
			e.Pointer.Capture(this);
			e.Handled = true;
			InvalidateVisual();
		}
		else if (properties.IsRightButtonPressed && activeDrawingTool != null && GetDrawings().RemoveHitDrawing(activeDrawingTool, point, defaultTool))
		{
			e.Handled = true;
			InvalidateVisual();
		}
		else if (isCtrl && properties.IsLeftButtonPressed && plotBounds.Contains(point) && LastPrice > 0.0)
		{
			ChartInstrument? instrument = ActiveInstrument;
			// Trading from a chart whose instrument is not the host's current symbol is refused
			// with a notice.
			if (instrument != null && !IsCurrentSymbol(instrument))
			{
				chartHost.GetState().Notify(StringTable.TradeTitle(), StringTable.DualAxisSymbolPrefix() + instrument.GetSpec().Sym + StringTable.SwitchTabsSuffix());
				e.Handled = true;
			}
			else
			{
				double price = RoundToTick(YToPrice(point.Y));
				// Without Shift, a click below the last price gives sign 1 and above gives -1;
				// Shift flips it. Example: last 100 and click 99.5 gives 1, or -1 with Shift.
				int sign = (isShift ? ((price > LastPrice) ? 1 : (-1)) : ((price < LastPrice) ? 1 : (-1)));
				chartHost.SubmitMarketableOrder(sign, price);
				e.Handled = true;
			}
		}
		else if (properties.IsLeftButtonPressed && FindOrderLine(point) is { } orderLine)
		{
			// The order line is only tracked here; the price change is sent on release.
			draggedVp = orderLine;
			e.Pointer.Capture(this);
		}
		else if (properties.IsLeftButtonPressed && !isCtrl && IsOnPositionLine(point))
		{
			isDraggingVp = true;
			e.Pointer.Capture(this);
			e.Handled = true;
		}
		else if (properties.IsLeftButtonPressed && activeDrawingTool != null && plotBounds.Contains(point) && GetDrawings().HandlePointerDown(activeDrawingTool, point, defaultTool, e.ClickCount, chartHost.GetSettings().BracketStopTicks, chartHost.GetSettings().BracketTargetTicks, chartHost.GetQuantityLots()))
		{
			e.Pointer.Capture(this);
			e.Handled = true;
			InvalidateVisual();
		}
		else if (properties.IsLeftButtonPressed && plotBounds.Contains(point) && (IsBusy() || e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
		{
			// A range selection starts in busy mode or with Alt held; the release turns it into a
			// custom box.
			rangeAnchorX = point.X;
			e.Pointer.Capture(this);
			e.Handled = true;
		}
		else if (properties.IsRightButtonPressed && FindVp(point, true) is { } vpToRemove)
		{
			// Custom boxes are matched by their Label against the stored Id.
			chartHost.GetSettings().CustomVps.RemoveAll((CustomVp cv) => cv.Id == vpToRemove.Label);
			if (string.Equals(selectedVpId, vpToRemove.Label, StringComparison.Ordinal))
			{
				selectedVpId = null;
			}
			try
			{
				chartHost.GetSettings().Save();
			}
			catch
			{
			}
			InvalidateVisual();
			e.Handled = true;
		}
		else if (properties.IsLeftButtonPressed && FindVp(point, true) is { Label: not null } vpToSelect)
		{
			selectedVpId = vpToSelect.Label;
			// Within 7 px of the left edge gives 1 (move From), of the right edge gives 2 (move
			// To), otherwise 0 (move both). Left is tested first.
			int edge = ((Math.Abs(point.X - vpToSelect.Bounds.Left) <= 7.0) ? 1 : ((Math.Abs(point.X - vpToSelect.Bounds.Right) <= 7.0) ? 2 : 0));
			// The press X and original times are stored so each move applies the full delta from
			// the press instead of accumulating steps.
			vpDragState = (vpToSelect.Label, edge, point.X, vpToSelect.StartTick, vpToSelect.EndTick);
			e.Pointer.Capture(this);
			e.Handled = true;
			InvalidateVisual();
		}
		else
		{
			if (properties.IsLeftButtonPressed)
			{
				selectedVpId = null;
			}
			if (shrinkButtonRect.Contains(point))
			{
				barWidth = Math.Max(1.0, barWidth / 1.25);
				InvalidateVisual();
				viewChanged?.Invoke();
			}
			else if (growButtonRect.Contains(point))
			{
				barWidth = Math.Min(60.0, barWidth * 1.25);
				InvalidateVisual();
				viewChanged?.Invoke();
			}
			else if (resetButtonRect.Contains(point) || e.ClickCount == 2)
			{
				ResetView();
			}
			else
			{
				// Pan mode 0 stores both starting offsets so moves are measured from the press
				// point.
				dragOrigin = point;
				dragMode = 0;
				dragStartOffset = barOffset;
				dragStartPriceOffset = priceOffset;
				e.Pointer.Capture(this);
			}
		}
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		Point point = e.GetPosition(this);
		cursorPosition = point;
		isShiftHeld = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		isCtrlHeld = e.KeyModifiers.HasFlag(KeyModifiers.Control);
		// Cursor priority: order lines, then Ctrl crosshair, then price-axis and time-axis resize
		// cursors, then default.
		base.Cursor = ((draggedVp != null || FindOrderLine(point) != null) ? new Cursor(StandardCursorType.SizeNorthSouth) : (isCtrlHeld ? new Cursor(StandardCursorType.Cross) : (((dragOrigin.HasValue && dragMode == 1) || IsOnPriceAxis(point)) ? new Cursor(StandardCursorType.SizeNorthSouth) : (((dragOrigin.HasValue && dragMode == 2) || IsOnTimeAxis(point)) ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default))));
		// Order-line and position-line drags only repaint here; their prices are computed on
		// release.
		if (draggedVp != null || isDraggingVp)
		{
			if (isDraggingVp)
			{
				base.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
			}
			InvalidateVisual();
			return;
		}
		if (IsOnPositionLine(point))
		{
			base.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
		}
		if (activeDrawingTool != null && GetDrawings().HasPending())
		{
			GetDrawings().HandlePointerDrag(activeDrawingTool, point);
			base.Cursor = new Cursor(StandardCursorType.Cross);
			InvalidateVisual();
		}
		else if (GetDrawings().GetCurrentTool() != DrawTool.None && plotBounds.Contains(point))
		{
			base.Cursor = new Cursor(StandardCursorType.Cross);
			InvalidateVisual();
		}
		else
		{
			if (activeDrawingTool != null && !isCtrlHeld && GetDrawings().IsHit(activeDrawingTool, point, defaultTool))
			{
				base.Cursor = new Cursor(StandardCursorType.Hand);
			}
			if (rangeAnchorX.HasValue)
			{
				base.Cursor = new Cursor(StandardCursorType.Cross);
				InvalidateVisual();
			}
			else if (vpDragState is { } drag)
			{
				var (id, edge, startX, startFrom, startTo) = drag;
				if (chartHost.GetSettings().CustomVps.FirstOrDefault((CustomVp cv) => cv.Id == id) is { } customVp)
				{
					// The delta is in milliseconds between the times under the two x positions, so
					// the box follows bars rather than pixels.
					long delta = XToTime(point.X) - XToTime(startX);
					switch (edge)
					{
					case 0:
						customVp.From = startFrom + delta;
						customVp.To = startTo + delta;
						break;
					case 1:
						// From stays at least one bar before To: To 600000 with 60000 ms bars caps
						// From at 540000.
						customVp.From = Math.Min(startFrom + delta, customVp.To - barDurationMs);
						break;
					default:
						customVp.To = Math.Max(startTo + delta, customVp.From + barDurationMs);
						break;
					}
				}
				InvalidateVisual();
			}
			else
			{
				ChartViewport? hovered = ((!isCtrlHeld) ? FindVp(point, true) : null);
				if (hovered != null)
				{
					Rect bounds = hovered.Bounds;
					base.Cursor = ((Math.Abs(point.X - bounds.Left) <= 7.0 || Math.Abs(point.X - bounds.Right) <= 7.0) ? new Cursor(StandardCursorType.SizeWestEast) : new Cursor(StandardCursorType.SizeAll));
				}
				else if (IsBusy() && plotBounds.Contains(point))
				{
					base.Cursor = new Cursor(StandardCursorType.Cross);
				}
				if (dragOrigin is { } origin)
				{
					if (dragMode == 1)
					{
						// Zoom grows exponentially with drag distance: 150 px down multiplies it
						// by e (about 2.718), and 150 px up divides by e.
						zoomFactor = Math.Clamp(dragStartZoom * Math.Exp((point.Y - origin.Y) / 150.0), 0.02, 50.0);
					}
					else if (dragMode == 2)
					{
						barWidth = Math.Clamp(dragStartBarWidth * Math.Exp((point.X - origin.X) / 150.0), 1.0, 60.0);
					}
					else
					{
						// Pixels are converted to bars: dragging 40 px right at width 8 adds 5
						// bars, and the offset never goes below 0.
						barOffset = Math.Max(0.0, dragStartOffset + (point.X - origin.X) / barWidth);
						if (HasManualScale() && plotBounds.Height > 0.0)
						{
							// The vertical drag is scaled by price per pixel: a range of 10 over
							// 200 px moves 0.05 per pixel.
							priceOffset = dragStartPriceOffset + (point.Y - origin.Y) * (maxPrice - minPrice) / plotBounds.Height;
						}
					}
					viewChanged?.Invoke();
				}
				InvalidateVisual();
			}
		}
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		// Capture is kept while the tool still has pending points, so multi-click tools continue
		// receiving input.
		if (activeDrawingTool != null && GetDrawings().HasPending() && GetDrawings().HandlePointerUp(activeDrawingTool, e.GetPosition(this)))
		{
			if (!GetDrawings().HasPending())
			{
				e.Pointer.Capture(null);
			}
			InvalidateVisual();
			return;
		}
		if (rangeAnchorX is double anchor)
		{
			double releaseX = e.GetPosition(this).X;
			long from = XToTime(Math.Min(anchor, releaseX));
			// One bar duration is added so the bar under the right end is included in the range.
			long to = XToTime(Math.Max(anchor, releaseX)) + barDurationMs;
			ChartInstrument? instrument = ActiveInstrument;
			// Drags under 6 px are treated as clicks and create no box, but busy mode still ends
			// below.
			if (instrument != null && Math.Abs(releaseX - anchor) >= 6.0)
			{
				CustomVp customVp = new CustomVp
				{
					Root = TradeManager.NormalizeSymbol(instrument.GetSpec().Sym),
					From = from,
					To = to
				};
				chartHost.GetSettings().CustomVps.Add(customVp);
				selectedVpId = customVp.Id;
				try
				{
					chartHost.GetSettings().Save();
				}
				catch
				{
				}
			}
			rangeAnchorX = null;
			if (IsBusy())
			{
				SetIsBusy(false);
				dragCompleted?.Invoke();
			}
		}
		if (vpDragState.HasValue)
		{
			vpDragState = null;
			try
			{
				// The edited box was changed in place while moving, so only the save remains.
				chartHost.GetSettings().Save();
			}
			catch
			{
			}
		}
		if (isDraggingVp)
		{
			isDraggingVp = false;
			double price = RoundToTick(YToPrice(e.GetPosition(this).Y));
			ChartInstrument? instrument = ActiveInstrument;
			// A move of less than half a tick rounds back to the start price and sends nothing.
			if (instrument != null && Math.Abs(price - dragStartPrice) >= tickStep / 2.0)
			{
				chartHost.ProtectPosition(instrument.GetSpec().Sym, price);
			}
		}
		if (draggedVp is OrderOverlay.OrderLine line)
		{
			double price = RoundToTick(YToPrice(e.GetPosition(this).Y));
			if (Math.Abs(price - line.GetPrice()) >= tickStep / 2.0)
			{
				// Stop orders receive the new price in the last argument, other order types in the
				// middle one.
				if (line.GetOrdType() == OrdType.Stop)
				{
					chartHost.GetOrders().Modify(line.GetOrderId(), null, null, price);
				}
				else
				{
					chartHost.GetOrders().Modify(line.GetOrderId(), null, price, null);
				}
			}
			draggedVp = null;
		}
		// Every drag state is cleared and capture released whatever mode was active.
		dragOrigin = null;
		e.Pointer.Capture(null);
		InvalidateVisual();
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		// Clearing the position hides the modern zoom buttons and gives up the active-chart role.
		cursorPosition = null;
		if (activeChart == this)
		{
			SetActiveChart(this, -1L);
		}
		InvalidateVisual();
	}

	public void ResetView()
	{
		// Restores the same defaults the constructor sets.
		barOffset = 0.0;
		barWidth = 8.0;
		zoomFactor = 1.0;
		priceOffset = 0.0;
		InvalidateVisual();
		viewChanged?.Invoke();
	}

	private bool IsOnPriceAxis(Point point)
	{
		// The price axis is the strip right of the plot within its vertical range.
		if (plotBounds.Height > 0.0 && point.X > plotBounds.Right && point.Y >= plotBounds.Top)
		{
			return point.Y <= plotBounds.Bottom;
		}
		return false;
	}

	private bool IsOnTimeAxis(Point point)
	{
		if (plotBounds.Height > 0.0 && point.X < plotBounds.Right)
		{
			// The time axis is the bottom 20 px of the control, left of the plot's right edge.
			return point.Y >= base.Bounds.Height - 20.0;
		}
		return false;
	}

	static ChartPane()
	{
		liveCharts = new List<WeakReference<ChartPane>>();
		activeChartToken = -1L;
		// The overlay brush is chosen once from the theme when the type is first used.
		overlayBrush = new ImmutableSolidColorBrush(Color.Parse(Charting.Theme.IsDark() ? StringTable.DarkOverlayColor() : StringTable.LightOverlayColor()));
	}

	private void OnRefreshed()
	{
		// A host refresh zeroes barOffset and repaints.
		barOffset = 0.0;
		InvalidateVisual();
	}

	private void OnDrawingsChanged()
	{
		drawingChanged?.Invoke();
	}

	private void OnTextRequested(ChartDrawing drawing)
	{
		EditNoteAsync(drawing);
	}

	private void OnTradeDrawing(ChartDrawing drawing)
	{
		ChartInstrument? instrument = ActiveInstrument;
		if (instrument == null || drawing.Pts.Count == 0)
		{
			return;
		}
		if (!IsCurrentSymbol(instrument))
		{
			chartHost.GetState().Notify(StringTable.TradeTitle(), StringTable.DrawingSymbolPrefix() + instrument.GetSpec().Sym + StringTable.SwitchTabsSuffix());
			return;
		}
		// Falls back to a 0.25 tick when the spec reports none.
		double tickSize = ((instrument.GetSpec().TickSize > 0.0) ? instrument.GetSpec().TickSize : 0.25);
		int sign = ((drawing.Tool != DrawTool.Long) ? (-1) : 1);
		double px = drawing.Pts[0].Px;
		// Stop and target are tick distances signed by direction. Example: Long at 100, stop 99,
		// target 102 and tick 0.25 give stop 4 and target 8; a short needs the stop above entry.
		int stop = (int)Math.Round((px - drawing.Stop) * sign / tickSize);
		int target = (int)Math.Round((drawing.Target - px) * sign / tickSize);
		// A zero or negative distance means a level is on the wrong side or within half a tick, so
		// no order is sent.
		if (stop <= 0 || target <= 0)
		{
			chartHost.GetState().Notify(StringTable.TradeTitle(), StringTable.StopTargetTooClose());
		}
		else
		{
			chartHost.TrySubmitOrder(sign, px, stop, target, drawing.Qty);
		}
	}
}
