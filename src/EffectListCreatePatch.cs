using System;
using HarmonyLib;
using UnityEngine;

namespace CleanCombat;

[HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
internal static class EffectListCreatePatch
{
	private static void Postfix(EffectList __instance, int variant, GameObject[] __result)
	{
		if ((Plugin.HideMask | Plugin.ReduceMask) == 0 || __result == null || __result.Length == 0 ||
		    __instance.m_effectPrefabs == null)
			return;

		try
		{
			// Instantiate returns one object per enabled entry the filter accepts,
			// in array order, so walk the array the same way to line them up.
			int i = 0;
			foreach (EffectList.EffectData data in __instance.m_effectPrefabs)
			{
				if (data == null || !data.m_enabled)
					continue;
				// A negative variant on either side matches every variant.
				if (variant >= 0 && data.m_variant >= 0 && variant != data.m_variant)
					continue;

				// More matching entries than results means the two lists disagree, so stop rather
				// than index past the end.
				if (i >= __result.Length)
					break;
				GameObject instance = __result[i++];

				int groups = Sources.Resolve(Registry.MaskOf(data.m_prefab), Sources.Current);
				if (groups != 0 && instance != null && !instance.TryGetComponent<ZNetView>(out _))
					Visuals.Apply(instance, groups);
			}
		}
		catch (Exception e)
		{
			// Reported here so a failure never escapes out of Create.
			Guard.Report(e);
		}
	}
}
