using System;
using System.Collections;
using HarmonyLib;

namespace CleanCombat;

// EnemyHud creates and destroys its HUDs itself, so this is the moment to put icons on them.
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class EnemyHudPatch
{
	private static void Postfix(IDictionary ___m_huds)
	{
		try { StatusIcons.Update(___m_huds); } catch (Exception e) { Guard.Report(e); }
	}
}
