using HarmonyLib;

namespace CleanCombat;

// Hide skips Hud.DamageFlash; Reduce sets the full-screen m_damageScreen's opacity
// to the amount kept after the game has started the flash.
[HarmonyPatch(typeof(Hud), nameof(Hud.DamageFlash))]
internal static class DamageFlashPatch
{
	private static bool Prefix() => Plugin.ModeOf(Plugin.DamageFlash) != Plugin.Mode.Hide;

	private static void Postfix(Hud __instance)
	{
		if (Plugin.ModeOf(Plugin.DamageFlash) != Plugin.Mode.Reduce || __instance.m_damageScreen == null)
			return;

		UnityEngine.Color color = __instance.m_damageScreen.color;
		color.a = Plugin.ReduceAmount;
		__instance.m_damageScreen.color = color;
	}
}
