using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanCombat.Tests;

// The plug-in loaded once, as the example loads it, in a folder of its own whose settings file
// holds one saved value; then the example's game, built and started.
internal static class Loaded
{
	internal static readonly Plugin Plugin;
	internal static readonly string Written;
	internal static readonly World World;

	static Loaded()
	{
		// Relative paths below resolve against this fresh folder, so no settings file from an
		// earlier run is read.
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("cleancombat").FullName);
		Directory.CreateDirectory("BepInEx/config");
		File.WriteAllText("BepInEx/config/vh.cleancombat.cfg", "[4. Other]\nAdrenalineEffects = Show\n");
		Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
		// Read before any test changes a setting, so it holds only what loading itself wrote.
		Written = File.ReadAllText(Plugin.Config.ConfigFilePath);
		// The tests change settings as the in-game settings manager would; not saved, no reload races them.
		Plugin.Config.SaveOnConfigSet = false;
		World = new World();
		World.Watch();
		World.Game.Start();
	}
}
