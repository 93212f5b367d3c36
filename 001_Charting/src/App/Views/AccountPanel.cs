/*
 * Draws an account dashboard: a summary strip of balance, P&L, risk and position values, a tab
 * bar, and a table for the selected board (positions, orders, fills, journal or log records). Each
 * draw reads the manager's state while holding that state's Sync lock. It also rebuilds the tab
 * and cancel-button hit rectangles that OnPointerPressed later tests clicks against. A tab click
 * stores the board key and requests a redraw, and a cancel click passes the order id to the
 * manager's orders object. Controls 300 or more high get stat cards and wider padding, and shorter
 * ones get one row of pills.
 */
using App.Controls;
using App.Resources;
using ChartRenderer = Charting.ChartRenderer;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Charting;
using Flow.Protocol;
using Flow.Terminal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Views;

public sealed class AccountPanel : SafeRenderControl
{
    /// <summary>
    /// Supplies the account id, settings, current symbol, state, risk evaluation, journal and order
    /// cancellation, and is read on every draw.
    /// </summary>
    private readonly TradeManager _manager;
    /// <summary>
    /// Key of the selected board, compared against the keys in Boards. It starts on the positions
    /// board and changes only when a tab is clicked.
    /// </summary>
    private string _board = StringTable.PositionsBoard();
    /// <summary>
    /// Tab rectangles from the most recent draw, paired with their board keys, so clicks are
    /// matched against the layout currently on screen.
    /// </summary>
    private readonly List<(Rect R, string Board)> _boardHits = new();
    /// <summary>
    /// Cancel-button rectangles from the most recent draw, paired with order ids. Only live orders
    /// shown on the orders board get an entry.
    /// </summary>
    private readonly List<(Rect R, string Id)> _cancelHits = new();

    public AccountPanel(TradeManager manager)
    {
        _manager = manager;
        base.ClipToBounds = true;
    }

    /// <summary>
    /// Switches layout at 300 units of height: a control 299 high gets pills, and one 300 high gets
    /// stat cards.
    /// </summary>
    private bool IsTall => base.Bounds.Height >= 300;

