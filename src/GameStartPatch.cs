using System;
using HarmonyLib;
using UnityEngine;

namespace CleanCombat;

// Build the registry and the status icons once the game has started.
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GameStartPatch
{
	private static void Postfix()
	{
		try
		{
			Registry.Build();
			if (ObjectDB.instance != null)
				StatusIcons.Build(ObjectDB.instance);
		}
		catch (Exception e)
		{
			Guard.Report(e);
		}
	}
}
