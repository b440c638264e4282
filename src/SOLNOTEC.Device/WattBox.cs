/*
 * Defines the actions and modes used to control a WattBox outlet.
 */
namespace SOLNOTEC.Device
{
	public enum eWattBoxAction
	{
		on,
		off,
		cycle,
		reset,
	}

	public enum eWattBoxMode
	{
		enabled,
		disabled,
		reset
	}
}
