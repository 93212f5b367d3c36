/*
 * Names the selectable drawing tools, with None first so that a default DrawTool equals None.
 */
namespace Flow.Terminal.Controls;

public enum DrawTool
{
	None,
	Trend,
	Ray,
	Extended,
	HLine,
	HRay,
	VLine,
	Rect,
	Fib,
	Long,
	Short,
	Measure,
	Text,
	Arrow,
	Channel,
	RegChannel,
	Pitchfork,
	FibExt,
	FibTime,
	FibFan,
	GannFan,
	Ellipse,
	Triangle,
	Supply,
	Demand,
	Callout,
	Elliott,
	ElliottAbc,
	PriceRange,
	DateRange
}
