/*
 * Renders a scrollable journal page from the TradeManager's journal. It shows two rows of summary
 * stat cards, a month calendar of daily P&L with week totals, and a trade list for the selected
 * day. When entries exist it adds an equity curve, hour and weekday column charts, and paired
 * breakdown tables. The account and period settings filter the cached TradeStatistics behind the
 * cards, charts and tables. The calendar and day list read the account-filtered entries directly,
 * so the period does not limit them. Each render rebuilds the calendar hit rectangles and the
 * content height, and the pointer handlers and MeasureOverride read them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Flow.Terminal;
using Charting;
using App.Controls;
using App.Resources;
using ChartRenderer = Charting.ChartRenderer;

namespace App.Views;

/// <summary>
/// Полноценная страница «Журнал»: сводка + календарь P&amp;L по дням + лента сделок.
/// </summary>
public sealed class JournalCalendar : SafeRenderControl
{
	private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

	private readonly TradeManager _app;

	/// <summary>
	/// Statistics for the current account and period, reused while _journalStamp still matches.
	/// </summary>
	private TradeStatistics? _journalCache;
	/// <summary>
	/// Cache key made of the journal entry count, account, period and today's date; a new day or an
	/// added entry forces a rebuild.
	/// </summary>
	private (int, string, string, DateTime) _journalStamp;

	private string _account = StringTable.E();
	private string _period = StringTable.DP();

	private DateTime _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
	/// <summary>
	/// Day picked in the calendar whose trades the side panel lists; null shows the placeholder
	/// card instead.
	/// </summary>
	private DateTime? _repeatDay;

	/// <summary>
	/// Button rectangles are written by DrawCalendar during rendering and read back by
	/// OnPointerPressed, so clicks match the last drawn layout.
	/// </summary>
	private Rect _prevRect;
	private Rect _nextRect;
	private Rect _todayRect;

	/// <summary>
	/// In-month day cells from the last render, cleared and refilled by DrawCalendar; out-of-month
	/// cells are never added, so they cannot be clicked.
	/// </summary>
	private readonly List<(Rect Cell, DateTime Day)> _hits = [];
	/// <summary>
	/// Height reported to layout; it starts at 1400 and DrawContent replaces it with the measured
	/// height after the first render.
	/// </summary>
	private double _contentHeight = 1400;
	private Point? _hoverPoint;

	/// <summary>
	/// The setters only store the value; the next Statistics call sees a different cache key and
	/// rebuilds.
	/// </summary>
	public string Account
	{
		get => _account;
		set => _account = value;
	}

	public string Period
	{
		get => _period;
		set => _period = value;
	}

	public JournalCalendar(TradeManager app)
	{
		_app = app;
		ClipToBounds = true;
	}

	/// <summary>
	/// Width 0 lets the parent decide the width, while the height comes from the last render.
	/// </summary>
	protected override Size MeasureOverride(Size s) => new(0, _contentHeight);

	/// <summary>
	/// Returns the period-filtered entries with a date range ending today. The start is Monday of
	/// this week when the period equals StringTable.Hm(), the month start for Hn() and today for
	/// Hl(). For any other period it is the earliest entry date, or today when there are no
	/// entries.
	/// </summary>
	public (List<JournalEntry> journal, DateTime from, DateTime to) GetEntriesWithRange()
	{
		var journal = Statistics().Entries().ToList();
		DateTime from;
		// ((int)DayOfWeek + 6) % 7 counts days since Monday: Sunday (0) gives 6 and Wednesday (3)
		// gives 2, so subtracting it lands on Monday.
		if (_period == StringTable.Hl()) from = DateTime.Today;
		else if (_period == StringTable.Hm()) from = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
		else if (_period == StringTable.Hn()) from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
		else from = journal.Count > 0 ? journal.Min(j => j.Time.Date) : DateTime.Today;
		return (journal, from, DateTime.Today);
	}

	/// <summary>
	/// When _account equals StringTable.E(), no account filter applies; otherwise only entries with
	/// exactly that account pass.
	/// </summary>
	private IEnumerable<JournalEntry> AccountEntries()
		=> _app.GetJournal().Entries().Where(f => _account == StringTable.E() || f.Account == _account);

	private TradeStatistics Statistics()
	{
		int stamp = _app.GetJournal().Entries().Count;
		if (_journalCache is not null && _journalStamp == (stamp, _account, _period, DateTime.Today)) return _journalCache;

		// The same period start as GetEntriesWithRange, except that other periods use
		// DateTime.MinValue so every entry passes the j.Time >= from test.
		DateTime from = _period == StringTable.Hl() ? DateTime.Today
			: _period == StringTable.Hm() ? DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7))
			: _period == StringTable.Hn() ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
			: DateTime.MinValue;

		_journalCache = new TradeStatistics(AccountEntries().Where(j => j.Time >= from));
		_journalStamp = (stamp, _account, _period, DateTime.Today);
		return _journalCache;
	}

	private static string FormatMoney(double v) => CurrencyFormat.Format(v);

	/// <summary>
	/// Falls back to fixed colors when the theme brushes are not solid, because the calendar needs
	/// a Color to blend alpha into.
	/// </summary>
	private static Color ProfitColor => (Charting.Theme.Profit as ISolidColorBrush)?.Color ?? Colors.LightGreen;
	private static Color LossColor => (Charting.Theme.Loss as ISolidColorBrush)?.Color ?? Colors.HotPink;

	/// <summary>
	/// Zero values get the muted brush, so flat results read as neither profit nor loss.
	/// </summary>
	private static IBrush PnlBrush(double v) => v > 0 ? Charting.Theme.Profit : v < 0 ? Charting.Theme.Loss : Charting.Theme.Muted;

	/// <summary>
	/// Order matters: the navigation buttons are tested before the day cells. Previous and next
	/// clear the selection; the today button jumps to the current month and selects today.
	/// </summary>
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		var p = e.GetPosition(this);
		if (_prevRect.Contains(p)) { _month = _month.AddMonths(-1); _repeatDay = null; }
		else if (_nextRect.Contains(p)) { _month = _month.AddMonths(1); _repeatDay = null; }
		else if (_todayRect.Contains(p)) { _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _repeatDay = DateTime.Today; }
		else
		{
			// A miss returns the default tuple, whose zero-width Rect marks that no cell was hit;
			// the event then stays unhandled.
			var hit = _hits.FirstOrDefault(c => c.Cell.Contains(p));
			// Clicking the selected day again toggles the selection off.
			if (hit.Cell.Width > 0) _repeatDay = _repeatDay == hit.Day ? null : hit.Day;
			else return;
		}
		e.Handled = true;
		InvalidateVisual();
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		var p = e.GetPosition(this);
		// The control repaints when the old or new point is over a day cell, so leaving a cell
		// clears its highlight; moves elsewhere cause no repaint.
		bool hover = _hoverPoint is { } h && _hits.Any(c => c.Cell.Contains(h));
		bool inside = _hits.Any(c => c.Cell.Contains(p));
		_hoverPoint = p;
		if (hover || inside) InvalidateVisual();
	}

	protected override void OnPointerExited(PointerEventArgs e)
	{
		_hoverPoint = null;
		InvalidateVisual();
	}

	/// <summary>
	/// Layout is a single top-down pass: y advances past each block, and its final value drives the
	/// content height below.
	/// </summary>
	protected override void DrawContent(DrawingContext dc)
	{
		var bounds = Bounds;
		dc.FillRectangle(Charting.Theme.Background(), new Rect(bounds.Size), 0);

		var journal = Statistics();
		// A 20px margin on each side: a width of 1240 gives content = 1200.
		double w = bounds.Width, x = 20, content = w - 40;
		var summary = journal.Overall();

		double y = 16;
		// DrawStatCards returns the y below the cards it drew, which positions the next row.
		y = ChartRenderer.DrawStatCards(dc, new Rect(x, y, content, 84), new ChartRenderer.StatCard[]
		{
			new(StringTable.amj(), FormatMoney(summary.NetPnl), $"{summary.TradeCount}{StringTable.amK()}", PnlBrush(summary.NetPnl)),
			new(StringTable.qB(), (summary.WinRate * 100).ToString(StringTable.qb()) + StringTable.Qa(),
				$"{journal.MaxConsecutiveWins()}{StringTable.amk()}{journal.MaxConsecutiveLosses()}{StringTable.amL()}",
				summary.WinRate >= 0.5 ? Charting.Theme.Profit : Charting.Theme.TextPrimary),
			new(StringTable.qd(), double.IsInfinity(journal.ProfitFactor()) ? StringTable.GQ() : journal.ProfitFactor().ToString(StringTable.cl(), Invariant),
				StringTable.aml(), journal.ProfitFactor() >= 1 ? Charting.Theme.Profit : Charting.Theme.Loss),
			new(StringTable.amM(), FormatMoney(summary.Expectancy), StringTable.amm(), PnlBrush(summary.Expectancy)),
			new(StringTable.amN(), (summary.AverageR is { } avgR ? avgR.ToString(StringTable.cr(), Invariant) + StringTable.cH() : StringTable.FV()),
				journal.HasEdge() ? StringTable.amO() : StringTable.amn(), PnlBrush(summary.AverageR ?? 0)),
			new(StringTable.to(), FormatMoney(-journal.MaxDrawdown()), StringTable.amo(), journal.MaxDrawdown() > 0 ? Charting.Theme.Loss : Charting.Theme.TextPrimary),
		});

		y = ChartRenderer.DrawStatCards(dc, new Rect(x, y, content, 84), new ChartRenderer.StatCard[]
		{
			new(StringTable.amP(), FormatMoney(summary.GrossProfit()), null, Charting.Theme.Profit),
			new(StringTable.amp(), FormatMoney(summary.GrossLoss()), null, Charting.Theme.Loss),
			new(StringTable.amQ(), FormatMoney(journal.LargestWin()), null, PnlBrush(journal.LargestWin())),
			new(StringTable.Ud(), FormatMoney(journal.LargestLoss()), null, PnlBrush(journal.LargestLoss())),
			new(StringTable.amq(), FormatDuration(journal.AverageTrade()), null, null),
			new(StringTable.amR(), (journal.WinnerCaptureRatio() is { } lr ? (lr * 100).ToString(StringTable.cM()) + StringTable.Qa() : StringTable.FV()),
				journal.WinnerGivenBackPoints() is { } rr ? $"{StringTable.amS()}{rr.ToString(StringTable.cL())}{StringTable.ams()}" : StringTable.amr(), null),
		});

		// The hint line sits 4px into the gap under the cards, and y then moves 16px past it.
		string info = journal.Entries().Count == 0 ? StringTable.amu()
			: journal.HasEdge() ? StringTable.amU()
			: $"{StringTable.amT()}{FormatMoney(-journal.AverageLossAmount())}{StringTable.amt()}";
		if (journal.LoserAdverseExcursion() is { } ld) info += $"{StringTable.amV()}{ld.ToString(StringTable.cL())}{StringTable.amv()}";
		ChartRenderer.DrawTextAndMeasure(dc, info, x, y - 4, 11, ChartRenderer.SecondaryTextBrush(), false);
		y += 16;

		// The calendar takes 58% of the content width, capped at 820. Content 1200 gives 696, and
		// 1600 would give 928, so it caps at 820. The day panel gets the rest, minus a 12px gap,
		// and matches the calendar's height.
		double left = Math.Min(content * 0.58, 820);
		double calH = DrawCalendar(dc, new Rect(x, y, left, 0));
		DrawCalendarDay(dc, new Rect(x + left + 12, y, content - left - 12, calH));
		y += calH + 12;

		if (journal.Entries().Count > 0)
		{
			// Three equal charts with two 12px gaps: content 1200 gives (1200 - 24) / 3 = 392
			// each.
			double plotW = (content - 24) / 3;
			double plotH = 260;
			var eqRect = ChartRenderer.DrawCard(dc, new Rect(x, y, plotW, plotH), StringTable.amW(), StringTable.amw());
			// A leading 0 makes the curve start from zero, and the final value's sign picks the
			// line color.
			var eq = journal.EquityCurve.Select(p => p.Item2).Prepend(0).ToList();
			ChartRenderer.DrawLineChart(dc, eqRect,
				new[] { new ChartRenderer.ChartSeries(eq, eq[^1] >= 0 ? Charting.Theme.Profit : Charting.Theme.Loss, true, 1.8, null, false) },
				StringTable.wO(), null, null, true, null, null, true);

			var perf = ChartRenderer.DrawCard(dc, new Rect(x + plotW + 12, y, plotW, plotH), StringTable.amX(), StringTable.amx());
			// Hour keys longer than 3 characters that end with StringTable.aCH() are cut to their
			// first 2 characters to fit the axis.
			ChartRenderer.DrawColumnChart(dc, perf, journal.ByHour()
				.Select(d => (d.Key.Length > 3 && d.Key.EndsWith(StringTable.aCH()) ? d.Key.Substring(0, 2) : d.Key, d.NetPnl, FormatCompact(d.NetPnl)))
				.ToList(), Charting.Theme.Profit, Charting.Theme.Loss);

			var codes = ChartRenderer.DrawCard(dc, new Rect(x + (plotW + 12) * 2, y, plotW, plotH), StringTable.amY(), null);
			ChartRenderer.DrawColumnChart(dc, codes, journal.ByDayOfWeek().Select(d => (d.Key, d.NetPnl, FormatCompact(d.NetPnl))).ToList(), Charting.Theme.Profit, Charting.Theme.Loss);

			y += plotH + 12;
			double halfW = (content - 12) / 2;
			foreach (var (title, left2, title2, right2) in
				new (string, List<GroupStats>, string, List<GroupStats>)[]
				{
					(StringTable.amy(), journal.BySetup(), StringTable.amZ(), journal.BySymbol()),
					(StringTable.amz(), journal.BySide(), StringTable.aNA(), journal.ByDailySequence()),
					(StringTable.aNa(), journal.ByHoldingPeriod(), StringTable.aNB(), journal.ByEmotion()),
					(StringTable.aNb(), journal.ByFollowedPlan(), StringTable.akS(), journal.ByGrade()),
				})
			{
				// Both tables in a row share one height, sized for the longer list capped at 12
				// rows, matching Take(12) in DrawDimensionTable. For example, 5 and 20 rows give
				// 84 + 12 * 30 = 444, and two empty lists still get 84 + 30 = 114.
				double tableH = 84 + Math.Max(1, Math.Max(Math.Min(left2.Count, 12), Math.Min(right2.Count, 12))) * 30;
				DrawDimensionTable(dc, new Rect(x, y, halfW, tableH), title, left2);
				DrawDimensionTable(dc, new Rect(x + halfW + 12, y, halfW, tableH), title2, right2);
				y += tableH + 12;
			}
		}

		// Реальную высоту контента узнает только отрисовка — поэтому измерение идёт по ней самой.
		// Просвет меньше 4px не перерисовываем, иначе вечный цикл измерение→отрисовка.
		double needed = y + 20;
		if (Math.Abs(needed - _contentHeight) > 4)
		{
			_contentHeight = needed;
			Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateMeasure);
		}
	}

	/// <summary>
	/// Values of 1000 or more in absolute size show in thousands after a sign prefix chosen by v's
	/// sign. For example, -2500 takes StringTable.HA() and formats 2.5; smaller values fall through
	/// to FormatMoney.
	/// </summary>
	private static string FormatCompact(double v)
		=> Math.Abs(v) >= 1000 ? (v >= 0 ? StringTable.Ha() : StringTable.HA()) + StringTable.HG() + (Math.Abs(v) / 1000).ToString(StringTable.tJ(), Invariant) + StringTable.aBr() : FormatMoney(v);

	/// <summary>
	/// Draws the month panel, refills _hits and the button rectangles, and returns the panel height
	/// for the caller's layout. Its daily sums use every account entry in the shown month, whatever
	/// the period setting.
	/// </summary>
	private double DrawCalendar(DrawingContext dc, Rect rect)
	{
		_hits.Clear();
		var byDay = TradeStatistics.SummarizeByDay(AccountEntries());
		var lookup = byDay.Where(kv => kv.Key.Year == _month.Year && kv.Key.Month == _month.Month).ToList();
		double monthPnl = lookup.Sum(kv => kv.Value.Item1);
		int trades = lookup.Sum(kv => kv.Value.Item2);
		// daysWith counts days that appear in the summary for this month, and winDays counts those
		// with positive P&L.
		int daysWith = lookup.Count, winDays = lookup.Count(kv => kv.Value.Item1 > 0);

		// Monday-based column of the 1st, using the same formula as the week start.
		int firstCol = ((int)_month.DayOfWeek + 6) % 7;
		// For a month starting on Sunday (column 6) with 31 days, ceil(37 / 7) = 6 rows, so panelH
		// = 72 + 6 * 70 + 14 = 506.
		int weeks = (int)Math.Ceiling((firstCol + DateTime.DaysInMonth(_month.Year, _month.Month)) / 7.0);
		double cellH = 70, gridTop = 72, panelH = gridTop + weeks * cellH + 14;

		// Выше панели календаря подписи месяца не будет — навигация и сводка месяца живут внутри.
		var panel = ChartRenderer.DrawCard(dc, new Rect(rect.X, rect.Y, rect.Width, panelH), null, null);
		double left = panel.X, top = panel.Y;

		_prevRect = new Rect(left, top, 28, 28);
		var title = ChartRenderer.CreateText(_month.ToString(StringTable.aNC(), Invariant), 16, Charting.Theme.TextPrimary, true);
		// The next button follows the measured month title, so its position changes with the
		// title's width.
		_nextRect = new Rect(left + 36 + title.Width + 10, top, 28, 28);
		_todayRect = new Rect(_nextRect.Right + 8, top, 60, 28);

		// Кнопки — одинаковые по высоте и краям карточки.
		foreach (var (btn, label) in new[] { (_prevRect, StringTable.aNc()), (_nextRect, StringTable.aND()), (_todayRect, StringTable.HM()) })
		{
			dc.DrawRectangle(Charting.Theme.WithAlpha(Charting.Theme.ForegroundColor, 0.06), null, btn, 6, 6);
			// Single-character labels get a larger font and a 1px upward nudge to look centered.
			var ft = ChartRenderer.CreateText(label, label.Length == 1 ? 15 : 11.5, Charting.Theme.TextPrimary, true);
			dc.DrawText(ft, new Point(btn.X + (btn.Width - ft.Width) / 2, btn.Y + (btn.Height - ft.Height) / 2 - (label.Length == 1 ? 1 : 0)));
		}

		dc.DrawText(title, new Point(left + 36, top + 3));
		ChartRenderer.DrawTextRight(dc, FormatMoney(monthPnl), panel.Right, top - 2, 16, PnlBrush(monthPnl), true);

		ChartRenderer.DrawTextRight(dc, $"{trades}{StringTable.ads()}{winDays}{StringTable.vf()}{daysWith}{StringTable.aNd()}",
			panel.Right, top + 18, 10.5, ChartRenderer.SecondaryTextBrush(), false);
		top += 40;
		string[] dows = { StringTable.Dp(), StringTable.DQ(), StringTable.Dq(), StringTable.DR(), StringTable.Dr(), StringTable.DS(), StringTable.Ds(), StringTable.HN() };
		// Eight columns: seven weekdays plus a weekly total column.
		double cellW = panel.Width / 8;
		for (int i = 0; i < 8; i++) ChartRenderer.DrawTextAndMeasure(dc, dows[i], left + i * cellW + 8, top, 10.5, Charting.Theme.Muted, true);
		top += 22;

		// The largest absolute daily P&L in the month sets the color scale. A floor of 1 keeps the
		// division below from reaching zero.
		double scale = Math.Max(1, lookup.Count > 0 ? lookup.Max(kv => Math.Abs(kv.Value.Item1)) : 1);
		// The grid starts on the Monday on or before the 1st, so the leading cells belong to the
		// previous month.
		var firstCell = _month.AddDays(-firstCol);

		for (int row = 0; row < weeks; row++)
		{
			double weekPnl = 0;
			int weekTrades = 0;

			for (int col = 0; col < 7; col++)
			{
				var day = firstCell.AddDays(row * 7 + col);
				var cell = new Rect(left + col * cellW + 2, top + row * cellH + 2, cellW - 4, cellH - 4);
				bool inMonth = day.Month == _month.Month;
				// Missing days leave info at its default, so Item2 is 0 and the cell gets no P&L
				// color or text.
				byDay.TryGetValue(day, out var info);
				bool hovered = _hoverPoint is { } hp && cell.Contains(hp) && inMonth;

				// Alpha is 0.14 + 0.42 * clamp(|pnl| / scale, 0.12, 1). With scale 500, a day of
				// 100 gives 0.224, a day of 10 is raised to the 0.12 floor for 0.1904, and the
				// largest day reaches 0.56.
				var fill = inMonth && info.Item2 > 0
					? Charting.Theme.WithAlpha(info.Item1 >= 0 ? ProfitColor : LossColor, 0.14 + 0.42 * Math.Clamp(Math.Abs(info.Item1) / scale, 0.12, 1))
					: Charting.Theme.WithAlpha(Charting.Theme.ForegroundColor, inMonth ? (hovered ? 0.07 : 0.03) : 0.01);
				// The selected day's border takes priority over today's accent border.
				dc.DrawRectangle(fill,
					_repeatDay == day ? Charting.Theme.CreatePen(Charting.Theme.TextPrimary, 1.5, null) : day == DateTime.Today ? Charting.Theme.CreatePen(Charting.Theme.Accent, 1.5, null) : null, cell, 7, 7);

				// Week totals add only in-month days with trades, so days from neighbouring months
				// do not count.
				if (inMonth && info.Item2 > 0)
				{
					weekPnl += info.Item1;
					weekTrades += info.Item2;
				}

				ChartRenderer.DrawTextAndMeasure(dc, day.Day.ToString(Invariant), cell.X + 7, cell.Y + 5, 10.5, inMonth ? Charting.Theme.Muted : Charting.Theme.Faint, false);

				if (inMonth && info.Item2 > 0)
				{
					ChartRenderer.DrawTextCenter(dc, FormatCompact(info.Item1), cell.X + cell.Width / 2, cell.Y + 24, cellW > 90 ? 13 : 11, Charting.Theme.TextPrimary, true);
					// Trade count, then Item3 * 100 / Item2 as the percentage shown.
					ChartRenderer.DrawTextCenter(dc, $"{info.Item2}{StringTable.aNE()}{info.Item3 * 100 / info.Item2}{StringTable.Qa()}",
						cell.X + cell.Width / 2, cell.Y + 44, 10, Charting.Theme.WithAlpha(Charting.Theme.ForegroundColor, 0.7), false);
				}

				if (inMonth) _hits.Add((cell, day));
			}

			var weekCell = new Rect(left + 7 * cellW + 2, top + row * cellH + 2, cellW - 4, cellH - 4);
			dc.DrawRectangle(Charting.Theme.WithAlpha(Charting.Theme.AccentColor, 0.07), null, weekCell, 7, 7);
			ChartRenderer.DrawTextAndMeasure(dc, $"{StringTable.aNe()}{row + 1}", weekCell.X + 7, weekCell.Y + 5, 10, ChartRenderer.SecondaryTextBrush(), false);

			if (weekTrades > 0)
			{
				ChartRenderer.DrawTextCenter(dc, FormatCompact(weekPnl), weekCell.X + weekCell.Width / 2, weekCell.Y + 24, cellW > 90 ? 13 : 11, PnlBrush(weekPnl), true);
				ChartRenderer.DrawTextCenter(dc, $"{weekTrades}{StringTable.aNF()}", weekCell.X + weekCell.Width / 2, weekCell.Y + 44, 10, ChartRenderer.SecondaryTextBrush(), false);
			}
		}

		return panelH;
	}

	/// <summary>
	/// Lists the selected day's trades in time order for the current account, whatever the period,
	/// with the day's total P&amp;L at the top right.
	/// </summary>
	private void DrawCalendarDay(DrawingContext dc, Rect rect)
	{
		if (_repeatDay is not { } focusDay)
		{
			var title = ChartRenderer.DrawCard(dc, rect, StringTable.aNf(), null);
			ChartRenderer.DrawCenteredText(dc, title, StringTable.aNG());
			return;
		}

		var day = AccountEntries().Where(f => f.Time.Date == focusDay).OrderBy(f => f.Time).ToList();
		double pnl = day.Sum(f => f.Pnl);
		var titleRect = ChartRenderer.DrawCard(dc, rect, focusDay.ToString(StringTable.aNg(), Invariant),
			$"{day.Count}{StringTable.ads()}{day.Count(f => f.Pnl > 0)}{StringTable.aNH()}");
		ChartRenderer.DrawTextRight(dc, FormatMoney(pnl), rect.Right - 16, rect.Y + 14, 16, PnlBrush(pnl), true);

		// A side equal to StringTable.cp() gets the Buy label and brush; any other side gets Sell.
		var rows = day.Select(x => new ChartRenderer.TableCell[]
		{
			new(x.Time.ToString(StringTable.JT(), Invariant), ChartRenderer.SecondaryTextBrush(), false, null),
			new(x.Side == StringTable.cp() ? StringTable.aIU() : StringTable.aIu(), null, false, x.Side == StringTable.cp() ? Charting.Theme.Buy : Charting.Theme.Sell),
			new(TradeManager.NormalizeSymbol(x.Sym), null, false, null),
			new(x.Qty.ToString(StringTable.cM(), Invariant), null, false, null),
			new(x.Entry.ToString(StringTable.cL(), Invariant) + StringTable.cq() + x.Exit.ToString(StringTable.cL(), Invariant), Charting.Theme.Muted, false, null),
			new(FormatMoney(x.Pnl), PnlBrush(x.Pnl), true, null),
			new(x.Setup, Charting.Theme.Muted, false, null),
		}).ToList();

		if (rows.Count == 0)
		{
			ChartRenderer.DrawCenteredText(dc, titleRect, StringTable.aNh());
			return;
		}

		// Segment weights set the relative column widths; the true flags mark columns that the
		// table draws differently from the rest.
		ChartRenderer.DrawStackedBarTable(dc, titleRect, new ChartRenderer.StackSegment[]
		{
			new(StringTable.aIA(), 0.9, false),
			new(StringTable.aIa(), 0.8, false),
			new(StringTable.aAN(), 0.7, false),
			new(StringTable.akn(), 0.4, true),
			new(StringTable.akR(), 1.6, false),
			new(StringTable.akr(), 1, true),
			new(StringTable.aks(), 1.3, false),
		}, rows, 30, 0, null);
	}

	/// <summary>
	/// Input is in seconds: 5400 is at least 3600, so it shows 1.5 with the hour suffix, and 90
	/// shows 1.5 with the minute suffix.
	/// </summary>
	private static string FormatDuration(double s)
		=> s >= 3600 ? (s / 3600).ToString(StringTable.qb()) + StringTable.lI() : s >= 60 ? (s / 60).ToString(StringTable.qb()) + StringTable.Dg() : (s.ToString(StringTable.cM()) + StringTable.DF());

	/// <summary>
	/// Draws one breakdown table of at most 12 groups in the order given, or a centered message
	/// when the list is empty.
	/// </summary>
	private static void DrawDimensionTable(DrawingContext dc, Rect rect, string title, List<GroupStats> rows)
	{
		var titleRect = ChartRenderer.DrawCard(dc, rect, title, null);
		if (rows.Count == 0)
		{
			ChartRenderer.DrawCenteredText(dc, titleRect, StringTable.Um());
			return;
		}

		var cells = rows.Take(12).Select(x => new ChartRenderer.TableCell[]
		{
			new(x.Key, null, false, null),
			new(x.TradeCount.ToString(), null, false, null),
			new((x.WinRate * 100).ToString(StringTable.cM()) + StringTable.Qa(), x.WinRate >= 0.5 ? Charting.Theme.Profit : Charting.Theme.TextPrimary, false, null),
			new(CurrencyFormat.Format(x.NetPnl), PnlBrush(x.NetPnl), true, null),
			new(CurrencyFormat.Format(x.Expectancy), PnlBrush(x.Expectancy), false, null),
			new((x.AverageR is { } avgR ? avgR.ToString(StringTable.cr(), Invariant) + StringTable.cH() : StringTable.FV()), PnlBrush(x.AverageR ?? 0), false, null),
		}).ToList();

		ChartRenderer.DrawStackedBarTable(dc, titleRect, new ChartRenderer.StackSegment[]
		{
			new(StringTable.E(), 1.8, false),
			new(StringTable.TH(), 0.7, true),
			new(StringTable.aNI(), 0.7, true),
			new(StringTable.akr(), 1.1, true),
			new(StringTable.aNi(), 1.1, true),
			new(StringTable.aNJ(), 0.8, true),
		}, cells, 30, 0, null);
	}
}