    protected override void DrawContent(DrawingContext context)
    {
        Rect bounds = base.Bounds;
        context.FillRectangle(Charting.Theme.SunkenBrush(), new Rect(bounds.Size));
        // Both hit lists are refilled during this draw. Without clearing them, rectangles from
        // another board or an older layout would still catch clicks.
        _boardHits.Clear(); _cancelHits.Clear();
        bool tall = IsTall;
        double pad = tall ? 20 : 12;

        // All reads of the manager's state happen inside this lock, including the table queries
        // that ToList enumerates further down.
        lock (_manager.GetState().Sync)
        {
            AccountState state = _manager.GetState();
            // account stays null when the active id has no entry. dayPnl and the configured loss
            // limit are read either way.
            state.GetAccounts().TryGetValue(_manager.GetAccountId(), out var account); double dayPnl = state.GetDayPnl(_manager.GetAccountId()); double lossLimit = _manager.GetSettings().DailyLossLimit;
            // A null current symbol becomes the StringTable empty value, so the position lookup
            // key and the position subtitle are never null.
            string symbol = _manager.CurrentSymbol ?? StringTable.Empty();
            state.GetPositions().TryGetValue((_manager.GetAccountId(), symbol), out var position);

            // Each tuple is label, value, subtitle and value brush, and the same list feeds either
            // the stat cards or the pills.
            var rows = new List<(string L, string V, string Sub, IBrush C)>();
            rows.Add((StringTable.BalanceLabel(), account == null ? StringTable.NoValue() : account.Balance.ToString(StringTable.BalanceFormat()), _manager.GetAccountId(), Charting.Theme.Text));
            rows.Add((StringTable.OpenPnlLabel(), account == null ? StringTable.NoValue() : CurrencyFormat.Money(account.OpenPnl), StringTable.OpenPnlNote(), account == null ? Charting.Theme.Muted : account.OpenPnl >= 0 ? Charting.Theme.Gain : Charting.Theme.Loss));
            // Unlike open P&L, the brush here depends only on dayPnl, so it is gain or loss
            // coloured even when no account was found.
            rows.Add((StringTable.DayPnlLabel(), account == null ? StringTable.NoValue() : CurrencyFormat.Money(dayPnl), StringTable.DayPnlNote(), dayPnl >= 0 ? Charting.Theme.Gain : Charting.Theme.Loss));
            // When risk evaluation returns an object, prop-firm rows are added and the plain
            // loss-limit row below is skipped.
            var risk = _manager.EvaluateRisk();
            if (risk != null)
            {
                // A positive balance is formatted, and zero or less shows the placeholder text in
                // the gain brush.
                rows.Add((StringTable.PropBalanceLabel(), risk.GetBalance() > 0 ? risk.GetBalance().ToString(StringTable.MoneyFormat()) : StringTable.PropBalanceNone(), risk.GetFirm().Name, risk.GetBalance() > 0 ? Charting.Theme.Text : Charting.Theme.Gain));
                // Warns when drawdown room falls below 30% of the firm's drawdown; e.g. drawdown
                // 2000 warns once room is under 600.
                rows.Add((StringTable.DrawdownLabel(), risk.GetDrawdownRoom().ToString(StringTable.MoneyFormat()), StringTable.DrawdownPrefix() + risk.GetDrawdownLimit().ToString(StringTable.WholeFormat()), risk.GetDrawdownRoom() < risk.GetFirm().Drawdown * .3 ? Charting.Theme.Warn : Charting.Theme.Text));
                if (risk.GetFirm().DailyLossLimit > 0)
                {
                    // Room is clamped at 0 for display. The label switches when the limit is
                    // breached, and the row warns when breached or when room is below 30% of the
                    // firm's daily limit.
                    rows.Add((_manager.IsLossLimitBreached() ? StringTable.LossLimitHitLabel() : StringTable.PropLossLimitLabel(), Math.Max(0, risk.GetDailyLossRoom()).ToString(StringTable.MoneyFormat()), StringTable.LimitPrefix() + risk.GetFirm().DailyLossLimit.ToString(StringTable.MoneyFormat()), _manager.IsLossLimitBreached() || risk.GetDailyLossRoom() < risk.GetFirm().DailyLossLimit * .3 ? Charting.Theme.Warn : Charting.Theme.Text));
                }
            }
            else if (lossLimit > 0)
            {
                // A loss makes dayPnl negative, so adding it shrinks the headroom. For example, a
                // limit of 500 and a day of -400 give 100, which is below 150 (30% of 500), so the
                // row warns. A day of -350 gives 150, which is not below 150, so it does not.
                var headroom = lossLimit + dayPnl;
                rows.Add((_manager.IsLossLimitBreached() ? StringTable.LossLimitHitLabel() : StringTable.LossLimitLabel(), headroom.ToString(StringTable.MoneyFormat()), StringTable.LimitPrefix() + lossLimit.ToString(StringTable.MoneyFormat()), _manager.IsLossLimitBreached() || headroom < lossLimit * .3 ? Charting.Theme.Warn : Charting.Theme.Text));
            }
            // Shows side plus the absolute quantity, so Qty -3 yields the short text, the
            // separator and 3. A zero Qty counts as short because only a Qty above 0 reads as
            // long. The subtitle appends the average price when a position exists.
            rows.Add((StringTable.PositionLabel(), position == null ? StringTable.FlatText() : (position.Qty > 0 ? StringTable.LongText() : StringTable.ShortText()) + StringTable.QtySeparator() + Math.Abs(position.Qty), position == null ? symbol : symbol + StringTable.PriceSeparator() + position.AvgPx.ToString(StringTable.PriceFormat()), position == null ? Charting.Theme.Muted : position.Qty > 0 ? Charting.Theme.Buy : Charting.Theme.Sell));

            // Tall panels show stat cards, short ones a single row of pills.
            double top, x;
            if (tall)
            {
                // The renderer's return value plus a 4-unit gap becomes the top of the tab bar.
                top = ChartRenderer.DrawStatCards(context, new Rect(pad, 16, bounds.Width - pad * 2, 84),
                    rows.Select(m => new ChartRenderer.StatCard(m.L, m.V, m.Sub, m.C)).ToArray()) + 4;
            }
            else
            {
                // Pills are chained left to right, each DrawPill call returning the x for the next
                // one. The short layout then fixes the tab bar at 48.
                x = pad;
                foreach (var (label, value, _, brush) in rows)
                    x = DrawPill(context, x, 10, label, value, brush);
                top = 48;
            }

            // ──────── TAB BAR ────────
            x = pad; var bar = new Rect(pad - 3, top - 3, 0, 32);
            // Measures every tab the same way the loop below does (text width + 26), plus 6. The
            // backdrop therefore spans all tabs with 3 units of margin on each side.
            double barWidth = Boards.Sum(t => ChartRenderer.CreateText(t.Label, 12, Charting.Theme.Text, true).Width + 26) + 6;
            // bar was created with zero width, so WithWidth applies the measured width here.
            context.DrawRectangle(Charting.Theme.WithAlpha(Colors.Black, .25), null, bar.WithWidth(barWidth), 8, 8);
            foreach (var (key, label) in Boards)
            {
                // The selected tab is drawn bold in the text brush, and the others are drawn
                // muted.
                var text = ChartRenderer.CreateText(label, 12, key == _board ? Charting.Theme.Text : Charting.Theme.Muted, key == _board);
                var tab = new Rect(x, top, text.Width + 26, 26);
                if (key == _board) context.DrawRectangle(Charting.Theme.TabFill, null, tab, 6, 6);
                context.DrawText(text, new Point(tab.X + 13, tab.Y + (tab.Height - text.Height) / 2));
                // x moves to this tab's right edge, so tabs sit edge to edge with no gap.
                _boardHits.Add((tab, key)); x = tab.Right;
            }
            // The table area starts 40 below the tab row and leaves 6 units at the bottom.
            top += 40;
            var area = new Rect(pad, top, bounds.Width - pad * 2, bounds.Height - top - 6);
            double rowHeight = tall ? 30 : 26;

            // Board keys come from StringTable calls, so each case is matched with a guard. Any
            // key not matched, including the log key, falls to default.
            switch (_board)
            {
                case var _ when _board == StringTable.PositionsBoard():
                    // Lists positions in every symbol for the active account, not only the current
                    // symbol.
                    var positionRows = state.GetPositions().Values.Where(IsActiveAccount).Select(p => new[] {
                        TextCell(p.Sym, Charting.Theme.Text, true),
                        SideCell(p.Qty > 0 ? 1 : -1, StringTable.LongText(), StringTable.ShortText()),
                        TextCell(Math.Abs(p.Qty).ToString()),
                        TextCell(p.AvgPx.ToString(StringTable.StringAt4545())),
                        TextCell(CurrencyFormat.Money(p.OpenPnl), p.OpenPnl >= 0 ? Charting.Theme.Gain : Charting.Theme.Loss, true) }).ToList();
                    if (positionRows.Count == 0) { ChartRenderer.DrawCenteredText(context, area, StringTable.NoPositions()); break; }
                    ChartRenderer.DrawStackedBarTable(context, area, new[] { new ChartRenderer.StackSegment(StringTable.SymbolColumn(), 1, false), new ChartRenderer.StackSegment(StringTable.SideColumn(), .8, false), new ChartRenderer.StackSegment(StringTable.QtyColumn(), .6, true), new ChartRenderer.StackSegment(StringTable.AvgPriceColumn(), 1.2, true), new ChartRenderer.StackSegment(StringTable.OpenPnlLabel(), 1.2, true) }, positionRows, rowHeight, 0, null);
                    break;
                case var _ when _board == StringTable.OrdersBoard():
                    // Live orders come first, then the newest by Ts, capped at 200. The same list
                    // is indexed below to find the order behind each drawn row.
                    var orders = state.GetOrders().Values.Where(IsActiveAccount).OrderByDescending(o => o.IsLive).ThenByDescending(o => o.Ts).Take(200).ToList();
                    if (orders.Count == 0) { ChartRenderer.DrawCenteredText(context, area, StringTable.NoOrders()); break; }
                    var orderRows = orders.Select(o => new[] {
                        TextCell(o.Sym, o.IsLive ? Charting.Theme.Text : Charting.Theme.Muted, o.IsLive),
                        SideCell(o.Side, StringTable.BuyText(), StringTable.SellText()),
                        TextCell(o.Type.ToString(), Charting.Theme.Muted),
                        TextCell($"{o.Filled}{StringTable.FillSeparator()}{o.Qty}"),
                        TextCell((o.Type == OrdType.Stop ? o.TriggerPrice : o.Price).ToString(StringTable.StringAt4545())),
                        TextCell(o.Status.ToString(), o.IsLive ? Charting.Theme.Accent : Charting.Theme.Muted),
                        TextCell(o.OrderId, ChartRenderer.SecondaryTextBrush()), TextCell(StringTable.Empty()) }).ToList();
                    // drawn is the row count returned by the table renderer, so cancel buttons are
                    // placed only over rows it reports.
                    int drawn = ChartRenderer.DrawStackedBarTable(context, area, new[] { new ChartRenderer.StackSegment(StringTable.SymbolColumn(), 1, false), new ChartRenderer.StackSegment(StringTable.SideColumn(), .7, false), new ChartRenderer.StackSegment(StringTable.TypeColumn(), .7, false), new ChartRenderer.StackSegment(StringTable.FilledColumn(), .6, true), new ChartRenderer.StackSegment(StringTable.PriceColumn(), 1, true), new ChartRenderer.StackSegment(StringTable.StatusColumn(), 1.1, false), new ChartRenderer.StackSegment(StringTable.OrderIdColumn(), 1.3, false), new ChartRenderer.StackSegment(StringTable.Empty(), 80, false) }, orderRows, rowHeight, 0, null);
                    for (int row = 0; row < drawn; row++)
                        if (orders[row].IsLive)
                        {
                            var cancelText = ChartRenderer.CreateText(StringTable.CancelText(), 10.5, Charting.Theme.Warn, true);
                            // Centres a 20-high button in its row below an offset of 22. For
                            // example, with rowHeight 30 and row 2 the top is area.Y + 22 + 60 +
                            // 4.
                            var cancelRect = new Rect(area.Right - cancelText.Width - 24, area.Y + 22 + row * rowHeight + (rowHeight - 22) / 2, cancelText.Width + 20, 20);
                            // Warn is cast to ISolidColorBrush to take its colour for a 14%-alpha
                            // fill. Any other brush type would throw here.
                            context.DrawRectangle(Charting.Theme.WithAlpha(((ISolidColorBrush)Charting.Theme.Warn).Color, .14), null, cancelRect, 10, 10);
                            context.DrawText(cancelText, new Point(cancelRect.X + 10, cancelRect.Y + (cancelRect.Height - cancelText.Height) / 2));
                            // Clicking this rectangle cancels exactly this order id.
                            _cancelHits.Add((cancelRect, orders[row].OrderId));
                        }
                    break;
                case var _ when _board == StringTable.FillsBoard():
                    // Reversing the fill list shows the newest entries first, capped at 200. Ts is
                    // read as Unix milliseconds and shown in local time.
                    var fillRows = state.GetFills().Where(IsActiveAccount).Reverse().Take(200).Select(o => new[] { TextCell(DateTimeOffset.FromUnixTimeMilliseconds(o.Ts).ToLocalTime().ToString(StringTable.TimeFormat()), ChartRenderer.SecondaryTextBrush(), false), TextCell(o.Sym, Charting.Theme.Text, true), SideCell(o.Side, StringTable.StringAt4546(), StringTable.StringAt4547()), TextCell(o.Qty.ToString()), TextCell(o.Px.ToString(StringTable.StringAt4545())), TextCell(o.OrderId, ChartRenderer.SecondaryTextBrush()) }).ToList();
                    if (fillRows.Count == 0) { ChartRenderer.DrawCenteredText(context, area, StringTable.NoFills()); break; }
                    ChartRenderer.DrawStackedBarTable(context, area, new[] { new ChartRenderer.StackSegment(StringTable.TimeColumn(), .8, false), new ChartRenderer.StackSegment(StringTable.SymbolColumn(), 1, false), new ChartRenderer.StackSegment(StringTable.SideColumn(), .8, false), new ChartRenderer.StackSegment(StringTable.QtyColumn(), .5, true), new ChartRenderer.StackSegment(StringTable.PriceColumn(), 1, true), new ChartRenderer.StackSegment(StringTable.OrderIdColumn(), 1.4, false) }, fillRows, rowHeight, 0, null);
                    break;
                case var _ when _board == StringTable.JournalBoard():
                    // Takes the newest 200 journal entries. Side equal to the buy-side string
                    // shows as long, and anything else shows as short. The notes cell joins the
                    // non-empty parts of plan, emotion and notes.
                    var journalRows = _manager.GetJournal().GetEntries().AsEnumerable().Reverse().Take(200).Select(o => new[] { TextCell(o.Time.ToString(StringTable.JournalTimeFormat()), ChartRenderer.SecondaryTextBrush(), false), TextCell(o.Sym, Charting.Theme.Text, true), SideCell(o.Side == StringTable.BuySide() ? 1 : -1, StringTable.LongText(), StringTable.ShortText()), TextCell(o.Qty.ToString(StringTable.QtyFormat())), TextCell($"{o.Entry.ToString(StringTable.PriceFormat())}{StringTable.ArrowSeparator()}{o.Exit.ToString(StringTable.PriceFormat())}", Charting.Theme.Muted), TextCell(CurrencyFormat.Money(o.Pnl), o.Pnl >= 0 ? Charting.Theme.Gain : Charting.Theme.Loss, true), TextCell(o.Grade.ToString(), Charting.Theme.Accent, true), TextCell(o.Setup), TextCell(string.Join(StringTable.NoteSeparator(), new[] { o.FollowedPlan.Length > 0 ? StringTable.StringAt4548() + o.FollowedPlan : StringTable.Empty(), o.Emotion, o.Notes }.Where(s => s.Length > 0)), Charting.Theme.Muted) }).ToList();
                    // The empty message includes the journal's file path.
                    if (journalRows.Count == 0) { ChartRenderer.DrawCenteredText(context, area, StringTable.NoJournalPrefix() + _manager.GetJournal().GetFilePath()); break; }
                    ChartRenderer.DrawStackedBarTable(context, area, new[] { new ChartRenderer.StackSegment(StringTable.TimeColumn(), .9, false), new ChartRenderer.StackSegment(StringTable.SymbolColumn(), .8, false), new ChartRenderer.StackSegment(StringTable.SideColumn(), .7, false), new ChartRenderer.StackSegment(StringTable.QtyColumn(), .4, true), new ChartRenderer.StackSegment(StringTable.EntryExitColumn(), 1.4, false), new ChartRenderer.StackSegment(StringTable.PnlColumn(), .9, true), new ChartRenderer.StackSegment(StringTable.GradeColumn(), .5, false), new ChartRenderer.StackSegment(StringTable.SetupColumn(), 1.1, false), new ChartRenderer.StackSegment(StringTable.NotesColumn(), 2.2, false) }, journalRows, rowHeight, 0, null);
                    break;
                default:
                    // The level cell is coloured by matching the level string against the error,
                    // info and success values, and any other level is muted. Only error rows
                    // colour the message text.
                    var recordRows = state.GetRecords().AsEnumerable().Reverse().Take(200).Select(o => new[] { TextCell(o.GetTime().ToString(StringTable.TimeFormat()), ChartRenderer.SecondaryTextBrush(), false), new ChartRenderer.TableCell(o.GetLevel(), null, false, o.GetLevel() == StringTable.ErrorLevel() ? Charting.Theme.Warn : o.GetLevel() == StringTable.InfoLevel() ? Charting.Theme.Accent : o.GetLevel() == StringTable.SuccessLevel() ? Charting.Theme.Gain : Charting.Theme.Muted), TextCell(o.GetText(), o.GetLevel() == StringTable.ErrorLevel() ? Charting.Theme.Warn : Charting.Theme.Text) }).ToList();
                    if (recordRows.Count == 0) { ChartRenderer.DrawCenteredText(context, area, StringTable.NoLogEntries()); break; }
                    ChartRenderer.DrawStackedBarTable(context, area, new[] { new ChartRenderer.StackSegment(StringTable.TimeColumn(), 90, false), new ChartRenderer.StackSegment(StringTable.LevelColumn(), 80, false), new ChartRenderer.StackSegment(StringTable.MessageColumn(), 1, false) }, recordRows, rowHeight, 0, null);
                    break;
            }
        }
    }

