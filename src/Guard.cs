using System;

namespace CleanCombat;

// Logs the first exception thrown from a patch; the game carries on unchanged.
internal static class Guard
{
	private static bool _reported;

	internal static void Report(Exception ex)
	{
		if (_reported)
			return;
		_reported = true;

		Plugin.Log.LogError("Error while changing effects; the game carries on as normal: " + ex);
	}
}
