// The small game the example plays on the stand-ins: a few prefabs, a player, a creature, a boss and a
// creature that another player's game runs; and a round of fighting that prints what came out.
using System;
using System.Collections.Generic;
using System.Linq;
using CleanCombat;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Collects every prefab in Prefabs while building, hands them to ZNetScene and ObjectDB, and only
/// then spawns the fighters from them. Program.cs builds it before calling Watch, so nothing made
/// here is printed.
/// </summary>
public class World
{
	// Each effect and networked object the game created, as the plug-in left it.
	public static readonly List<GameObject> Created = new();

	public readonly Game Game;
	public readonly GameObject Spark, Burning, Arrow, Ragdoll, Death;
	public readonly ItemDrop Sword, Club, Antler, Bow, Bomb;
	public readonly Player Player;
	public readonly Humanoid Creature, Boss, Remote;
	public readonly GameCamera Camera;
	public readonly Hud Hud;
	public readonly EnemyHud EnemyHud;
	public readonly VisEquipment Equipment;
	public readonly MeleeWeaponTrail Trail;
	private int _round;

	public World()
	{
		GameObject main = new("_GameMain");
		ZNetScene scene = main.AddComponent<ZNetScene>();
		ObjectDB db = main.AddComponent<ObjectDB>();
		Game = main.AddComponent<Game>();
		Camera = main.AddComponent<GameCamera>();
		Hud = main.AddComponent<Hud>();
		Hud.m_damageScreen = new GameObject("DamageScreen", typeof(Image)).GetComponent<Image>();
		EnemyHud = main.AddComponent<EnemyHud>();

		Spark = Effect("vfx_HitSparks", light: true);
		Burning = Effect("vfx_Burning", light: true, networked: true);
		GameObject poisoned = Effect("vfx_Poison");
		Death = Effect("vfx_greydwarf_death");
		Ragdoll = Effect("Greydwarf_ragdoll");
		Ragdoll.AddComponent<Ragdoll>().m_removeEffect = List(Effect("vfx_corpse_destruction"));
		SE_Burning burning = Status<SE_Burning>("Burning", Burning);
		SE_Poison poison = Status<SE_Poison>("Poison", poisoned);

		// An arrow with a trail and a glow; an ooze bomb whose cloud poisons.
		Arrow = Effect("arrow_wood_projectile", light: true, networked: true);
		// The MeshRenderer is the solid model that Visuals.Hide leaves drawn when only projectile
		// trails are hidden; the TrailRenderer is what Visuals.Reduce narrows and Print reports as
		// a trail width.
		Arrow.AddComponent<MeshRenderer>();
		Arrow.AddComponent<TrailRenderer>();
		Arrow.AddComponent<Projectile>().m_hitEffects = List(Effect("vfx_arrowhit"));
		GameObject area = Effect("bomb_ooze_aoe", networked: true);
		Aoe aoe = area.AddComponent<Aoe>();
		aoe.m_statusEffect = "Poison";
		aoe.m_initiateEffect = List(Effect("vfx_ooze_splash"));
		GameObject bomb = Effect("bomb_ooze_projectile", networked: true);
		bomb.AddComponent<MeshRenderer>();
		Projectile thrown = bomb.AddComponent<Projectile>();
		thrown.m_spawnOnHit = area;
		thrown.m_spawnOnHitEffects = List(Effect("vfx_bomb_explosion", light: true));

		Sword = Item("SwordIronFire", Spark, List(Effect("fx_swing_sword")));
		Sword.m_itemData.m_shared.m_attackStatusEffect = burning;
		Club = Item("Greydwarf_attack", Spark, List(Effect("fx_greydwarf_swing")));
		Antler = Item("Eikthyr_antler", Spark, List(Effect("fx_eikthyr_stomp", light: true)));
		// 2.5 is exactly the gap between the boss at x 47.5 and the player at x 50.
		Antler.m_itemData.m_shared.m_attack.m_attackRange = 2.5f;
		// A null hit effect becomes an empty EffectList in Item; the bow's and bomb's effects come
		// from their projectiles.
		Bow = Item("BowFineWood", null, new EffectList());
		Bow.m_itemData.m_shared.m_attack.m_attackProjectile = Arrow;
		Bomb = Item("BombOoze", null, new EffectList());
		Bomb.m_itemData.m_shared.m_attack.m_attackProjectile = bomb;

		GameObject player = Body<Player>("Player", Effect("vfx_player_hit"));
		GameObject creature = Body<Humanoid>("Greydwarf", Effect("vfx_greydwarf_hit"), Club);
		creature.GetComponent<Humanoid>().m_deathEffects = List(Ragdoll, Death);
		GameObject boss = Body<Humanoid>("Eikthyr", Effect("vfx_eikthyr_hit"), Antler);
		boss.GetComponent<Humanoid>().m_boss = true;

		scene.m_prefabs.AddRange(Prefabs);
		db.m_items.AddRange(new[] { Sword, Club, Antler, Bow, Bomb }.Select(item => item.gameObject));
		db.m_recipes.AddRange(new[] { Sword, Bow, Bomb }.Select(item => new Recipe { m_item = item }));
		db.m_StatusEffects.AddRange(new StatusEffect[] { burning, poison });

		// The fight is away from the prefabs, which sit at the origin.
		Player = Spawn(player, "Player", new Vector3(50f, 0f, 0f)).GetComponent<Player>();
		Creature = Spawn(creature, "Greydwarf", new Vector3(51f, 0f, 0f)).GetComponent<Humanoid>();
		Boss = Spawn(boss, "Eikthyr", new Vector3(47.5f, 0f, 0f)).GetComponent<Humanoid>();
		Remote = Spawn(creature, "Greydwarf of another player", new Vector3(50f, 0f, 6f)).GetComponent<Humanoid>();
		Remote.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
		Camera.transform.position = Player.transform.position;
		// The visual right-hand item is its own object, holding the MeleeWeaponTrail that
		// SwingTrail drives and PlayRound prints.
		Equipment = Player.gameObject.AddComponent<VisEquipment>();
		Equipment.m_rightItemInstance = new GameObject("SwordIronFire_visual");
		Trail = Equipment.m_rightItemInstance.AddComponent<MeleeWeaponTrail>();
	}

