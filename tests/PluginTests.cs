/*
 * Tests the plug-in against the example's game with xUnit: the tests change settings as the
 * in-game settings manager would, drive the shared World (swings, shots, hud updates, time
 * passing) and check the effects, camera, hud and icons that result. The constructor runs before
 * each test; it lets earlier statuses, stagger and trail run out, clears the created effects and
 * restores every setting the tests touch, so no test depends on another's leftovers. All tests
 * share the one plug-in and World that Loaded builds, with parallel runs turned off. The helpers
 * at the end fire one hit spark, read back particle values, measure shake and flash from a known
 * start, and list a character's icons after a hud update.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CleanCombat.Tests;

public class PluginTests
{
	private const string Hits = "2. Hits and weapons", Enemies = "5. Enemies and bosses";
	private static readonly World World = Loaded.World;

	public PluginTests()
	{
		// The statuses and stagger of an earlier test have ended, and its trail has faded (this loads the plug-in first).
		World.Creature.CustomFixedUpdate(10f);
		World.Trail.CustomFixedUpdate(10f);
		World.Created.Clear();
		Plugin.Enabled.Value = true;
		// With 20% amount and 40% size, a reduced spark's rate over time of 10 becomes 2 and its
		// size of 1 becomes 0.4, the pair the tests expect.
		Plugin.ReduceAmountPercent.Value = Plugin.EnemyReduceAmountPercent.Value = 20;
		Plugin.ReduceSizePercent.Value = Plugin.EnemyReduceSizePercent.Value = 40;
		Plugin.StatusIcons.Value = Plugin.StaggerIcon.Value = Plugin.StatusClock.Value = Plugin.StatusIconBorder.Value = true;
		// At 150%, an icon is 32 × 150 / 100 = 48 wide.
		Plugin.StatusIconSize.Value = 150;
		Plugin.CameraShake.Value = Plugin.DamageFlash.Value = Plugin.WeaponTrails.Value = Plugin.Mode.Show;
		// Off, so no other test adds vfx_HitSparks to Visuals' set of logged names; the log test's
		// one line relies on that name not being logged yet.
		Plugin.LogChanged.Value = false;
	}

	[Fact]
	public void Loading_writes_every_section_reads_saved_values_and_patches_the_game()
	{
		foreach (string section in new[] { "0. General", "1. Status effects on characters", Hits,
			         "3. Projectiles, bombs and areas", "4. Other", Enemies })
			Assert.Contains($"[{section}]", Loaded.Written);
		Assert.Contains("AdrenalineEffects = Show", Loaded.Written);
		// The saved Show for AdrenalineEffects keeps the Adrenaline bit out of the hide mask.
		Assert.Equal(0, Plugin.HideMask & (int)Fx.Adrenaline);
		// Counts the methods patched under this plug-in's Harmony id.
		Assert.Equal(20, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid)));
	}

	[Fact]
	public void Game_start_sorts_effects_by_group_and_side()
	{
		// One spark prefab serves all three sides, so its mask holds each side's hits group; the
		// side that fired picks which one applies.
		Assert.Equal(Fx.Hits | Fx.EnemyHits | Fx.BossHits, (Fx)Registry.MaskOf(World.Spark));
		Assert.Equal(Fx.Fire, (Fx)Registry.MaskOf(ZNetScene.instance.GetPrefabHash(World.Burning)));
		Assert.Equal(Fx.Death, (Fx)Registry.MaskOf(World.Death));
		// No group at all, so Visuals.Apply returns without touching it.
		Assert.Equal(0, Registry.MaskOf(World.Ragdoll));
	}

	[Fact]
	public void A_shared_hit_effect_takes_the_setting_and_amounts_of_the_side_that_fired_it()
	{
		Mode(Hits, "HitEffects").Value = Plugin.Mode.Reduce;
		Mode(Enemies, "EnemyHitEffects").Value = Plugin.Mode.Reduce;
		Mode(Enemies, "BossHitEffects").Value = Plugin.Mode.Hide;
		Plugin.EnemyReduceAmountPercent.Value = 50;
		Plugin.EnemyReduceSizePercent.Value = 60;

		// The player takes the constructor's 20%/40%: (2, 0.4). The enemy takes 50%/60%: rate 10 ×
		// 0.5 = 5, size 0.6. The boss is hidden, so its emission is off.
		GameObject player = Spark(World.Player, World.Sword), enemy = Spark(World.Creature, World.Club), boss = Spark(World.Boss, World.Antler);
		Assert.Equal((2f, 0.4f, false), Particles(player));
		Assert.False(player.GetComponent<Light>().enabled);
		Assert.Equal((5f, 0.6f, false), Particles(enemy));
		Assert.False(boss.GetComponent<ParticleSystem>().emission.enabled);
	}

	[Fact]
	public void A_networked_effect_is_changed_once_when_it_wakes()
	{
		Mode("1. Status effects on characters", "Fire").Value = Plugin.Mode.Reduce;
		World.Swing(World.Player, World.Sword);

		// Though networked, it is changed like any effect and keeps its ZNetView.
		GameObject burning = World.Created.Single(effect => effect.name == "vfx_Burning(Clone)");
		Assert.Equal((2f, 0.4f, false), Particles(burning));
		Assert.NotNull(burning.GetComponent<ZNetView>());
	}

	[Fact]
	public void Reduce_keeps_one_of_a_burst_hide_of_projectile_trails_keeps_the_model_and_changes_log_once()
	{
		Mode(Hits, "HitEffects").Value = Plugin.Mode.Reduce;
		Mode("3. Projectiles, bombs and areas", "ProjectileTrails").Value = Plugin.Mode.Hide;
		Plugin.ReduceAmountPercent.Value = 5;
		Plugin.LogChanged.Value = true;
		StringWriter log = new();
		TextWriter console = Console.Out;
		// The plug-in's log lines are read from the redirected console output.
		Console.SetOut(log);
		try
		{
			ParticleSystem spark = Spark(World.Player, World.Sword).GetComponent<ParticleSystem>();
			// At 5%, a burst count that rounds below one is still kept at one.
			Assert.Equal((1, 50), (spark.emission.GetBurst(0).minCount, spark.main.maxParticles));
			// A second spark of the same name logs nothing, so exactly one line matches.
			Spark(World.Player, World.Sword);
		}
		finally
		{
			Console.SetOut(console);
		}
		Assert.Single(log.ToString().Split('\n'), line => line.Contains("vfx_HitSparks (Hits): reduced to 5%"));

		// Only trail bits are hidden, so the mesh renderer stays on while the trail and light go.
		World.Shoot(World.Bow, World.Boss);
		GameObject arrow = World.Created.Single(created => created.name == "arrow_wood_projectile(Clone)");
		Assert.True(arrow.GetComponent<MeshRenderer>().enabled);
		Assert.False(arrow.GetComponent<TrailRenderer>().enabled || arrow.GetComponent<Light>().enabled);
	}

	[Theory]
	[InlineData(Plugin.Mode.Show, 2f, 1f)]
	[InlineData(Plugin.Mode.Reduce, 0.4f, 0.2f)]
	[InlineData(Plugin.Mode.Hide, 0f, 0f)]
	public void Camera_shake_and_damage_flash_follow_their_modes(Plugin.Mode mode, float shake, float opacity)
	{
		Plugin.CameraShake.Value = Plugin.DamageFlash.Value = mode;
		// Reduce scales a shake of 2 to 0.4 and a full flash to 0.2; Hide gives 0 for both.
		Assert.Equal(shake, Shake(), 3);
		Assert.Equal(opacity, Flash(), 3);
	}

	[Fact]
	public void Weapon_trails_hide_or_shorten_and_come_back_in_full()
	{
		Plugin.WeaponTrails.Value = Plugin.Mode.Hide;
		World.SwingTrail();
		Assert.Empty(World.Trail._points);
		Plugin.WeaponTrails.Value = Plugin.Mode.Reduce;
		World.SwingTrail();
		// Reduce shortens the trail's lifetime from 1 to 0.2, leaving 7 points.
		Assert.Equal((0.2f, 7), (World.Trail._lifeTime, World.Trail._points.Count));
		Plugin.WeaponTrails.Value = Plugin.Mode.Show;
		World.SwingTrail();
		Assert.Equal(1f, World.Trail._lifeTime);
	}

	[Fact]
	public void A_burning_poisoned_staggered_creature_shows_an_icon_for_each_with_its_clock()
	{
		World.Swing(World.Player, World.Sword);
		World.Shoot(World.Bomb, World.Creature);
		// The times are set so each clock reads half its time gone.
		World.Creature.CustomFixedUpdate(2f);
		World.Creature.Stagger(default);
		World.Creature.CustomFixedUpdate(0.5f);

		Transform[] icons = Icons(World.Creature);
		Assert.Equal(new[] { "Fire", "Poison", "Stagger" }, icons.Select(icon => icon.name));
		Image clock = icons[0].Find("Clock").GetComponent<Image>();
		Assert.Equal((Image.Type.Filled, Image.FillMethod.Radial360, (int)Image.Origin360.Top, true),
			(clock.type, clock.fillMethod, clock.fillOrigin, clock.fillClockwise));
		Assert.All(icons, icon => Assert.Equal(0.5f, icon.Find("Clock").GetComponent<Image>().fillAmount, 3));
		Assert.Equal(48f, ((RectTransform)icons[0]).sizeDelta.x);
		Assert.Equal(new Color(1f, 0.5f, 0f), icons[0].Find("Frame").GetComponent<Image>().color);
		Assert.Same(World.Sword.m_itemData.m_shared.m_attackStatusEffect.m_icon, icons[0].Find("Icon").GetComponent<Image>().sprite);
		Texture2D stagger = icons[2].Find("Icon").GetComponent<Image>().sprite.texture;
		// The centre pixel lies in the white burst, the corner in the 2-pixel gold frame.
		Assert.Equal((Color.white, new Color(1f, 0.8f, 0.2f)), (stagger.GetPixel(16, 16), stagger.GetPixel(0, 0)));
	}

	[Fact]
	public void Icons_go_when_the_status_ends_or_a_setting_turns_them_off()
	{
		World.Swing(World.Player, World.Sword);
		// These settings change the row's layout string, so it is rebuilt at 32 wide without Clock
		// and Frame.
		Plugin.StatusClock.Value = Plugin.StatusIconBorder.Value = false;
		Plugin.StatusIconSize.Value = 100;
		Transform fire = Icons(World.Creature).Single();
		Assert.Equal((32f, null, null), (((RectTransform)fire).sizeDelta.x, fire.Find("Clock"), fire.Find("Frame")));

		// Ten seconds end the fire, so its icon goes.
		World.Creature.CustomFixedUpdate(10f);
		Assert.Empty(Icons(World.Creature));
		World.Swing(World.Player, World.Sword);
		// Off, Show gets an empty list and clears the row.
		Plugin.StatusIcons.Value = false;
		Assert.Empty(Icons(World.Creature));
	}

	[Fact]
	public void A_creature_another_player_runs_shows_the_status_object_attached_to_it_without_clock()
	{
		GameObject burning = Object.Instantiate(World.Burning, World.Remote.transform.position, Quaternion.identity);
		// Not yet attached, so the remote creature shows nothing.
		Assert.Empty(Icons(World.Remote));
		burning.transform.SetParent(World.Remote.transform);
		Transform fire = Icons(World.Remote).Single();
		// Its bits come from the tracked object with no time known, so there is no clock.
		Assert.Equal(("Fire", null), (fire.name, fire.Find("Clock")));
		Object.Destroy(burning);
		Assert.Empty(Icons(World.Remote));
	}

	[Fact]
	public void Enabled_off_shows_everything_as_in_the_normal_game()
	{
		Mode(Hits, "HitEffects").Value = Plugin.CameraShake.Value = Plugin.DamageFlash.Value = Plugin.WeaponTrails.Value = Plugin.Mode.Hide;
		World.Swing(World.Player, World.Sword);
		Plugin.Enabled.Value = false;

		Assert.Empty(Icons(World.Creature));
		// Normal values: rate 10, size 1, light on.
		Assert.Equal((10f, 1f, true), Particles(Spark(World.Player, World.Sword)));
		Assert.Equal((2f, 1f), (Shake(), Flash()));
		World.SwingTrail();
		Assert.NotEmpty(World.Trail._points);
	}

	[Fact]
	public void Editing_the_settings_file_takes_effect_while_the_game_runs()
	{
		string file = Loaded.Plugin.Config.ConfigFilePath;
		// Written whole to a side file, then moved over, so the watcher never reads half a file;
		// 500 is read back as 90 and Sometimes as Show.
		File.WriteAllText(file + ".new", "[0. General]\nReduceAmount = 500\n[4. Other]\nDamageFlash = Sometimes\nCameraShake = Hide\n");
		File.Move(file + ".new", file, true);
		// Waits up to 100 × 50 ms for the reload, which turns saving on again.
		for (int wait = 0; wait < 100 && !(Plugin.CameraShake.Value == Plugin.Mode.Hide && Loaded.Plugin.Config.SaveOnConfigSet); wait++)
			Thread.Sleep(50);
		Loaded.Plugin.Config.SaveOnConfigSet = false;

		Assert.Equal((Plugin.Mode.Hide, 90, Plugin.Mode.Show), (Plugin.CameraShake.Value, Plugin.ReduceAmountPercent.Value, Plugin.DamageFlash.Value));
		Assert.Equal(0f, Shake());
	}

	/// <summary>
	/// Bind hands back the entry already bound under this section and key; Show is used only for a
	/// new one.
	/// </summary>
	private static ConfigEntry<Plugin.Mode> Mode(string section, string key) =>
		Loaded.Plugin.Config.Bind(section, key, Plugin.Mode.Show);

	private static GameObject Spark(Humanoid attacker, ItemDrop weapon)
	{
		// Cleared so First finds this swing's spark.
		World.Created.Clear();
		World.Swing(attacker, weapon);
		return World.Created.First(effect => effect.name == "vfx_HitSparks(Clone)");
	}

	private static (float Rate, float Size, bool Light) Particles(GameObject effect)
	{
		ParticleSystem system = effect.GetComponent<ParticleSystem>();
		// Rounded to three places so float products compare exactly; no Light counts as off.
		return ((float)Math.Round(system.emission.rateOverTimeMultiplier, 3), (float)Math.Round(system.main.startSizeMultiplier, 3),
			effect.GetComponent<Light>()?.enabled ?? false);
	}

	private static float Shake()
	{
		// Reset so the reading holds only this call's shake.
		World.Camera.m_shakeIntensity = 0f;
		World.Camera.AddShake(World.Player.transform.position, 10f, 2f, false);
		return World.Camera.m_shakeIntensity;
	}

	private static float Flash()
	{
		// Starts clear, so the alpha read back is the flash alone.
		World.Hud.m_damageScreen.color = new Color(1f, 0f, 0f, 0f);
		World.Hud.DamageFlash();
		return World.Hud.m_damageScreen.color.a;
	}

	private static Transform[] Icons(Character character)
	{
		// Runs the hud update that rebuilds the icons; they are the gui's children other than the
		// health bar.
		World.EnemyHud.UpdateHuds(World.Player, 0f);
		EnemyHud.HudData hud = World.EnemyHud.m_huds[character];
		return hud.m_gui.transform.Cast<Transform>().Where(icon => icon.gameObject != hud.m_healthRoot).ToArray();
	}
}
