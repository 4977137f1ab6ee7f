using System;
using HarmonyLib;
using UnityEngine;

namespace CleanCombat;

// Networked objects are changed when their ZNetView wakes, by the prefab read from the ZDO.
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
internal static class ZNetViewAwakePatch
{
	private const int StatusEffectBits = 31;

	private static void Postfix(ZNetView __instance, ZDO ___m_zdo)
	{
		if (___m_zdo == null)
			return;
		int mask = Registry.MaskOf(___m_zdo.GetPrefab());
		if (mask == 0)
			return;

		try
		{
			if ((mask & StatusEffectBits) != 0)
				StatusIcons.Track(__instance, mask & StatusEffectBits);
			Visuals.Apply(__instance.gameObject, Sources.Resolve(mask, Sources.Current));
		}
		catch (Exception e)
		{
			Guard.Report(e);
		}
	}
}