	private List<GameObject> Prefabs { get; } = new();

	// Prints each effect and networked object the game creates, after the plug-in's patches.
	public static void Watch() => new Harmony("example").PatchAll(typeof(World).Assembly);

	// Each side swings and hits, the player shoots the boss and bombs the creature, the creature is
	// staggered and another player's burning creature is sent over; half a second passes; then the
	// camera shakes, the screen flashes, the player's weapon swings, and the enemy HUDs update.
	public void PlayRound()
	{
		Console.WriteLine($"Round {++_round}:");
		// Both values are reset each round so the shake and flash printed below come only from
		// this round's AddShake and DamageFlash.
		Camera.m_shakeIntensity = 0f;
		Hud.m_damageScreen.color = new Color(1f, 0f, 0f, 0f);
		Swing(Player, Sword);
		Swing(Creature, Club);
		Swing(Boss, Antler);
		Shoot(Bow, Boss);
		Shoot(Bomb, Creature);
		Creature.Stagger(new Vector3(1f, 0f, 0f));
		// Only once, and parented under Remote, so it counts as attached to that creature when
		// StatusIcons matches tracked objects by Transform.IsChildOf.
		if (_round == 1)
			Object.Instantiate(Burning, Remote.transform.position, Quaternion.identity).transform.SetParent(Remote.transform);
		foreach (Character character in new Character[] { Player, Creature, Boss, Remote })
			character.CustomFixedUpdate(0.5f);

		Camera.AddShake(Player.transform.position, 10f, 2f, false);
		Console.WriteLine($"  camera shake {Camera.m_shakeIntensity:0.##}");
		Hud.DamageFlash();
		Console.WriteLine($"  damage flash opacity {Hud.m_damageScreen.color.a:0.##}");
		SwingTrail();
		Console.WriteLine($"  weapon trail {(Trail._points.Count > 0 ? "on" : "off")}, {Trail._lifeTime:0.##} s long: {Trail._points.Count} points");
		Trail.CustomFixedUpdate(10f);

		EnemyHud.UpdateHuds(Player, 0.5f);
		foreach ((Character character, EnemyHud.HudData hud) in EnemyHud.m_huds)
		{
			// A HUD's children other than its health bar are the icons StatusIcons placed there,
			// each listed by Describe.
			string[] icons = hud.m_gui.transform.Cast<Transform>().Where(icon => icon.gameObject != hud.m_healthRoot).Select(Describe).ToArray();
			Console.WriteLine($"  HUD of {character.name}: {(icons.Length > 0 ? string.Join("; ", icons) : "no icons")}");
		}
	}

