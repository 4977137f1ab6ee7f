using System.Runtime.CompilerServices;
using HarmonyLib;

namespace CleanCombat;

// Hide: never let VisEquipment switch the weapon trails on.
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetWeaponTrails))]
internal static class WeaponTrailsPatch
{
	private static void Prefix(ref bool enabled)
	{
		if (Plugin.ModeOf(Plugin.WeaponTrails) == Plugin.Mode.Hide)
			enabled = false;
	}
}

// Reduce: shorten the trail by scaling its _lifeTime. The first value seen per trail
// is kept as the original, so the setting can be changed back and forth.
[HarmonyPatch(typeof(MeleeWeaponTrail), "CustomFixedUpdate")]
internal static class WeaponTrailLengthPatch
{
	private static readonly ConditionalWeakTable<MeleeWeaponTrail, StrongBox<float>> Original = new();

	private static void Prefix(MeleeWeaponTrail __instance, ref float ____lifeTime)
	{
		if (!Original.TryGetValue(__instance, out StrongBox<float> original))
		{
			original = new StrongBox<float>(____lifeTime);
			Original.Add(__instance, original);
		}

		____lifeTime = Plugin.ModeOf(Plugin.WeaponTrails) == Plugin.Mode.Reduce
			? original.Value * Plugin.ReduceAmount
			: original.Value;
	}
}