    /// <summary>
    /// Pill width is label + value + 30, with the value drawn 8 units past the label's end. The
    /// return value adds a 6-unit gap for the next pill.
    /// </summary>
    private static double DrawPill(DrawingContext context, double x, double y, string label, string value, IBrush brush)
    {
        var labelText = ChartRenderer.CreateText(label, 10.5, Charting.Theme.Muted, false);
        var valueText = ChartRenderer.CreateText(value, 12, brush, true);
        var pill = new Rect(x, y, labelText.Width + valueText.Width + 30, 28);
        context.DrawRectangle(ChartRenderer.PanelBrush(), Charting.Theme.Pen(Charting.Theme.Border, 1, null), pill, 8, 8);
        context.DrawText(labelText, new Point(pill.X + 11, pill.Y + (pill.Height - labelText.Height) / 2));
        context.DrawText(valueText, new Point(pill.X + 19 + labelText.Width, pill.Y + (pill.Height - valueText.Height) / 2));
        return pill.Right + 6;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var point = e.GetPosition(this);
        // Tabs are tested before cancel buttons, and only the first matching rectangle acts.
        foreach (var (r, board) in _boardHits) if (r.Contains(point)) { _board = board; InvalidateVisual(); return; }
        // Cancelling does not invalidate here, so the row changes only on a later redraw.
        foreach (var (r, id) in _cancelHits) if (r.Contains(point)) { _manager.GetOrders().CancelOrder(id); return; }
    }