	public void Swing(Humanoid attacker, ItemDrop weapon)
	{
		// The Attack object belongs to the item's shared data, so every swing of that weapon
		// starts, advances 0.1 s and strikes with the same instance.
		Attack attack = weapon.m_itemData.m_shared.m_attack;
		attack.Start(attacker, weapon.m_itemData);
		attack.Update(0.1f);
		attack.DoMeleeAttack();
	}

	// The player's shot flies and lands on the target.
	public void Shoot(ItemDrop weapon, Character target)
	{
		// Both projectile prefabs carry a ZNetView, so the fired instance reaches Created through
		// Watcher.Woke; the last entry with a Projectile is that shot, and Last throws if the
		// attack created none.
		weapon.m_itemData.m_shared.m_attack.Start(Player, weapon.m_itemData);
		weapon.m_itemData.m_shared.m_attack.ProjectileAttackTriggered();
		Created.Last(created => created.GetComponent<Projectile>() != null).GetComponent<Projectile>()
			.OnHit(target, target.transform.position);
	}

	/// <summary>
	/// Twenty steps of 0.03 s keep the trail on for 0.6 s before it is turned off, and PlayRound
	/// prints what those steps left.
	/// </summary>
	public void SwingTrail()
	{
		Equipment.SetWeaponTrails(true);
		for (int i = 0; i < 20; i++)
			Trail.CustomFixedUpdate(0.03f);
		Equipment.SetWeaponTrails(false);
	}

