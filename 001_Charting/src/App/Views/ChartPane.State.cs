/*
 * Holds the view, layout and pointer state of a price chart pane and draws each frame: candles and
 * volume, axes, indicator overlays and panes, VWAP, profiles, drawings, orders, the position line,
 * the crosshair and the legend. DrawContent first takes bars and ticks from the host under its
 * lock, then fixes plotBounds, the visible bar range and the price range, and only then draws.
 * That order matters because every coordinate passes through IndexToX, TimeToX and PriceToY, which
 * read that layout. The layout, the profile areas, the order lines and the position line are
 * rebuilt each frame for the input handlers to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Controls;
using App.Resources;
using Avalonia;
using Avalonia.Media;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using Flow.Terminal.Controls;
using Selvolor.Indicators;

namespace App.Views;

// The other part of ChartPane: its state and the drawing of the chart.
public sealed partial class ChartPane
{
	private const double PriceAxisWidth = 64.0;
	private const double TimeAxisHeight = 20.0;

	private static readonly List<WeakReference<ChartPane>> liveCharts;
	/// <summary>
	/// Crosshair time, in Unix milliseconds, of the active pane. Panes without the pointer draw it
	/// only when it is not negative.
	/// </summary>
	private static long activeChartToken;
	private static ChartPane? activeChart;
	private static readonly IBrush overlayBrush;

	private readonly TradeManager chartHost;
	private readonly LabelHelper indicatorFilter;
	private readonly ChartMath indicatorSorter;
	private readonly App.Controls.ChartRenderer indicatorSelector;
	private readonly HeatColorPalette indicatorLabeler;
	private readonly Dictionary<string, (string Value, DateTime Received, IndicatorOutput? Out)> cachedIndicators;
	private readonly DrawingToolController drawings;
	/// <summary>
	/// Profile areas drawn this frame. The list is cleared when the frame starts and filled by the
	/// session and custom profile drawing.
	/// </summary>
	private readonly List<ChartViewport> vpList;
	private readonly List<OrderOverlay.OrderLine> hitBars;

	private event Action? viewChanged;
	private event Action? drawingChanged;
	private event Action? dragCompleted;

	/// <summary>Last traded price of the shown instrument; 0 while none is known.</summary>
	public double LastPrice { get; private set; }

	// View: bar width in pixels, pan in bars, price zoom and vertical pan.
	private double barWidth;
	private double barOffset;
	private double zoomFactor;
	private double priceOffset;
	/// <summary>
	/// Reloaded from the style each frame, and turned off for that frame when the price range
	/// reaches zero or below, since logarithms need positive bounds.
	/// </summary>
	private bool logScale;
	private bool isBusy;
	private string? drawingKey;
	/// <summary>The pane's own bar interval in milliseconds; null follows the host's candle seconds.</summary>
	private long? pendingTime;
	/// <summary>
	/// Set each frame to the normalized symbol. It selects which custom profiles are drawn and is
	/// passed to the drawing renderer.
	/// </summary>
	private string defaultTool;

	// Layout of the last frame, read by the input handlers.
	private Rect plotBounds;
	private double minPrice;
	private double maxPrice;
	private double tickStep;
	/// <summary>
	/// Open times of the bars drawn last. TimeToX binary-searches them, which needs the times in
	/// ascending order.
	/// </summary>
	private long[] timeStamps;
	private long barDurationMs;
	/// <summary>
	/// timeIndexBase is the newest bar's index and timeIndexShift is the pan. Both are copied each
	/// frame for IndexToX.
	/// </summary>
	private int timeIndexBase;
	private double timeIndexShift;
	private ChartTransform? activeDrawingTool;
	private Rect shrinkButtonRect;
	private Rect growButtonRect;
	private Rect resetButtonRect;
	private string? selectedVpId;

	// Position line of the last frame: its y, the signed position size (0 = none) and its price.
	private double lastCursorY;
	private double cursorLineValid;
	private double dragStartPrice;

	// Pointer state.
	private Point? cursorPosition;
	private bool isShiftHeld;
	private bool isCtrlHeld;
	private Point? dragOrigin;
	private int dragMode;
	private double dragStartOffset;
	private double dragStartPriceOffset;
	private double dragStartZoom;
	private double dragStartBarWidth;
	private double? rangeAnchorX;
	private (string Id, int Edge, double StartX, long StartFrom, long StartTo)? vpDragState;
	private OrderOverlay.OrderLine? draggedVp;
	private bool isDraggingVp;

	/// <summary>The bar interval drawn last, in milliseconds.</summary>
	public long GetBarDuration()
	{
		return barDurationMs;
	}

	/// <summary>
	/// With no shift, the bar at timeIndexBase is centered half a bar left of the right margin, and
	/// each older bar sits one bar width further left. With barWidth 8, index base - 3 lies 24 px
	/// left of the newest bar.
	/// </summary>
	private double IndexToX(double index)
	{
		return plotBounds.Right - GetRightMargin() - barWidth / 2.0 - (timeIndexBase - index + timeIndexShift) * barWidth;
	}

	/// <summary>Time to x, the inverse of XToTime; times outside the bars are extended by the bar interval.</summary>
	private double TimeToX(long time)
	{
		if (timeStamps.Length == 0)
		{
			return plotBounds.Right - GetRightMargin();
		}
		// Before the first bar the index is extrapolated: a time two intervals earlier lands at
		// index -2.
		if (time < timeStamps[0])
		{
			return IndexToX((double)(time - timeStamps[0]) / barDurationMs);
		}
		int index = Array.BinarySearch(timeStamps, time);
		if (index < 0)
		{
			// On a miss, BinarySearch returns the complement of the insertion point, so this gives
			// the last bar opening at or before the time. The result is not negative here, because
			// earlier times returned above.
			index = ~index - 1;
		}
		// Inside the bars a time falls within its bar; past the last bar it is extended by the interval.
		double fraction = (double)(time - timeStamps[index]) / barDurationMs;
		// With 60000 ms bars at 0, 60000 and 120000, time 90000 maps to index 1.5 and time 150000
		// maps to 2.5. Across a gap to the next bar, the fraction stops at 1.
		return IndexToX(index + (index < timeStamps.Length - 1 ? Math.Min(1.0, fraction) : fraction));
	}

	private double PriceToY(double price)
	{
		// A collapsed range puts every price at the vertical center instead of dividing by zero.
		if (maxPrice <= minPrice)
		{
			return plotBounds.Center.Y;
		}
		// A fraction of 0 is the bottom edge and 1 is the top. Non-positive prices use the linear
		// formula even in log mode.
		double fraction = (logScale && price > 0.0) ? (Math.Log(price) - Math.Log(minPrice)) / (Math.Log(maxPrice) - Math.Log(minPrice)) : (price - minPrice) / (maxPrice - minPrice);
		return plotBounds.Bottom - fraction * plotBounds.Height;
	}

	private string FormatPrice(double price)
	{
		return price.ToString(tickStep < 0.01 ? "F4" : "F2");
	}

	protected override void DrawContent(DrawingContext context)
	{
		Rect bounds = base.Bounds;
		AppSettings settings = chartHost.GetSettings();
		ChartStyle style = settings.Chart;
		context.FillRectangle(ParseBrush(style.Background) ?? Charting.Theme.Display, new Rect(bounds.Size));
		double volumeHeight = GetVolumeHeight();
		// This is a first layout without indicator panes; it is shrunk below once their heights
		// are known.
		plotBounds = new Rect(0.0, 0.0, Math.Max(0.0, bounds.Width - PriceAxisWidth), Math.Max(0.0, bounds.Height - TimeAxisHeight - volumeHeight));
		Rect volumeBounds = new Rect(0.0, plotBounds.Bottom, plotBounds.Width, volumeHeight);
		// The per-frame lists and the position size start empty, so the handlers only see what
		// this frame draws.
		vpList.Clear();
		hitBars.Clear();
		cursorLineValid = 0.0;
		ChartInstrument? instrument = ActiveInstrument;
		if (instrument == null)
		{
			// With no instrument, only the background is drawn. The empty timestamps and the null
			// tool leave the handlers nothing to hit.
			timeStamps = Array.Empty<long>();
			activeDrawingTool = null;
			return;
		}
		string symbol = instrument.GetSpec().Sym;
		// Instruments without a positive tick size use 0.25 for rounding, for the minimum range
		// and for number formats.
		tickStep = instrument.GetSpec().TickSize > 0.0 ? instrument.GetSpec().TickSize : 0.25;
		defaultTool = TradeManager.NormalizeSymbol(symbol);
		logScale = style.LogScale;

		// Bars of the pane's own interval, or of the host's when it has none.
		List<Bar> bars;
		List<TradeTick> ticks;
		// Bars and a copy of the ticks are taken under the host's lock; the drawing below works on
		// them without holding it.
		lock (chartHost.GetState().SyncRoot)
		{
			// A positive pane interval takes precedence. Null or zero falls back to the
			// instrument's interval.
			barDurationMs = pendingTime is > 0 ? pendingTime.Value : instrument.GetBarIntervalMs();
			bars = instrument.GetSeries().GetBars(barDurationMs);
			ticks = instrument.GetTicks().ToList();
		}
		LastPrice = instrument.GetLastPrice();
		GetDrawings().SetLastPrice(LastPrice);
		timeStamps = bars.Select(b => b.Ts).ToArray();
		// With no bars, the base is -1, which leaves the visible range and both bar loops empty.
		timeIndexBase = bars.Count - 1;
		timeIndexShift = barOffset;

		// The enabled indicator scripts; those that are not overlays get panes of their own under the
		// volume, each PaneHeight high, shrunk together when they would take more than half the height.
		// The script input is built only when scripts or the VWAP read it.
		Bars? series = chartHost.Reports != null || style.Vwap || style.VwapBands ? IndicatorCache.ToBars(bars, ticks, instrument.GetSpec(), barDurationMs) : null;
		List<IndicatorOutput> outputs = chartHost.Reports is { } scripts ? scripts.RunEnabled(series!) : new List<IndicatorOutput>();
		double panes = outputs.Where(o => !o.Overlay).Sum(o => o.PaneHeight);
		// Panes may take at most half the height left after the time axis and volume. With 600 px,
		// 20 and 80, the limit is 250, so panes summing 400 px scale by 0.625.
		double paneScale = panes > 0.0 ? Math.Min(1.0, (bounds.Height - TimeAxisHeight - volumeHeight) / 2.0 / panes) : 1.0;
		plotBounds = new Rect(0.0, 0.0, plotBounds.Width, Math.Max(0.0, plotBounds.Height - panes * paneScale));
		volumeBounds = new Rect(0.0, plotBounds.Bottom, plotBounds.Width, volumeHeight);

		// Visible bars set the automatic price range; zoom and vertical pan apply on top of it.
		int first = Math.Max(0, (int)Math.Floor(timeIndexBase - barOffset - (plotBounds.Width - GetRightMargin()) / barWidth) - 1);
		int last = Math.Min(timeIndexBase, (int)Math.Ceiling(timeIndexBase - barOffset) + 1);
		double low = double.MaxValue, high = double.MinValue, maxVolume = 0.0;
		for (int i = first; i <= last; i++)
		{
			low = Math.Min(low, bars[i].Low);
			high = Math.Max(high, bars[i].High);
			maxVolume = Math.Max(maxVolume, bars[i].Volume);
		}
		// When no bars are visible, low stays above high. The range then centers on the last
		// price, or on 100 when there is none.
		if (low > high)
		{
			low = high = LastPrice > 0.0 ? LastPrice : 100.0;
		}
		// A range under four ticks is widened to four ticks around its middle, so flat bars still
		// get vertical room.
		if (high - low < tickStep * 4.0)
		{
			double mid = (high + low) / 2.0;
			low = mid - tickStep * 2.0;
			high = mid + tickStep * 2.0;
		}
		// With low 100 and high 110, the pad is 0.6, so at zoom 1 the shown range is 99.4 to 110.6
		// before priceOffset moves it.
		double pad = (high - low) * 0.06;
		double center = (high + low) / 2.0 + priceOffset;
		double half = ((high - low) / 2.0 + pad) * zoomFactor;
		minPrice = center - half;
		maxPrice = center + half;
		if (logScale && minPrice <= 0.0)
		{
			logScale = false;
		}

		IBrush upBrush = ParseBrush(style.Up) ?? Charting.Theme.Buy;
		IBrush downBrush = ParseBrush(style.Down) ?? Charting.Theme.Sell;
		IBrush? wickBrush = ParseBrush(style.Wick);
		double axisFont = Math.Clamp(style.AxisFontSize, 7.0, 16.0);

		// Price axis and grid.
		context.FillRectangle(Charting.Theme.Panel, new Rect(plotBounds.Right, 0.0, PriceAxisWidth, bounds.Height));
		context.DrawLine(Charting.Theme.LinePen, new Point(plotBounds.Right + 0.5, 0.0), new Point(plotBounds.Right + 0.5, bounds.Height));
		// Aims for a grid line about every 48 px, and never finer than one tick.
		double step = Math.Max(tickStep, NiceStep((maxPrice - minPrice) / Math.Max(1.0, plotBounds.Height / 48.0)));
		for (double price = Math.Ceiling(minPrice / step) * step; price <= maxPrice; price += step)
		{
			double y = Math.Round(PriceToY(price)) + 0.5;
			if (style.Grid)
			{
				context.DrawLine(Charting.Theme.GridPen, new Point(plotBounds.Left, y), new Point(plotBounds.Right, y));
			}
			FormattedText label = Charting.Theme.FormatText(FormatPrice(price), axisFont, Charting.Theme.Dim);
			context.DrawText(label, new Point(plotBounds.Right + 6.0, y - label.Height / 2.0));
		}

		// Time axis: a label every 90px or more, on whole multiples of the bar count.
		double timeTop = bounds.Height - TimeAxisHeight;
		context.DrawLine(Charting.Theme.LinePen, new Point(0.0, timeTop + 0.5), new Point(bounds.Width, timeTop + 0.5));
		// With 8 px bars, a label falls every ceil(90/8) = 12 bars.
		int every = Math.Max(1, (int)Math.Ceiling(90.0 / barWidth));
		// Starting from first, rounded down to a multiple of every, keeps labels on the same bars
		// while panning. Indexes below 0 are skipped.
		for (int i = first - first % every; i <= last; i += every)
		{
			if (i < 0)
			{
				continue;
			}
			double x = IndexToX(i);
			if (style.Grid)
			{
				context.DrawLine(Charting.Theme.GridPen, new Point(x, plotBounds.Top), new Point(x, plotBounds.Bottom));
			}
			FormattedText label = Charting.Theme.FormatText(DateTimeOffset.FromUnixTimeMilliseconds(timeStamps[i]).ToLocalTime().ToString(StringTable.JT()), axisFont, Charting.Theme.Dim);
			context.DrawText(label, new Point(x - label.Width / 2.0, timeTop + 3.0));
		}
		FormattedText intervalLabel = Charting.Theme.FormatText(FormatIntervalLabel(barDurationMs), axisFont, Charting.Theme.Dim);
		context.DrawText(intervalLabel, new Point(plotBounds.Right + 6.0, timeTop + 3.0));

		using (context.PushClip(new Rect(0.0, 0.0, plotBounds.Right, timeTop)))
		{
			indicatorSelector.DrawSessionProfiles(context, settings, instrument, ticks, TimeToX, PriceToY, plotBounds, vpList);
			if (settings.ShowHeatmap && instrument.GetBook() is { } book)
			{
				indicatorLabeler.Record(book, settings.HeatmapBucketMs, settings.HeatmapHours);
				indicatorLabeler.Draw(context, TimeToX, PriceToY, plotBounds, tickStep, settings.HeatmapBucketMs, settings.HeatmapClipPct, settings.HeatmapOpacity);
			}
			DrawCustomProfiles(context, settings, ticks);
			// Candles and volume.
			double bodyWidth = Math.Max(1.0, barWidth * 0.7);
			for (int i = first; i <= last; i++)
			{
				Bar bar = bars[i];
				double x = Math.Round(IndexToX(i)) + 0.5;
				IBrush brush = bar.Close >= bar.Open ? upBrush : downBrush;
				context.DrawLine(Charting.Theme.CreatePen(wickBrush ?? brush), new Point(x, PriceToY(bar.High)), new Point(x, PriceToY(bar.Low)));
				double top = PriceToY(Math.Max(bar.Open, bar.Close)), bottom = PriceToY(Math.Min(bar.Open, bar.Close));
				context.FillRectangle(brush, new Rect(x - bodyWidth / 2.0, top, bodyWidth, Math.Max(1.0, bottom - top)));
				if (volumeHeight > 0.0 && maxVolume > 0.0)
				{
					// Volume bars scale to the largest visible volume, with 4 px of the volume
					// area left free.
					double h = (volumeHeight - 4.0) * bar.Volume / maxVolume;
					context.FillRectangle(brush, new Rect(x - bodyWidth / 2.0, volumeBounds.Bottom - h, bodyWidth, h), 0f);
				}
			}
			if (volumeHeight > 0.0)
			{
				context.DrawLine(Charting.Theme.GridPen, new Point(0.0, volumeBounds.Top + 0.5), new Point(plotBounds.Right, volumeBounds.Top + 0.5));
			}

			using (context.PushClip(plotBounds))
			{
				if (chartHost.GetSettings().ShowOptionsLevelsOnChart)
					LevelRenderer.DrawLevelLines(context, instrument, chartHost.GetOptionLevels(instrument), plotBounds, PriceToY, 0);
				// The enabled indicator scripts that draw over the price, with their legends under the chart's.
				int legendRow = 0;
				foreach (IndicatorOutput output in outputs.Where(o => o.Overlay))
				{
					IndicatorRenderer.RenderIndicator(context, output, plotBounds, i => IndexToX(i), PriceToY, first, last, barWidth);
					IndicatorRenderer.DrawLegend(context, output, new Point(8.0, 24.0 + 15.0 * legendRow++), last);
				}
				if (style.SessionLevels)
					indicatorSelector.DrawSessionLevels(context, style, instrument, ticks, PriceToY, plotBounds);
				if ((style.Vwap || style.VwapBands) && first <= last)
					DrawVwap(context, style, series!, first, last);
				if (settings.ShowBubbles && first <= last)
					indicatorSorter.DrawBigTrades(context, settings, ticks.Where(t => t.Ts >= timeStamps[first]).ToList(), tickStep, TimeToX, PriceToY, upBrush, downBrush);
				// Drawings of this symbol.
				activeDrawingTool = new ChartTransform(TimeToX, PriceToY, XToTime, YToPrice, plotBounds, instrument, barDurationMs, barWidth);
				GetDrawings().Render(context, activeDrawingTool, defaultTool);

				// Orders and the position; order lines are kept for dragging and cancelling.
				var hits = new List<OverlayPainter.HitMarker>();
				OverlayPainter.DrawPositionOverlay(context, chartHost, instrument, plotBounds, PriceToY, hits);
				foreach (OverlayPainter.HitMarker hit in hits)
				{
					// Each order keeps its rounded pixel y together with its price and type, for
					// dragging and cancelling.
					hitBars.Add(new OrderOverlay.OrderLine(hit.OrderId, Math.Round(PriceToY(hit.Price)) + 0.5, hit.Price, hit.OrderType));
				}
				lock (chartHost.GetState().SyncRoot)
				{
					// A position line is recorded only for a nonzero position of this account and
					// symbol. Otherwise the size stays 0 from the reset above.
					if (chartHost.GetState().GetPositionsSnapshot().TryGetValue((chartHost.GetAccountId(), symbol), out var position) && position.Qty != 0)
					{
						lastCursorY = Math.Round(PriceToY(position.AvgPx)) + 0.5;
						cursorLineValid = position.Qty;
						dragStartPrice = RoundToTick(position.AvgPx);
					}
				}

				// Last price line.
				if (LastPrice > 0.0 && style.LastPriceLine)
				{
					double y = Math.Round(PriceToY(LastPrice)) + 0.5;
					IBrush lastBrush = bars.Count > 0 && bars[^1].Close >= bars[^1].Open ? upBrush : downBrush;
					context.DrawLine(Charting.Theme.CreatePen(lastBrush, 1.0, new DashStyle(new double[] { 1.0, 2.0 }, 0.0)), new Point(plotBounds.Left, y), new Point(plotBounds.Right, y));
				}

				// Drag previews: a new stop for the position, or an order's new price.
				if (cursorPosition is { } pointer && (isDraggingVp || draggedVp != null))
				{
					// The preview sits at the pointer's price rounded to the tick, not at the raw
					// pointer y.
					double y = Math.Round(PriceToY(RoundToTick(YToPrice(pointer.Y)))) + 0.5;
					context.DrawLine(Charting.Theme.CreatePen(Charting.Theme.Accent, 1.0, new DashStyle(new double[] { 4.0, 3.0 }, 0.0)), new Point(plotBounds.Left, y), new Point(plotBounds.Right, y));
				}

				// Alt-drag range of a new custom profile.
				if (rangeAnchorX is double anchor && cursorPosition is { } rangeEnd)
				{
					// Normalize keeps the rectangle valid when the drag runs right to left.
					context.FillRectangle(overlayBrush, new Rect(new Point(anchor, plotBounds.Top), new Point(rangeEnd.X, plotBounds.Bottom)).Normalize());
				}
			}
		}

		// Indicator panes: each scaled to its visible values, with its legend and its range on the axis.
		double paneTop = volumeBounds.Bottom;
		foreach (IndicatorOutput output in outputs.Where(o => !o.Overlay))
		{
			Rect pane = new Rect(0.0, paneTop, plotBounds.Width, output.PaneHeight * paneScale);
			paneTop = pane.Bottom;
			var (paneLow, paneHigh) = IndicatorRenderer.ComputePaneRange(output, first, last);
			context.DrawLine(Charting.Theme.LinePen, new Point(0.0, pane.Top + 0.5), new Point(bounds.Width, pane.Top + 0.5));
			IndicatorRenderer.RenderIndicator(context, output, pane, i => IndexToX(i), v => pane.Bottom - (v - paneLow) / (paneHigh - paneLow) * pane.Height, first, last, barWidth);
			IndicatorRenderer.DrawLegend(context, output, new Point(8.0, pane.Top + 2.0), last);
			FormattedText top = Charting.Theme.FormatText(IndicatorOutput.Fmt(paneHigh), axisFont, Charting.Theme.Dim), bottom = Charting.Theme.FormatText(IndicatorOutput.Fmt(paneLow), axisFont, Charting.Theme.Dim);
			context.DrawText(top, new Point(plotBounds.Right + 6.0, pane.Top + 2.0));
			context.DrawText(bottom, new Point(plotBounds.Right + 6.0, pane.Bottom - bottom.Height - 2.0));
		}

		// Last price tag on the axis.
		if (LastPrice > 0.0)
		{
			double y = PriceToY(LastPrice);
			// The tag is drawn only while the last price lies inside the plot.
			if (y >= plotBounds.Top && y <= plotBounds.Bottom)
			{
				FormattedText tag = Charting.Theme.FormatText(FormatPrice(LastPrice), axisFont, Charting.Theme.ContrastBrush(Charting.Theme.AccentColor), true);
				context.FillRectangle(Charting.Theme.Accent, new Rect(plotBounds.Right, y - tag.Height / 2.0 - 1.0, PriceAxisWidth, tag.Height + 2.0));
				context.DrawText(tag, new Point(plotBounds.Right + 6.0, y - tag.Height / 2.0));
			}
		}

		// Crosshair; the time under it is shared with the other panes.
		if (cursorPosition is { } cursor && plotBounds.Contains(cursor))
		{
			long cursorTime = XToTime(cursor.X);
			// The pane and the time under the pointer go to SetActiveChart. Panes without the
			// pointer draw activeChartToken in the branch below.
			SetActiveChart(this, cursorTime);
			if (style.Crosshair)
			{
				context.DrawLine(Charting.Theme.CrosshairPen, new Point(plotBounds.Left, cursor.Y), new Point(plotBounds.Right, cursor.Y));
				context.DrawLine(Charting.Theme.CrosshairPen, new Point(cursor.X, plotBounds.Top), new Point(cursor.X, timeTop));
				FormattedText priceTag = Charting.Theme.FormatText(FormatPrice(YToPrice(cursor.Y)), axisFont, Charting.Theme.Text);
				context.FillRectangle(Charting.Theme.Panel, new Rect(plotBounds.Right + 1.0, cursor.Y - priceTag.Height / 2.0 - 1.0, PriceAxisWidth, priceTag.Height + 2.0));
				context.DrawText(priceTag, new Point(plotBounds.Right + 6.0, cursor.Y - priceTag.Height / 2.0));
				FormattedText timeTag = Charting.Theme.FormatText(DateTimeOffset.FromUnixTimeMilliseconds(cursorTime).ToLocalTime().ToString(StringTable.JT()), axisFont, Charting.Theme.Text);
				context.FillRectangle(Charting.Theme.Panel, new Rect(cursor.X - timeTag.Width / 2.0 - 4.0, timeTop + 1.0, timeTag.Width + 8.0, TimeAxisHeight - 1.0));
				context.DrawText(timeTag, new Point(cursor.X - timeTag.Width / 2.0, timeTop + 3.0));
			}
		}
		else if (activeChart != null && activeChart != this && activeChartToken >= 0)
		{
			// A pane without the pointer marks the active pane's time only when that time falls
			// within its own plot.
			double x = Math.Round(TimeToX(activeChartToken)) + 0.5;
			if (x >= plotBounds.Left && x <= plotBounds.Right)
			{
				context.DrawLine(Charting.Theme.CrosshairPen, new Point(x, plotBounds.Top), new Point(x, timeTop));
			}
		}

		// Legend: symbol, interval and the last bar.
		string legend = symbol + "  " + FormatInterval(barDurationMs);
		if (bars.Count > 0)
		{
			Bar lastBar = bars[^1];
			legend += "  " + string.Join(" ", FormatPrice(lastBar.Open), FormatPrice(lastBar.High), FormatPrice(lastBar.Low), FormatPrice(lastBar.Close));
		}
		context.DrawText(Charting.Theme.FormatText(legend, 11.0, Charting.Theme.Text, true), new Point(8.0, 6.0));
		DrawZoomButtons(context, plotBounds);
	}

	/// <summary>
	/// The VWAP of the bars, reset at each New York day, and its bands at the multiples in
	/// VwapBandSigmas of the volume-weighted deviation from it.
	/// </summary>
	private void DrawVwap(DrawingContext context, ChartStyle style, Bars series, int first, int last)
	{
		IBrush brush = ParseBrush(style.VwapColor) ?? Charting.Theme.Accent;
		// A list such as "1,2,x,-1" yields bands at 1 and 2. Unreadable and non-positive entries
		// are dropped.
		List<double> sigmas = style.VwapBands
			? style.VwapBandSigmas.Split(',').Select(k => double.TryParse(k, NumberStyles.Float, CultureInfo.InvariantCulture, out double m) ? m : 0.0).Where(m => m > 0.0).ToList()
			: new List<double>();
		var vwap = new double[series.Count];
		var deviation = new double[series.Count];
		double volume = 0.0, weighted = 0.0, weightedSquares = 0.0;
		// The sums run from the first bar, not from the first visible one, so a visible bar's
		// value includes its whole session so far.
		for (int i = 0; i <= last; i++)
		{
			if (series.IsNewSession(i)) volume = weighted = weightedSquares = 0.0;
			double typical = (series.High[i] + series.Low[i] + series.Close[i]) / 3.0;
			volume += series.Volume[i];
			weighted += typical * series.Volume[i];
			weightedSquares += typical * typical * series.Volume[i];
			vwap[i] = volume > 0.0 ? weighted / volume : typical;
			// The deviation is the square root of the mean square minus the squared mean, clamped
			// at 0 against rounding. Typical prices of 100 and 102 with volume 1 each give a VWAP
			// of 101, a mean square of 10202 and a deviation of 1.
			deviation[i] = volume > 0.0 ? Math.Sqrt(Math.Max(0.0, weightedSquares / volume - vwap[i] * vwap[i])) : 0.0;
		}
		IPen line = Charting.Theme.CreatePen(brush, 1.5);
		IPen band = Charting.Theme.CreatePen(brush, 1.0, new DashStyle(new double[] { 4.0, 3.0 }, 0.0));
		// Each segment joins bar i - 1 to bar i, so drawing starts at index 1 at the earliest.
		for (int i = Math.Max(1, first); i <= last; i++)
		{
			// No segment crosses into a new session, which leaves a break at each reset.
			if (series.IsNewSession(i)) continue;
			double x0 = IndexToX(i - 1), x1 = IndexToX(i);
			if (style.Vwap) context.DrawLine(line, new Point(x0, PriceToY(vwap[i - 1])), new Point(x1, PriceToY(vwap[i])));
			foreach (double m in sigmas)
				foreach (int sign in new[] { 1, -1 })
					context.DrawLine(band, new Point(x0, PriceToY(vwap[i - 1] + sign * m * deviation[i - 1])), new Point(x1, PriceToY(vwap[i] + sign * m * deviation[i])));
		}
	}

	/// <summary>Custom volume profiles of this symbol: traded volume per price over each saved range.</summary>
	private void DrawCustomProfiles(DrawingContext context, AppSettings settings, List<TradeTick> ticks)
	{
		// Only profiles whose Root equals this frame's normalized symbol are drawn.
		foreach (CustomVp customVp in settings.CustomVps.Where(cv => cv.Root == defaultTool))
		{
			var volumes = new SortedDictionary<double, double>();
			// The range includes From and excludes To. Each tick's volume is added to its price
			// rounded to the tick.
			foreach (TradeTick tick in ticks.Where(t => t.Ts >= customVp.From && t.Ts < customVp.To))
			{
				double price = RoundToTick(tick.Px);
				volumes[price] = volumes.GetValueOrDefault(price) + tick.Qty;
			}
			double left = TimeToX(customVp.From) - barWidth / 2.0;
			double right = TimeToX(customVp.To) - barWidth / 2.0;
			// The area spans the traded prices with 3 px to spare, or the whole plot height when
			// no tick falls in the range. It is kept at least 2 px wide.
			double top = volumes.Count > 0 ? PriceToY(volumes.Keys.Last()) - 3.0 : plotBounds.Top;
			double bottom = volumes.Count > 0 ? PriceToY(volumes.Keys.First()) + 3.0 : plotBounds.Bottom;
			Rect area = new Rect(new Point(left, top), new Point(Math.Max(right, left + 2.0), bottom));
			context.FillRectangle(overlayBrush, area);
			double most = volumes.Count > 0 ? volumes.Values.Max() : 0.0;
			// Each row is one tick high in pixels, less 1 px of gap, and at least 1 px.
			double rowHeight = Math.Max(1.0, Math.Abs(PriceToY(0.0) - PriceToY(tickStep)) - 1.0);
			foreach (var (price, volume) in volumes)
			{
				// The busiest price spans 80% of the area width and is drawn in the full accent
				// color. Other prices scale by their volume against it.
				double width = area.Width * 0.8 * volume / most;
				IBrush brush = volume == most ? Charting.Theme.Accent : Charting.Theme.Alpha(Charting.Theme.AccentColor, 0.45);
				context.FillRectangle(brush, new Rect(area.Left, PriceToY(price) - rowHeight / 2.0, width, rowHeight));
			}
			if (customVp.Id == selectedVpId)
			{
				context.DrawRectangle(null, Charting.Theme.CreatePen(Charting.Theme.Accent, 1.0, new DashStyle(new double[] { 3.0, 3.0 }, 0.0)), area);
			}
			vpList.Add(new ChartViewport(VpKind.Custom, customVp.Id, area, customVp.From, customVp.To));
		}
	}
}
