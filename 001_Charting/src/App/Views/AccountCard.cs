/*
 * Draws a prop-account dashboard into its pane from the risk model returned by
 * `TradeManager.EvaluateRisk`. With no model it shows only a short prompt at a height of 76. With
 * a model it grows to 226 and shows a header with status, two or three gauge cards, and a line of
 * key figures. When the model appears or disappears between renders, a remeasure is queued so the
 * control's height follows. `DrawCard` lays out every gauge card the same way.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Charting;
using Flow.Core;

namespace App.Views;

/// <summary>
/// Prop dashboard drawn into the main pane: rule status, target and drawdown
/// gauges, the daily loss buffer and the plan's key figures.
/// </summary>
public sealed class AccountCard : App.Controls.SafeRenderControl
{
    private readonly TradeManager _manager;
    /// <summary>
    /// Records whether the last render had a model, so a change in the model's presence can be
    /// detected during drawing.
    /// </summary>
    private bool _hasModel;

    public AccountCard(TradeManager manager)
    {
        _manager = manager;
        ClipToBounds = true;
    }

    /// <summary>
    /// Width 0 leaves the horizontal size to the layout. Only the height depends on whether a risk
    /// model exists.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(0, _manager.EvaluateRisk() == null ? 76 : 226);

    protected override void DrawContent(DrawingContext ctx)
    {
        var bounds = Bounds;
        ctx.FillRectangle(Charting.Theme.CanvasBrush(), new Rect(bounds.Size), 0f);
        // The content area is inset 20px on each side, 16px at the top and 12px at the bottom.
        var content = new Rect(20, 16, bounds.Width - 40, bounds.Height - 28);
        var model = _manager.EvaluateRisk();
        // The remeasure is posted to the UI thread rather than run during rendering. Because
        // `_hasModel` is updated first, it is posted only once per change.
        if (model != null != _hasModel)
        {
            _hasModel = model != null;
            Dispatcher.UIThread.Post(InvalidateMeasure);
        }

        if (model == null)
        {
            ChartRenderer.DrawTextAndMeasure(ctx, "PROP DASHBOARD", content.X, content.Y, 15, Charting.Theme.TextStrong, true);
            ChartRenderer.DrawTextAndMeasure(ctx, "enable a prop system color card to activate prop rules", content.X, content.Y + 24, 12, Charting.Theme.TextMuted, false);
            return;
        }

        var plan = model.Plan();
        var activeStatus = model.Status();
        var statusBrush = activeStatus switch
        {
            PropStatus.Passed => Charting.Theme.AlertBull,
            PropStatus.Failed or PropStatus.Breached => Charting.Theme.AlertBear,
            PropStatus.Pending => Charting.Theme.Warning,
            _ => Charting.Theme.TextStrong
        };
        var title = ChartRenderer.DrawTextAndMeasure(ctx, "PROP DASHBOARD", content.X, content.Y, 15, Charting.Theme.TextStrong, true);
        // The header is laid out left to right: the title, then the plan name, then the account
        // id, each placed after the measured width of the one before.
        var x = content.X + title + 12;
        x += ChartRenderer.DrawInlineText(ctx, x, content.Y + 2, plan.Name, Charting.Theme.Accent, 10.5) + 8;
        ChartRenderer.DrawInlineText(ctx, x, content.Y + 2, _manager.GetAccountId(), Charting.Theme.TextMuted, 10.5);
        // The manual warning appears when the account has no entry in the prop rules or its entry
        // is not confirmed.
        if (!(_manager.GetPropRules().Accounts.TryGetValue(_manager.GetAccountId(), out var accountState) && accountState.Confirmed))
        {
            ChartRenderer.DrawTextRight(ctx, "MANUAL · confirm for real balance", content.Right, content.Y + 3, 11, Charting.Theme.AlertBear, true);
        }
        ChartRenderer.DrawTextAndMeasure(ctx, model.StatusText(), content.X, content.Y + 26, 13, statusBrush, true);

        var gaugeY = content.Y + 54;
        var cards = plan.DailyLossLimit > 0 ? 3 : 2;
        // The cards split the width after 12px gaps. Content 600px wide with three cards gives
        // (600 − 24) / 3 = 192px each.
        var cardW = (content.Width - 12 * (cards - 1)) / cards;
        var cardH = 104;
        DrawCard(ctx, new Rect(content.X, gaugeY, cardW, cardH),
            "PROFIT TARGET",
            CurrencyFormat.Money(model.Balance() - plan.StartBalance) + " of " + CurrencyFormat.Money(plan.ProfitTarget),
            model.TotalDrawdownUsed() > 0 ? $"{CurrencyFormat.Money(model.TotalDrawdownUsed())} used of {CurrencyFormat.Money(model.TotalDrawdownCap())}" : "profile total cap unlimited",
            Math.Clamp(model.PnlTowardTarget(), 0, 1),
            Charting.Theme.AlertBull);
        // This gauge shows the share of the drawdown used, clamped to 0..1. A drawdown of zero
        // divides to infinity or NaN before the clamp.
        var total = Math.Clamp(model.BalanceDrawdownFromHigh() / plan.Drawdown, 0, 1);
        DrawCard(ctx, new Rect(content.X + cardW + 12, gaugeY, cardW, cardH),
            (plan.DrawdownType == "EOD" ? "EOD" : "TRAILING") + " DRAWDOWN",
            CurrencyFormat.Money(model.BalanceDrawdownFromHigh()) + " of " + CurrencyFormat.Money(model.DrawdownLimit()),
            model.DrawdownFloorLocked() ? "FLOOR LOCKED" : (plan.DrawdownType == "EOD" ? "cap from prior EOD balance" : "current trailing floor"),
            total,
            total > 0.75 ? Charting.Theme.AlertBear : total > 0.5 ? Charting.Theme.Warning : Charting.Theme.Accent);
        if (plan.DailyLossLimit > 0)
        {
            // A losing day gives a positive share: −300 against a 1000 limit is 0.3. A winning day
            // clamps to 0.
            var conservative = Math.Clamp(-model.PnlCurrentDay() / plan.DailyLossLimit, 0, 1);
            DrawCard(ctx, new Rect(content.X + 2 * (cardW + 12), gaugeY, cardW, cardH),
                "SOFT LOSS BUFFER",
                CurrencyFormat.Money(Math.Max(0, model.RemainingDaily())) + " left today",
                "closed loss " + CurrencyFormat.Money(model.PnlCurrentDay()) + " of " + CurrencyFormat.Money(plan.DailyLossLimit) + " cap · $" + _manager.GetSettings().PropLockBuffer.ToString("0.#") + " cushion",
                conservative,
                conservative > 0.75 ? Charting.Theme.AlertBear : conservative > 0.5 ? Charting.Theme.Warning : Charting.Theme.Accent);
        }

        string consistencyText;
        // A consistency cap of zero or less shows the not-applicable text. Otherwise a missing
        // ratio is shown as 0%.
        consistencyText = plan.ConsistencyPct <= 0
            ? "not applicable in this profile"
            : $"final closed session {(model.ConsistencyRatio() ?? 0) * 100:0.#}% of profit when selected (cap {plan.ConsistencyPct:0.#}%)";
        var info = new[]
        {
            $"DAYS {model.TradedDays()} of {plan.MinTradingDays}",
            consistencyText,
            $"ACTIVE OPEN {CurrencyFormat.Money(model.ActiveAccountOpenPnl())}",
            $"EQUITY {CurrencyFormat.Money(model.Balance())}",
            "START " + CurrencyFormat.Money(plan.StartBalance)
        };
        var infoX = content.X;
        var infoY = gaugeY + cardH + 12;
        // The figures are placed in one row 8px apart with no wrapping. Anything past the right
        // edge is cut off by ClipToBounds.
        foreach (var text in info)
        {
            infoX += ChartRenderer.DrawInlineText(ctx, infoX, infoY, text, Charting.Theme.TextMuted, 11) + 8;
        }
    }

    private static void DrawCard(DrawingContext ctx, Rect rect, string label, string value, string footer, double progress, IBrush? brush)
    {
        ctx.DrawRectangle(ChartRenderer.PanelBrush(), Charting.Theme.Pen(Charting.Theme.Border, 1, null), rect, 10, 10);
        ChartRenderer.DrawTextAndMeasure(ctx, label, rect.X + 16, rect.Y + 13, 11, Charting.Theme.TextMuted, false);
        // The percentage uses at most one decimal place, so 0.4567 is shown as 45.7%.
        ChartRenderer.DrawTextRight(ctx, (progress * 100).ToString("0.#") + "%", rect.Right - 16, rect.Y + 13, 11, brush, true);
        ChartRenderer.DrawTextFitted(ctx, value, rect.X + 16, rect.Y + 31, rect.Width - 32, 17, Charting.Theme.TextStrong, true);
        var track = new Rect(rect.X + 16, rect.Y + 62, rect.Width - 32, 8);
        ctx.DrawRectangle(Charting.Theme.Brush(Charting.Theme.ForegroundColor, 0.08), null, track, 4, 4);
        // Any non-zero progress fills at least 8px, so a tiny value stays visible within the 4px
        // corner radius. A progress of zero draws no fill.
        ctx.DrawRectangle(brush, null, new Rect(track.X, track.Y, Math.Max(progress > 0 ? 8 : 0, track.Width * progress), track.Height), 4, 4);
        ChartRenderer.DrawTextFitted(ctx, footer, rect.X + 16, rect.Y + 78, rect.Width - 32, 10.5, ChartRenderer.SecondaryTextBrush(), false);
    }
}
