/*
 * Six styles with implicit values 0 to 5, so an unset PlotStyle equals Line.
 */
namespace Selvolor.Indicators;

public enum PlotStyle
{
	Line,
	Step,
	Histogram,
	Columns,
	Dots,
	Area
}