	/// <summary>
	/// Records the effect in Created, then prints how much of it the plug-in's patches left:
	/// particles, trail widths, lights and renderers.
	/// </summary>
	internal static void Print(GameObject effect)
	{
		Created.Add(effect);
		// The groups come from the effect's prefab hash through Registry.MaskOf, resolved with
		// Sources.Current by Sources.Resolve, and print as Fx flag names.
		Fx groups = (Fx)Sources.Resolve(Registry.MaskOf(ZNetScene.instance.GetPrefabHash(effect)), Sources.Current);
		List<string> parts = new();
		foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>())
		{
			ParticleSystem.EmissionModule emission = system.emission;
			// Burst sizes are the maxCount of each burst joined by slashes: an untouched effect
			// prints 5, and one reduced to half prints 2, since Math.Round(2.5) rounds to even.
			string bursts = string.Join("/", Enumerable.Range(0, emission.burstCount).Select(i => emission.GetBurst(i).maxCount));
			parts.Add(emission.enabled
				? $"particles {emission.rateOverTimeMultiplier:0.##}/s, bursts {bursts}, max {system.main.maxParticles}, size {system.main.startSizeMultiplier:0.##}"
				: "particles off");
		}
		parts.AddRange(effect.GetComponentsInChildren<TrailRenderer>().Select(trail => $"trail width {trail.widthMultiplier:0.##}"));
		Light[] lights = effect.GetComponentsInChildren<Light>();
		Renderer[] renderers = effect.GetComponentsInChildren<Renderer>();
		// Counts are enabled out of total: an arrow hidden only as a projectile trail prints drawn
		// 1/2, its MeshRenderer left on.
		parts.Add($"lights {lights.Count(light => light.enabled)}/{lights.Length} on, drawn {renderers.Count(renderer => renderer.enabled)}/{renderers.Length}");
		Console.WriteLine($"  {effect.name.Replace("(Clone)", "")} [{groups}]: {string.Join(", ", parts)}");
	}

	/// <summary>
	/// Each icon is a RectTransform from StatusIcons.Icon; the size is its width, the clock its
	/// fill share and the border the frame's colour, where those children exist.
	/// </summary>
	private static string Describe(Transform icon)
	{
		string text = $"{icon.name} size {((RectTransform)icon).sizeDelta.x:0}";
		if (icon.Find("Clock") is Transform clock)
			text += $", clock {clock.GetComponent<Image>().fillAmount:0.##}";
		if (icon.Find("Frame") is Transform frame)
			text += $", border {frame.GetComponent<Image>().color}";
		return text;
	}

	/// <summary>
	/// Every effect gets one ParticleSystem with a burst of five; light adds a Light and networked
	/// a ZNetView, which routes its instances through Watcher.Woke instead of Watcher.Created.
	/// </summary>
	private GameObject Effect(string name, bool light = false, bool networked = false)
	{
		GameObject effect = new(name);
		if (networked)
			effect.AddComponent<ZNetView>();
		ParticleSystem.EmissionModule emission = effect.AddComponent<ParticleSystem>().emission;
		emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 5) });
		if (light)
			effect.AddComponent<Light>();
		Prefabs.Add(effect);
		return effect;
	}

	private static EffectList List(params GameObject[] prefabs) =>
		new() { m_effectPrefabs = prefabs.Select(prefab => new EffectList.EffectData { m_prefab = prefab }).ToArray() };

	/// <summary>
	/// Each status lasts 5 s with a 32-pixel icon, the sprite StatusIcons.Build takes for its
	/// group; its one start effect is marked attached.
	/// </summary>
	private T Status<T>(string name, GameObject start) where T : StatusEffect, new()
	{
		Texture2D icon = new(32, 32);
		T se = new() { name = name, m_ttl = 5f, m_icon = Sprite.Create(icon, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
		se.m_startEffects = List(start);
		se.m_startEffects.m_effectPrefabs[0].m_attach = true;
		return se;
	}

	private ItemDrop Item(string name, GameObject hit, EffectList trigger)
	{
		GameObject prefab = new(name);
		ItemDrop item = prefab.AddComponent<ItemDrop>();
		item.m_itemData.m_shared.m_hitEffect = hit == null ? new EffectList() : List(hit);
		item.m_itemData.m_shared.m_attack.m_triggerEffect = trigger;
		Prefabs.Add(prefab);
		return item;
	}

	private GameObject Body<T>(string name, GameObject hit, ItemDrop weapon = null) where T : Humanoid
	{
		// The Animator is what StatusIcons reads a stagger's progress from; the ZNetView makes
		// each body networked.
		GameObject body = new(name, typeof(ZNetView), typeof(Animator), typeof(T));
		T humanoid = body.GetComponent<T>();
		humanoid.m_hitEffects = List(hit);
		humanoid.m_defaultItems = weapon == null ? null : new[] { weapon.gameObject };
		Prefabs.Add(body);
		return body;
	}

	private static GameObject Spawn(GameObject prefab, string name, Vector3 position)
	{
		// Instantiate names the copy with (Clone) and wakes its components, so a networked body
		// reaches Watcher.Woke once Watch has run; the name is then replaced.
		GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
		instance.name = name;
		return instance;
	}
}

[HarmonyPatch]
internal static class Watcher
{
	/// <summary>
	/// Priority.Last makes this postfix follow any other postfix on the method.
	/// </summary>
	[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
	private static void Created(GameObject[] __result)
	{
		// Objects with a ZNetView are skipped here because Woke prints them when they wake, so
		// none prints twice.
		foreach (GameObject effect in __result.Where(effect => effect.GetComponent<ZNetView>() == null))
			World.Print(effect);
	}

	[HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
	private static void Woke(ZNetView __instance) => World.Print(__instance.gameObject);
}
