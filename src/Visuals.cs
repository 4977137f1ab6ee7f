using System;
using System.Collections.Generic;
using UnityEngine;

namespace CleanCombat;

// Shows, reduces or hides one new effect by its groups, already resolved to one side.
// The object itself always stays: an area still deals damage, a networked object stays networked.
internal static class Visuals
{
	private static readonly HashSet<string> Logged = new();

	internal static void Apply(GameObject effect, int groups)
	{
		int hidden = groups & Plugin.HideMask;
		int reduced = groups & Plugin.ReduceMask;
		string done;
		if (hidden != 0)
			done = Hide(effect, (hidden & ~Sources.Trails) == 0);
		else if (reduced != 0)
			done = Reduce(effect, (reduced & (Sources.EnemyFamily | Sources.BossFamily)) != 0);
		else
			return;

		string name = effect.name.Replace("(Clone)", "");
		if (Plugin.LogChanged.Value && Logged.Add(name))
			Plugin.Log.LogInfo($"{name} ({(Fx)groups}): {done}.");
	}

	// Nothing drawn. Where only projectile trails are hidden, the solid model stays.
	private static string Hide(GameObject effect, bool keepModel)
	{
		foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>())
		{
			ParticleSystem.EmissionModule emission = system.emission;
			emission.enabled = false;
		}
		foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>())
			if (!keepModel || renderer is not MeshRenderer)
				renderer.enabled = false;
		foreach (Light light in effect.GetComponentsInChildren<Light>())
			light.enabled = false;
		return keepModel ? "hidden but its model" : "hidden";
	}

	// Fewer, smaller particles, thinner trails and no glow; the Enemies section's amounts for enemies and bosses.
	private static string Reduce(GameObject effect, bool enemy)
	{
		float amount = enemy ? Plugin.EnemyReduceAmount : Plugin.ReduceAmount;
		float size = enemy ? Plugin.EnemyReduceSize : Plugin.ReduceSize;
		foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>())
		{
			ParticleSystem.MainModule main = system.main;
			main.maxParticles = Keep(main.maxParticles, amount);
			main.startSizeMultiplier *= size;

			ParticleSystem.EmissionModule emission = system.emission;
			emission.rateOverTimeMultiplier *= amount;
			emission.rateOverDistanceMultiplier *= amount;
			for (int i = 0; i < emission.burstCount; i++)
			{
				ParticleSystem.Burst burst = emission.GetBurst(i);
				burst.minCount = (short)Keep(burst.minCount, amount);
				burst.maxCount = (short)Keep(burst.maxCount, amount);
				emission.SetBurst(i, burst);
			}
		}
		foreach (TrailRenderer trail in effect.GetComponentsInChildren<TrailRenderer>())
			trail.widthMultiplier *= size;
		foreach (LineRenderer line in effect.GetComponentsInChildren<LineRenderer>())
			line.widthMultiplier *= size;
		foreach (Light light in effect.GetComponentsInChildren<Light>())
			light.enabled = false;
		return $"reduced to {amount * 100:0}% of its particles at {size * 100:0}% size";
	}

	// What a count keeps of the amount: one or more keeps at least one.
	private static int Keep(int count, float amount) =>
		count > 0 ? Math.Max(1, (int)Math.Round(count * amount)) : 0;
}
