// Does BepInEx's part and the game's: loads the plug-in as BepInEx's chain loader does, builds a
// small game, starts it and plays a round, then one more for each line read until input ends.
using System;
using CleanCombat;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World world = new();
World.Watch();
world.Game.Start();
world.PlayRound();
while (Console.ReadLine() != null)
	world.PlayRound();
