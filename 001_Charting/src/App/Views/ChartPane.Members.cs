using Charting;
using Flow.Terminal;
using Flow.Terminal.Controls;

namespace App.Views;

/// <summary>The pane's members under the names the main window calls them by.</summary>
public sealed partial class ChartPane
{
	public PaneTools GetTools() => tools ??= new PaneTools(this);
	private PaneTools? tools;
	public void SetDrawTool(DrawTool tool) => BeginDrawing(tool);
	public bool DeleteSelectedDrawing() => CommitDrawing();
	public void ClearDrawings() => ApplyDefaultTool();
	public void SetSnapEnabled(bool value) => GetDrawings().SetIsPinned(value);
	public bool IsSnapEnabled() => GetDrawings().GetIsPinned();
	/// <summary>The symbol the pane shows instead of the session's current one.</summary>
	public string? a { get => DrawingKey; set { DrawingKey = value; InvalidateVisual(); } }
	/// <summary>The bar interval in milliseconds.</summary>
	public void SetBarInterval(long barMs) => SetPendingTime(barMs);

	/// <summary>The drawing tool state and the chart's overlay toggles (session levels, VWAP bands, VWAP).</summary>
	public sealed class PaneTools
	{
		private readonly ChartPane pane;
		internal PaneTools(ChartPane owner) => pane = owner;
		private ChartStyle Style => pane.chartHost.GetSettings().Chart;

		public DrawTool GetCurrentTool() => pane.GetDrawings().GetCurrentTool();
		public void SetColor(string color) => pane.GetDrawings().SetColor(color);
		public bool GetSessionLevels() => Style.SessionLevels;
		public void SetSessionLevels(bool value) { Style.SessionLevels = value; pane.InvalidateVisual(); }
		public bool GetVwapBands() => Style.VwapBands;
		public void SetVwapBands(bool value) { Style.VwapBands = value; pane.InvalidateVisual(); }
		public bool GetVwap() => Style.Vwap;
		public void SetVwap(bool value) => Style.Vwap = value;
	}
}
