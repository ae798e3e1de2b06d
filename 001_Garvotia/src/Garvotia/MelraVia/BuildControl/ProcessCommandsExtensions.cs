/*
 * Returns true when value shares any bit with flag, not necessarily all of them.
 */
namespace Garvotia.MelraVia.BuildControl
{
	public static class ProcessCommandsExtensions
	{
		public static bool HasFlag(this ProcessCommands value, ProcessCommands flag) => (value & flag) != 0;
	}
}