    /// <summary>
    /// Array order is tab order. Each key is compared with _board, and each label is the text drawn
    /// on its tab.
    /// </summary>
    static readonly (string Key, string Label)[] Boards =
    {
        (StringTable.PositionsBoard(), StringTable.PositionsTab()), (StringTable.OrdersBoard(), StringTable.OrdersTab()),
        (StringTable.FillsBoard(), StringTable.FillsTab()), (StringTable.JournalBoard(), StringTable.JournalTab()),
        (StringTable.LogBoard(), StringTable.LogTab())
    };

    internal static ChartRenderer.TableCell TextCell(string text, IBrush brush = null, bool bold = false) => new(text, brush, bold, null);
    /// <summary>
    /// Any side of 0 or below shows the sell text and sell brush.
    /// </summary>
    internal static ChartRenderer.TableCell SideCell(int side, string buy = "Buy", string sell = "Sell") => new(side > 0 ? buy : sell, null, false, side > 0 ? Charting.Theme.Buy : Charting.Theme.Sell);

    /// <summary>
    /// These overloads limit positions, orders and fills to the manager's current account id.
    /// </summary>
    bool IsActiveAccount(PositionUpdate update) => update.Account == _manager.GetAccountId();
    bool IsActiveAccount(OrderUpdate update) => update.Account == _manager.GetAccountId();
    bool IsActiveAccount(Fill fill) => fill.Account == _manager.GetAccountId();
}
