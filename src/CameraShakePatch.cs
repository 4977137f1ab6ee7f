using HarmonyLib;

namespace CleanCombat;

// Hide drops the shake; Reduce scales its strength by the amount kept.
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.AddShake))]
internal static class CameraShakePatch
{
	private static bool Prefix(ref float strength)
	{
		Plugin.Mode mode = Plugin.ModeOf(Plugin.CameraShake);
		if (mode == Plugin.Mode.Reduce)
			strength *= Plugin.ReduceAmount;
		return mode != Plugin.Mode.Hide;
	}
}
