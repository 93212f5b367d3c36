using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Charting;
using App.Controls;
using App.Resources;
using ChartRenderer = Charting.ChartRenderer;
using Flow.Protocol;

namespace App.Views
{
    /// <summary>
    /// Compact one-candle statistics strip intended to be embedded below the main chart.
    /// </summary>

    public sealed class TradeSummaryControl : SafeRenderControl
    {
        private readonly TradeManager manager;
        private readonly TradeFlowAggregator stats = new TradeFlowAggregator();

        public TradeSummaryControl(TradeManager tradeManager)
        {
            manager = tradeManager;
            ClipToBounds = true;
            Height = 92;
        }

        protected override void DrawContent(DrawingContext context)
        {
            Rect bounds = Bounds;
            Instrument instrument = manager.CurrentInstrument;
            if (instrument == null)
            {
                ChartRenderer.DrawCenteredText(context, new Rect(bounds.Size), StringTable.ahQ());
                return;
            }
            // The tape is read under the state lock so the list cannot change while the aggregator
            // walks it.
            lock (manager.GetState().SyncRoot)
            {
                stats.Update(instrument, manager.GetSettings().BigTradeSize);
            }
            // With no volume the split shows 50/50 rather than dividing by zero. For example, 300
            // bought out of 400 gives 75.
            double buyShare = stats.TotalVolume > 0 ? stats.BuyVolume / stats.TotalVolume * 100 : 50;
            // Instruments with a tick size below 0.01 get a finer price format, and the range card
            // below uses the same format.
            string priceFormat = instrument.GetInfo().TickSize < 0.01 ? StringTable.wL() : StringTable.QV();
            ChartRenderer.StatCard[] cards = new[] {
                new ChartRenderer.StatCard(instrument.GetInfo().Sym, stats.TradeCount>0?stats.LastPrice.ToString(priceFormat):StringTable.FV(), stats.TradeCount>0?ChartRenderer.FormatSignedValue(stats.LastPrice-stats.FirstPrice,priceFormat)+StringTable.ahR():StringTable.ahq(), stats.LastPrice>=stats.FirstPrice?ChartRenderer.AccentBrush():ChartRenderer.MutedBrush()),
                new ChartRenderer.StatCard(StringTable.ahr(), FormatVolume(stats.TotalVolume), stats.TradeCount.ToString(StringTable.PO())+StringTable.ahS()),
                new ChartRenderer.StatCard(StringTable.ahs(), buyShare.ToString(StringTable.cM())+StringTable.ahT()+(100-buyShare).ToString(StringTable.cM())+StringTable.Qa(), FormatVolume(stats.BuyVolume)+StringTable.aht()+FormatVolume(stats.SellVolume)+StringTable.ahU(), buyShare>=50?Charting.Theme.BuyBrush:Charting.Theme.SellBrush),
                new ChartRenderer.StatCard(StringTable.ahu(), (stats.NetVolume>=0?StringTable.Ha():StringTable.HA())+FormatVolume(Math.Abs(stats.NetVolume)), StringTable.ahV(), stats.NetVolume>=0?Charting.Theme.BuyBrush:Charting.Theme.SellBrush),
                new ChartRenderer.StatCard(StringTable.ahv()+manager.GetSettings().BigTradeSize.ToString(StringTable.cM()), stats.BigTradeCount.ToString(StringTable.PO()), StringTable.ahW()+ChartRenderer.FormatSignedValue(stats.BigBuyVolume - stats.BigSellVolume,StringTable.wO())+StringTable.ahw(), stats.BigBuyVolume>=stats.BigSellVolume?Charting.Theme.BuyBrush:Charting.Theme.SellBrush),
                new ChartRenderer.StatCard(StringTable.ahX(), stats.TradeCount>0?(stats.HighPrice-stats.LowPrice).ToString(priceFormat):StringTable.FV(), stats.TradeCount>0?stats.LowPrice.ToString(priceFormat)+StringTable.tK()+stats.HighPrice.ToString(priceFormat):null)
            };
            ChartRenderer.DrawStatCards(context, new Rect(0, 4, bounds.Width, 84), cards);
        }
        /// <summary>
        /// Volumes of a million or more are scaled by a million, volumes from 10,000 are scaled by
        /// a thousand, and smaller volumes are shown in full. For example, 25,000 becomes 25 with
        /// the thousands suffix.
        /// </summary>
        internal static string FormatVolume(double volume) => volume >= 1_000_000 ? (volume / 1_000_000).ToString(StringTable.cl()) + StringTable.aBS() : volume >= 10_000 ? (volume / 1000).ToString(StringTable.qb()) + StringTable.aBr() : volume.ToString(StringTable.wO());
    }
    public sealed class TradeTapeControl : SafeRenderControl
    {
        private const double RowHeight = 24, HeaderHeight = 64;
        private readonly TradeManager manager;
        private bool compactMode;

