/*
 * Four kinds with implicit values 0 to 3, so a default VpKind equals PrevRth.
 */
namespace Flow.Terminal.Controls;

public enum VpKind
{
	PrevRth,
	Ovn,
	Rth,
	Custom
}
