/*
 * Six shapes with implicit values 0 to 5, so an unset MarkerShape equals Circle.
 */
namespace Selvolor.Indicators;

public enum MarkerShape
{
	Circle,
	TriangleUp,
	TriangleDown,
	Cross,
	Diamond,
	Label
}