        public bool CompactMode { get => compactMode; set => compactMode = value; }

        public TradeTapeControl(TradeManager tradeManager, bool compact)
        {
            manager = tradeManager;
            CompactMode = compact;
            ClipToBounds = true;
        }

        protected override void DrawContent(DrawingContext context)
        {
            Rect bounds = Bounds;
            context.FillRectangle(Charting.Theme.BackgroundBrush(), new Rect(bounds.Size));
            Instrument instrument = manager.CurrentInstrument;
            double bigTradeSize = manager.GetSettings().BigTradeSize;
            ChartRenderer.DrawTextAndMeasure(context, CompactMode ? StringTable.ahY() : StringTable.ahx(), 16, 14, 13.5, Charting.Theme.TextBrush, true);
            ChartRenderer.DrawTextAndMeasure(context, CompactMode ? StringTable.ahZ() + bigTradeSize.ToString(StringTable.cM()) + StringTable.ahz() : instrument?.GetInfo().Sym + StringTable.ahy(), 16, 33, 11, ChartRenderer.SecondaryTextBrush());
            if (instrument == null)
                return;

            double width = bounds.Width - 32, timeX = 16, priceX = 16 + Math.Min(120, width * .32), sizeX = bounds.Width - 16 - (CompactMode ? 140 : 64), sideX = bounds.Width - 16;
            double headerY = 50; ChartRenderer.DrawTextAndMeasure(context, StringTable.aIA(), timeX, headerY, 10.5, Charting.Theme.NeutralBrush, true); ChartRenderer.DrawTextAndMeasure(context, StringTable.Fd(), priceX, headerY, 10.5, Charting.Theme.NeutralBrush, true);
            ChartRenderer.DrawTextRight(context, StringTable.adv(), sizeX, headerY, 10.5, Charting.Theme.NeutralBrush, true); ChartRenderer.DrawTextRight(context, StringTable.aIa(), sideX, headerY, 10.5, Charting.Theme.NeutralBrush, true);
            context.DrawLine(Charting.Theme.BorderPen, new Point(12, 67.5), new Point(bounds.Width - 12, 67.5));
            string priceFormat = instrument.GetInfo().TickSize < .01 ? StringTable.wL() : StringTable.QV();
            lock (manager.GetState().SyncRoot)
            {
                // This counts how many whole rows fit below the header. For example, a height of
                // 300 gives (300 - 64 - 8) / 24 = 9 rows.
                int maxRows = (int)((bounds.Height - HeaderHeight - 8) / RowHeight), drawn = 0; double rowY = HeaderHeight + 8;
                // The tape is walked from newest to oldest and stops once the visible rows are
                // filled. In compact mode, skipped small trades do not use up rows.
                for (int index = instrument.GetTicks().Count - 1; index >= 0 && drawn < maxRows; index--)
                {
                    TradeTick tick = instrument.GetTicks()[index]; bool isBig = tick.Qty >= bigTradeSize;
                    if (!CompactMode || isBig)
                    {
                        Color sideColor = tick.Side > 0 ? Charting.Theme.BuyColor : tick.Side < 0 ? Charting.Theme.SellColor : Charting.Theme.NeutralColor;
                        IBrush sideBrush = tick.Side > 0 ? Charting.Theme.BuyBrush : tick.Side < 0 ? Charting.Theme.SellBrush : Charting.Theme.NeutralBrush;
                        Rect row = new Rect(8, rowY, bounds.Width - 16, RowHeight - 3);
                        // The bar fills in proportion to the trade size relative to the threshold,
                        // or five times the threshold in compact mode, capped at full width.
                        // Max(1, …) keeps a zero threshold from dividing by zero.
                        double fill = Math.Min(1, tick.Qty / Math.Max(1, bigTradeSize * (CompactMode ? 5 : 1)));
                        // The bar is at least 3 px wide so tiny trades stay visible. Big trades
                        // get a fixed alpha, while smaller ones get more alpha as the fill grows.
                        context.DrawRectangle(Charting.Theme.WithAlpha(sideColor, isBig ? .16 : .07 + fill * .1), null, new Rect(row.X, row.Y, Math.Max(3, row.Width * fill), row.Height), 5, 5);
                        if (isBig)
                            context.DrawRectangle(sideBrush, null, new Rect(row.X, row.Y + 3, 3, row.Height - 6), 1.5, 1.5);
                        string time = DateTimeOffset.FromUnixTimeMilliseconds(tick.Ts).ToLocalTime().ToString(CompactMode ? StringTable.JT() : StringTable.aCN());
                        double textY = rowY + 3;
                        ChartRenderer.DrawTextAndMeasure(context, time, timeX, textY, 11, ChartRenderer.SecondaryTextBrush());
                        ChartRenderer.DrawTextAndMeasure(context, tick.Px.ToString(priceFormat), priceX, textY, 12, Charting.Theme.TextBrush, isBig);
                        ChartRenderer.DrawTextRight(context, CurrencyFormat.Format(tick.Qty), sizeX, textY, 12, sideBrush, true);
                        FormattedText badge = ChartRenderer.CreateText(tick.Side > 0 ? StringTable.aIb() : tick.Side < 0 ? StringTable.aIB() : StringTable.FV(), 10.5, sideBrush, true);
                        Rect badgeRect = new Rect(sideX - badge.Width - 14, rowY + (RowHeight - 3 - badge.Height - 4) / 2, badge.Width + 14, badge.Height + 4);
                        context.DrawRectangle(Charting.Theme.WithAlpha(sideColor, .18), null, badgeRect, badgeRect.Height / 2, badgeRect.Height / 2);
                        context.DrawText(badge, new Point(badgeRect.X + 7, badgeRect.Y + 2));
                        if (CompactMode)
                        {
                            // The age uses the current wall clock, so it only updates when the
                            // control redraws. Under 60 s it is shown in seconds, under an hour in
                            // minutes, and otherwise in hours.
                            double age = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - tick.Ts) / 1000.0;
                            ChartRenderer.DrawTextRight(context, age < 60 ? age.ToString(StringTable.cM()) + StringTable.aID() : age < 3600 ? (age / 60).ToString(StringTable.cM()) + StringTable.aIc() : (age / 3600).ToString(StringTable.qb()) + StringTable.aIC(), sizeX - 60, textY, 11, ChartRenderer.SecondaryTextBrush());
                        }
                        rowY += RowHeight; drawn++;
                    }
                }
                if (drawn == 0)
                    ChartRenderer.DrawCenteredText(context, new Rect(0, HeaderHeight, bounds.Width, bounds.Height - HeaderHeight), CompactMode ? StringTable.aIE() + bigTradeSize.ToString(StringTable.cM()) + StringTable.aIe() : StringTable.aId());
            }
        }
    }
    public sealed class DeltaLabelControl : SafeRenderControl
    {
        private readonly TradeManager manager;

        public DeltaLabelControl(TradeManager tradeManager)
        {
            manager = tradeManager;
            ClipToBounds = true;
        }
        internal static string FormatSignedAmount(double amount) => (amount >= 0 ? StringTable.Ha() : StringTable.HA()) + CurrencyFormat.Format(Math.Abs(amount));

        /// <summary>The session delta of the current instrument: bought less sold volume on the tape, with the split below.</summary>
        protected override void DrawContent(DrawingContext context)
        {
            Rect bounds = Bounds;
            context.FillRectangle(Charting.Theme.BackgroundBrush(), new Rect(bounds.Size));
            Instrument instrument = manager.CurrentInstrument;
            if (instrument == null)
                return;
            double buy = 0, sell = 0;
            lock (manager.GetState().SyncRoot)
            {
                foreach (TradeTick tick in instrument.GetTicks())
                {
                    if (tick.Side > 0) buy += tick.Qty;
                    else if (tick.Side < 0) sell += tick.Qty;
                }
            }
            double delta = buy - sell;
            ChartRenderer.DrawTextAndMeasure(context, StringTable.ahu(), 16, 14, 13.5, Charting.Theme.TextBrush, true);
            FormattedText value = ChartRenderer.CreateText(FormatSignedAmount(delta), 28, delta >= 0 ? Charting.Theme.BuyBrush : Charting.Theme.SellBrush, true);
            context.DrawText(value, new Point(16, 36));
            // The bar splits bought and sold volume; with no volume it stays half and half.
            double buyShare = buy + sell > 0 ? buy / (buy + sell) : .5;
            Rect bar = new Rect(16, 46 + value.Height, Math.Max(0, bounds.Width - 32), 6);
            context.DrawRectangle(Charting.Theme.SellBrush, null, bar, 3, 3);
            context.DrawRectangle(Charting.Theme.BuyBrush, null, bar.WithWidth(bar.Width * buyShare), 3, 3);
            ChartRenderer.DrawTextAndMeasure(context, TradeSummaryControl.FormatVolume(buy) + StringTable.aht() + TradeSummaryControl.FormatVolume(sell) + StringTable.ahU(), 16, bar.Bottom + 8, 11, ChartRenderer.SecondaryTextBrush());
        }
    }
    /// <summary>
    /// Price ladder canvas with zoomable rows and columns and drag scrolling.
    /// </summary>

    public sealed class LadderControl : SafeRenderControl
    {
        private const double HeaderHeight = 26, PriceAxisWidth = 74, TimeAxisHeight = 18, DeltaRowPixels = 34;
        /// <summary>
        /// The brush is chosen once when the type is first used, so a later theme change does not
        /// update it.
        /// </summary>
        private static readonly IBrush markerLabelBrush = new SolidColorBrush(Color.Parse(Charting.Theme.IsLight() ? StringTable.bi() : StringTable.aIM()));
        private readonly TradeManager manager;
        private double rowHeight;
        private double columnWidth;
        private double anchorPrice = double.NaN;
        private double scrollColumns;
        private bool autoCenter = true;
        private Point? dragStart;
        private double dragStartPrice;
        private double dragStartScroll;
        private Point? hoverPoint;
        private Rect zoomOutButton;
        private Rect zoomInButton;
        private Rect resetButton;

        public LadderControl(TradeManager tradeManager)
        {
            manager = tradeManager;
            rowHeight = tradeManager.GetSettings().RowHeight;
            columnWidth = tradeManager.GetSettings().ColumnWidth;
            ClipToBounds = true;
            Focusable = true;
            tradeManager.AddRefreshedHandler(OnRefreshed);
        }

        private void OnRefreshed()
        {
            anchorPrice = double.NaN; autoCenter = true; scrollColumns = 0; InvalidateVisual();
        }

        /// <summary>
        /// A missing instrument or a tick size that is not positive falls back to 0.25.
        /// </summary>
        private double GetTickSize() => manager.CurrentInstrument?.GetInfo().TickSize is > 0 and var tickSize ? tickSize : .25;

        private double DeltaRowHeight => manager.GetSettings().ShowDeltaRow ? DeltaRowPixels : 0;

        private static void DrawTick(DrawingContext context, double x, double y, IBrush brush)
        {
            context.FillRectangle(brush, new Rect(x - 3, Math.Round(y) - 1, 6, 2));
        }

        private static void DrawMarkerLabel(DrawingContext context, double x, double y, bool above)
        {
            FormattedText text = Charting.Theme.CreateText(StringTable.aIL(), 8.5, markerLabelBrush, true);
            context.DrawText(text, new Point(x + 6, above ? y - text.Height : y));
        }

        private static int PickLabelStep(double range, double unitWidth)
        {
            // This returns the smallest step whose label spacing is at least 60 px. For example,
            // with 14 px units the result is 5, since 5 × 14 = 70. If no step fits, it returns
            // 1000.
            ReadOnlySpan<int> steps = stackalloc int[] { 1, 2, 4, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000 };
            foreach (int step in steps)
                if (step * unitWidth >= 60)
                    return step;
            return 1000;
        }

        private void DrawZoomButtons(DrawingContext context, Rect area)
        {
            double top = area.Bottom - 30, left = area.Right - 112;
            // The button rectangles are saved here during drawing so that OnPointerPressed can
            // hit-test them. Before the first draw they are empty.
            zoomOutButton = new Rect(left, top, 28, 22); zoomInButton = new Rect(left + 28, top, 28, 22); resetButton = new Rect(left + 56, top, 44, 22);
            foreach ((Rect button, string label) in new (Rect, string)[] { (zoomOutButton, StringTable.FV()), (zoomInButton, StringTable.Ha()), (resetButton, StringTable.fK()) })
            {
                context.DrawRectangle(Charting.Theme.BackgroundBrush(), Charting.Theme.BorderPen, button);
                FormattedText text = Charting.Theme.CreateText(label, 11, Charting.Theme.NeutralBrush, false);
                context.DrawText(text, new Point(button.X + (button.Width - text.Width) / 2, button.Y + (button.Height - text.Height) / 2));
            }
        }

        private static string FormatPrice(Instrument instrument, double price) => instrument.GetInfo().TickSize < 0.01 ? price.ToString(StringTable.wL()) : price.ToString(StringTable.cl());

        private static string FormatDuration(long milliseconds) => milliseconds >= 3600000 ? $"{milliseconds / 3600000}{StringTable.Qz()}" : milliseconds >= 60000 ? $"{milliseconds / 60000}{StringTable.aBS()}" : $"{milliseconds / 1000}{StringTable.aIl()}";

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            double delta = e.Delta.Y;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                columnWidth = Math.Clamp(columnWidth * (delta > 0 ? 1.12 : 1 / 1.12), 12, 260);
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                scrollColumns = Math.Max(0, scrollColumns + (delta > 0 ? 1 : -1));
            else
                rowHeight = Math.Clamp(rowHeight * (delta > 0 ? 1.1 : 1 / 1.1), 2, 40);
            e.Handled = true;
            InvalidateVisual();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            Point position = e.GetPosition(this);
            // The row-zoom buttons use the same 2 to 40 px limits as the wheel.
            if (zoomOutButton.Contains(position)) { rowHeight = Math.Max(2, rowHeight / 1.2); InvalidateVisual(); return; }
            if (zoomInButton.Contains(position)) { rowHeight = Math.Min(40, rowHeight * 1.2); InvalidateVisual(); return; }
            if (resetButton.Contains(position) || e.ClickCount == 2) { ResetView(); return; }
            // The starting state is saved so each move is applied relative to where the drag began
            // rather than accumulated. Capturing the pointer keeps the drag working outside the
            // control.
            dragStart = position; dragStartPrice = anchorPrice; dragStartScroll = scrollColumns; e.Pointer.Capture(this);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            Point position = e.GetPosition(this); hoverPoint = position;
            if (dragStart is { } start)
            {
                // Any drag turns off auto-centering until the view is reset or the data refreshes.
                autoCenter = false;
                // Moving one row height vertically shifts the anchor by one unit.
                anchorPrice = dragStartPrice + (position.Y - start.Y) / rowHeight;
                scrollColumns = Math.Max(0, dragStartScroll + (position.X - start.X) / columnWidth);
            }
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e) { dragStart = null; e.Pointer.Capture(null); }

        protected override void OnPointerExited(PointerEventArgs e) { hoverPoint = null; InvalidateVisual(); }

        /// <summary>
        /// Footprint of the current instrument: one column per bar of BarSeconds with the sold and
        /// bought volume of each price row, the resting book beside the newest column, the delta row
        /// under the columns, the price axis on the right and the time axis at the bottom.
        /// </summary>
        protected override void DrawContent(DrawingContext context)
        {
            Rect bounds = Bounds;
            context.FillRectangle(Charting.Theme.BackgroundBrush(), new Rect(bounds.Size));
            Instrument instrument = manager.CurrentInstrument;
            if (instrument == null)
                return;
            double tick = GetTickSize();
            long columnMs = Math.Max(1, manager.GetSettings().BarSeconds) * 1000L;
            double bigTradeSize = manager.GetSettings().BigTradeSize, imbalanceRatio = manager.GetSettings().ImbalanceRatio, imbalanceMin = manager.GetSettings().ImbalanceMinVolume;
            List<TradeTick> ticks;
            BookSnapshot book;
            lock (manager.GetState().SyncRoot)
            {
                ticks = instrument.GetTicks().ToList();
                book = instrument.GetBook();
            }
            ChartRenderer.DrawTextAndMeasure(context, instrument.GetInfo().Sym + "  " + FormatDuration(columnMs), 10, 5, 12, Charting.Theme.TextBrush, true);

            // Cells by column start and price row (price / tick): sold and bought volume.
            var columns = new SortedDictionary<long, Dictionary<long, (double Sell, double Buy)>>();
            foreach (TradeTick trade in ticks)
            {
                long start = trade.Ts - ((trade.Ts % columnMs) + columnMs) % columnMs;
                if (!columns.TryGetValue(start, out var cells))
                    columns[start] = cells = new Dictionary<long, (double Sell, double Buy)>();
                long row = (long)Math.Round(trade.Px / tick);
                var cell = cells.GetValueOrDefault(row);
                cells[row] = trade.Side > 0 ? (cell.Sell, cell.Buy + trade.Qty) : trade.Side < 0 ? (cell.Sell + trade.Qty, cell.Buy) : cell;
            }
            double last = ticks.Count > 0 ? ticks[^1].Px : book?.Bids.FirstOrDefault().Px ?? 0;
            if (autoCenter || double.IsNaN(anchorPrice))
                anchorPrice = last > 0 ? Math.Round(last / tick) : 0;

            Rect grid = new Rect(0, HeaderHeight, Math.Max(0, bounds.Width - PriceAxisWidth), Math.Max(0, bounds.Height - HeaderHeight - TimeAxisHeight - DeltaRowHeight));
            double bookWidth = Math.Min(90, grid.Width * .25);
            double cellsRight = grid.Right - bookWidth;
            double RowTop(long row) => grid.Center.Y + (anchorPrice - row) * rowHeight - rowHeight / 2;
            long topRow = (long)Math.Ceiling(anchorPrice + grid.Height / 2 / rowHeight), bottomRow = (long)Math.Floor(anchorPrice - grid.Height / 2 / rowHeight);
            FormattedText SmallText(string text, IBrush brush) => Charting.Theme.CreateText(text, Math.Min(11, rowHeight * .75), brush, false);

            // Columns run from the newest at the right; scrolling moves older ones into view.
            var keys = columns.Keys.ToList();
            using (context.PushClip(new Rect(0, grid.Top, bounds.Width - PriceAxisWidth, grid.Height)))
            {
                double maxCell = columns.Values.SelectMany(c => c.Values).Select(c => c.Sell + c.Buy).DefaultIfEmpty(1).Max();
                for (int k = 0; k < keys.Count; k++)
                {
                    double x = cellsRight - (keys.Count - k - scrollColumns) * columnWidth;
                    if (x + columnWidth < grid.Left || x > cellsRight)
                        continue;
                    var cells = columns[keys[k]];
                    foreach (var (row, (sellVolume, buyVolume)) in cells)
                    {
                        if (row > topRow || row < bottomRow)
                            continue;
                        Rect rect = new Rect(x, RowTop(row), columnWidth - 1, Math.Max(1, rowHeight - 1));
                        Color color = buyVolume >= sellVolume ? Charting.Theme.BuyColor : Charting.Theme.SellColor;
                        context.FillRectangle(Charting.Theme.WithAlpha(color, .1 + .5 * (sellVolume + buyVolume) / maxCell), rect);
                        if (rowHeight >= 10 && columnWidth >= 44)
                        {
                            FormattedText sellText = SmallText(sellVolume.ToString(StringTable.wO()), Charting.Theme.SellBrush), buyText = SmallText(buyVolume.ToString(StringTable.wO()), Charting.Theme.BuyBrush);
                            context.DrawText(sellText, new Point(rect.X + 4, rect.Y + (rect.Height - sellText.Height) / 2));
                            context.DrawText(buyText, new Point(rect.Right - 4 - buyText.Width, rect.Y + (rect.Height - buyText.Height) / 2));
                        }
                        // Imbalances compare bought volume with the sold volume one row below, and
                        // sold volume with the bought volume one row above.
                        double sellBelow = cells.GetValueOrDefault(row - 1).Sell, buyAbove = cells.GetValueOrDefault(row + 1).Buy;
                        if (buyVolume >= imbalanceMin && buyVolume >= imbalanceRatio * Math.Max(sellBelow, 1))
                            DrawTick(context, rect.Right - 4, rect.Y + rect.Height / 2, Charting.Theme.BuyBrush);
                        if (sellVolume >= imbalanceMin && sellVolume >= imbalanceRatio * Math.Max(buyAbove, 1))
                            DrawTick(context, rect.X + 4, rect.Y + rect.Height / 2, Charting.Theme.SellBrush);
                    }
                    foreach (TradeTick big in ticks.Where(t => t.Qty >= bigTradeSize && t.Ts >= keys[k] && t.Ts < keys[k] + columnMs))
                        DrawMarkerLabel(context, x, RowTop((long)Math.Round(big.Px / tick)) + rowHeight / 2, big.Side > 0);

                }

                // The book: bid and ask sizes as bars beside the newest column.
                if (book != null)
                {
                    double maxSize = book.Bids.Concat(book.Asks).Select(l => l.Qty).DefaultIfEmpty(1).Max();
                    foreach (var (level, isBid) in book.Bids.Select(l => (l, true)).Concat(book.Asks.Select(l => (l, false))))
                    {
                        long row = (long)Math.Round(level.Px / tick);
                        if (row > topRow || row < bottomRow || maxSize <= 0)
                            continue;
                        Rect rect = new Rect(cellsRight + 2, RowTop(row), Math.Max(1, (bookWidth - 4) * level.Qty / maxSize), Math.Max(1, rowHeight - 1));
                        context.FillRectangle(Charting.Theme.WithAlpha(isBid ? Charting.Theme.BuyColor : Charting.Theme.SellColor, .45), rect);
                        if (rowHeight >= 10)
                            context.DrawText(SmallText(level.Qty.ToString(StringTable.wO()), Charting.Theme.TextBrush), new Point(cellsRight + 4, rect.Y));
                    }
                }
                if (hoverPoint is { } hover && grid.Contains(hover))
                    context.DrawLine(Charting.Theme.BorderPen, new Point(grid.Left, hover.Y), new Point(grid.Right, hover.Y));
            }

            // Delta row and time axis under the columns.
            for (int k = 0; k < keys.Count; k++)
            {
                double x = cellsRight - (keys.Count - k - scrollColumns) * columnWidth;
                if (x + columnWidth < grid.Left || x > cellsRight)
                    continue;
                if (DeltaRowHeight > 0)
                {
                    double delta = columns[keys[k]].Values.Sum(c => c.Buy - c.Sell);
                    Rect deltaRect = new Rect(x, grid.Bottom + 1, columnWidth - 1, DeltaRowHeight - 2);
                    context.FillRectangle(Charting.Theme.WithAlpha(delta >= 0 ? Charting.Theme.BuyColor : Charting.Theme.SellColor, .18), deltaRect);
                    ChartRenderer.DrawTextRight(context, DeltaLabelControl.FormatSignedAmount(delta), deltaRect.Right - 4, deltaRect.Y + 9, 11, delta >= 0 ? Charting.Theme.BuyBrush : Charting.Theme.SellBrush, true);
                }
                if (k % PickLabelStep(keys.Count, columnWidth) == 0)
                    ChartRenderer.DrawTextAndMeasure(context, DateTimeOffset.FromUnixTimeMilliseconds(keys[k]).ToLocalTime().ToString(StringTable.JT()), x + 2, bounds.Height - TimeAxisHeight + 2, 10, ChartRenderer.SecondaryTextBrush());
            }

            // Price axis: a label every few rows, the last price marked.
            context.DrawLine(Charting.Theme.BorderPen, new Point(grid.Right + .5, grid.Top), new Point(grid.Right + .5, grid.Bottom));
            int rowStep = PickLabelStep(topRow - bottomRow, rowHeight);
            using (context.PushClip(new Rect(grid.Right, grid.Top, PriceAxisWidth, grid.Height)))
            {
                for (long row = bottomRow - bottomRow % rowStep; row <= topRow; row += rowStep)
                    ChartRenderer.DrawTextAndMeasure(context, FormatPrice(instrument, row * tick), grid.Right + 6, RowTop(row) + rowHeight / 2 - 7, 10.5, Charting.Theme.NeutralBrush);
                if (last > 0)
                {
                    double y = RowTop((long)Math.Round(last / tick));
                    context.FillRectangle(Charting.Theme.WithAlpha(Charting.Theme.AccentColor, .9), new Rect(grid.Right + 1, y, PriceAxisWidth - 1, Math.Max(14, rowHeight)));
                    ChartRenderer.DrawTextAndMeasure(context, FormatPrice(instrument, last), grid.Right + 6, y + (Math.Max(14, rowHeight) - 14) / 2, 10.5, Charting.Theme.TextBrush, true);
                }
            }
            DrawZoomButtons(context, grid);
        }

        public void ResetView()
        {
            // Unlike a data refresh, a reset also restores row height and column width from the
            // settings.
            autoCenter = true; scrollColumns = 0; anchorPrice = double.NaN; columnWidth = manager.GetSettings().ColumnWidth; rowHeight = manager.GetSettings().RowHeight; InvalidateVisual();
        }
    }
}
