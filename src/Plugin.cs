/*
 * Binds every setting in Awake, turns the per-effect Mode settings into two bit masks, applies all
 * Harmony patches and reloads the settings whenever the config file changes on disk. Each entry
 * bound through BindFx goes into _fxEntries with its Fx bit. UpdateMasks ORs those bits into
 * HideMask or ReduceMask, and it reruns on every SettingChanged and ConfigReloaded event.
 * WeaponTrails, DamageFlash, CameraShake and the boolean settings have no bit, so they are read
 * when needed through ModeOf and IsOn, which give the normal-game result while Enabled is off.
 * Awake binds everything before it computes the masks and calls PatchAll, because the patches read
 * these static entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CleanCombat;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
	public const string Guid = "vh.cleancombat";
	public const string Name = "CleanCombat";
	public const string Version = "1.5.0";

	/// <summary>
	/// Set to BepInEx's Logger in Awake; Guard.Report writes through it.
	/// </summary>
	internal static ManualLogSource Log = null!;

	/// <summary>
	/// All entries stay null until Awake binds them, so reading one before Awake throws a
	/// NullReferenceException.
	/// </summary>
	internal static ConfigEntry<bool> Enabled = null!;
	internal static ConfigEntry<int> ReduceAmountPercent = null!;
	internal static ConfigEntry<int> ReduceSizePercent = null!;
	internal static ConfigEntry<int> EnemyReduceAmountPercent = null!;
	internal static ConfigEntry<int> EnemyReduceSizePercent = null!;
	internal static ConfigEntry<bool> LogChanged = null!;

	internal static ConfigEntry<bool> StatusIcons = null!;
	internal static ConfigEntry<bool> StaggerIcon = null!;
	internal static ConfigEntry<bool> StatusClock = null!;
	internal static ConfigEntry<bool> StatusIconBorder = null!;
	internal static ConfigEntry<int> StatusIconSize = null!;

	internal static ConfigEntry<Mode> WeaponTrails = null!;
	internal static ConfigEntry<Mode> DamageFlash = null!;
	internal static ConfigEntry<Mode> CameraShake = null!;

	/// <summary>
	/// Each name is both the config-file section and the Category shown, and its number matches the
	/// section numbers the descriptions refer to, such as "under 5".
	/// </summary>
	private const string General = "0. General";
	private const string Status = "1. Status effects on characters";
	private const string Weapons = "2. Hits and weapons";
	private const string Projectiles = "3. Projectiles, bombs and areas";
	private const string Other = "4. Other";
	private const string Enemies = "5. Enemies and bosses";

	/// <summary>
	/// Appended straight after each BindFx description, hence the leading space.
	/// </summary>
	private const string Modes = " Show: as in the normal game. Reduce: fewer, smaller particles" +
	                             " and no glow. Hide: nothing drawn. Applies to effects that appear after the change.";

	/// <summary>
	/// Created in Awake and removed by OnDestroy through UnpatchAll(Guid).
	/// </summary>
	private Harmony? _harmony;
	private FileSystemWatcher? _watcher;
	/// <summary>
	/// Starts as DateTime.MinValue, so the first file event is never debounced.
	/// </summary>
	private DateTime _lastReload;
	/// <summary>
	/// Holds only entries bound through BindFx. WeaponTrails, DamageFlash and CameraShake are bound
	/// directly, so they never touch the masks.
	/// </summary>
	private readonly List<(ConfigEntry<Mode> Entry, Fx Bit)> _fxEntries = new();

	/// <summary>
	/// Show is the first member, so a default Mode value is Show.
	/// </summary>
	public enum Mode
	{
		Show,
		Reduce,
		Hide
	}

	// The union of the Hide and Reduce settings, rebuilt when any entry changes.
	internal static int HideMask { get; private set; }
	/// <summary>
	/// The else-if in UpdateMasks puts a bit in at most one of the two masks. Both are 0 while
	/// Enabled is off.
	/// </summary>
	internal static int ReduceMask { get; private set; }

	// What Reduce keeps and scales to: General's for the effect families there, the
	// Enemies section's for enemies, bosses, their attack and their projectiles.
	// Camera shake keeps the General amount.
	internal static float ReduceAmount => ReduceAmountPercent.Value / 100f;
	/// <summary>
	/// A ReduceSizePercent of 40 gives 0.4. The bound ranges keep the size between 0.2 and 1.0 and
	/// the amounts between 0.05 and 0.9.
	/// </summary>
	internal static float ReduceSize => ReduceSizePercent.Value / 100f;
	internal static float EnemyReduceAmount => EnemyReduceAmountPercent.Value / 100f;
	internal static float EnemyReduceSize => EnemyReduceSizePercent.Value / 100f;

	// Order is the row order in the configuration manager; higher rows come first.
	private static ConfigurationManagerAttributes Display(string category, string name, int order) =>
		new() { Category = category, DispName = name, Order = order };

	private void Awake()
	{
		Log = Logger;
		// Without this, each Bind below would write the file. It is turned back on after the
		// single Save at the end of Awake.
		Config.SaveOnConfigSet = false;

		// When off, ModeOf returns Show, IsOn returns false and UpdateMasks clears both masks, so
		// every setting is overridden without being changed.
		Enabled = Config.Bind(General, "Enabled", true,
			new ConfigDescription("Master switch. Off shows every effect as in the normal game" +
			                       " and removes the status icons, whatever the settings below say.",
				null, Display(General, "Enabled", 4)));
		// The range 5–90 keeps Reduce from turning into Show (100) or Hide (0).
		ReduceAmountPercent = Config.Bind(General, "ReduceAmount", 20,
			new ConfigDescription("What Reduce keeps, in percent: of an effect's particles," +
			                       " of camera shake strength, of the red flash's opacity and" +
			                       " of weapon trail length. Bursts of one or more particles" +
			                       " keep at least one.",
				new AcceptableValueRange<int>(5, 90), Display(General, "Reduce: amount kept (%)", 3)));
		ReduceSizePercent = Config.Bind(General, "ReduceSize", 40,
			new ConfigDescription("Size of particles and width of trails in effects set to" +
			                       " Reduce, in percent of normal.",
				new AcceptableValueRange<int>(20, 100), Display(General, "Reduce: particle size (%)", 2)));
		LogChanged = Config.Bind(General, "LogChangedEffects", false,
			new ConfigDescription("Write the name and group of each effect the first time it's" +
			                       " reduced or hidden to BepInEx\\LogOutput.log. For finding out" +
			                       " which setting covers an effect.",
				null, Display(General, "Log changed effects", 1)));

		StatusIcons = Config.Bind(Status, "StatusIcons", true,
			new ConfigDescription("Show an icon next to a creature's or other player's health bar" +
			                       " for each of these status effects it has, so you can tell it's" +
			                       " burning or poisoned whatever the visuals are set to. Works for" +
			                       " creatures another player is fighting too.",
				null, Display(Status, "Status icons on health bars", 10)));
		StatusClock = Config.Bind(Status, "StatusClock", true,
			new ConfigDescription("Darken each icon clockwise from 12 o'clock as its time runs out, like a clock;" +
			                       " fully dark means it's about to end. Stagger always has one. Status effects" +
			                       " have one on creatures your game runs, which is every creature you fight" +
			                       " alone; the game doesn't share the time left of creatures another player runs," +
			                       " so theirs show the icon only.",
				null, Display(Status, "Duration clock", 9)));
		StaggerIcon = Config.Bind(Status, "StaggerIcon", true,
			new ConfigDescription("Also show a white burst in a gold frame while a creature or player is staggered." +
			                       " A staggered creature takes double damage, so this is the moment to hit hard." +
			                       " Works for creatures another player is fighting too." +
			                       " Needs Status icons on health bars.",
				null, Display(Status, "Stagger icon", 8)));
		StatusIconBorder = Config.Bind(Status, "StatusIconBorder", true,
			new ConfigDescription("Draw each status icon on a dark backing inside a frame in the status's" +
			                       " colour (fire orange, poison green, frost blue, lightning violet," +
			                       " spirit white), so it stands out against any background.",
				null, Display(Status, "Status icon border", 7)));
		// 150 means one and a half times normal size; the range allows half to triple size.
		StatusIconSize = Config.Bind(Status, "StatusIconSize", 150,
			new ConfigDescription("Size of the status icons, in percent.",
				new AcceptableValueRange<int>(50, 300), Display(Status, "Status icon size (%)", 6)));

		// Section: 1. Status effects on characters
		BindFx(Status, "Fire", Fx.Fire, Mode.Reduce, 5, "Fire (burning)",
			"The flames and burn-tick puffs on burning creatures and players" +
			" (the Burning status effect).");
		BindFx(Status, "Poison", Fx.Poison, Mode.Reduce, 4, "Poison",
			"The visuals of the Poison status effect on creatures and players.");
		BindFx(Status, "Frost", Fx.Frost, Mode.Reduce, 3, "Frost",
			"The visuals of the Frost status effect (frost damage) on creatures and players.");
		BindFx(Status, "Lightning", Fx.Lightning, Mode.Reduce, 2, "Lightning (shock)",
			"The visuals of the Lightning status effect (lightning damage) on creatures and players.");
		BindFx(Status, "Spirit", Fx.Spirit, Mode.Reduce, 1, "Spirit",
			"The visuals of the Spirit status effect (spirit damage) on creatures and players.");

		// Section: 2. Hits and weapons
		BindFx(Weapons, "HitEffects", Fx.Hits, Mode.Reduce, 5, "Hit effects (blood, sparks)",
			"The blood, spark and splinter bursts where your hits land, including crit and" +
			" sneak-attack bursts. \"Your\" here and below means you, other players and tames;" +
			" creatures and bosses have their own settings under 5.");
		BindFx(Weapons, "GroundDust", Fx.GroundDust, Mode.Hide, 4, "Weapon dust on the ground",
			"The dust and debris when your weapon hits the ground.");
		BindFx(Weapons, "AttackEffects", Fx.AttackEffects, Mode.Hide, 3,
			"Your attack effects (slams, casts)",
			"The start, swing, trigger and burst effects of your weapons and staffs: sledge and" +
			" atgeir slam rings, staff cast flashes and similar.");
		BindFx(Weapons, "BlockParryDodge", Fx.BlockParryDodge, Mode.Reduce, 2, "Block, parry and dodge",
			"The flash when a shield or weapon blocks or parries, and the dodge-roll and" +
			" perfect-dodge effects.");
		// Bound directly, so it has no mask bit. The trail patches read it through ModeOf on every
		// call, so a change applies to trails already in the world.
		WeaponTrails = Config.Bind(Weapons, "WeaponTrails", Mode.Reduce,
			new ConfigDescription("The streak that follows melee weapons during a swing, for" +
			                       " players and creatures. Reduce makes it shorter (the amount" +
			                       " kept); Hide turns it off.",
				null, Display(Weapons, "Weapon swing trails", 1)));

		// Section: 3. Projectiles, bombs and areas
		BindFx(Projectiles, "ProjectileImpacts", Fx.ProjectileImpacts, Mode.Reduce, 3, "Projectile impacts",
			"The burst where your arrows, bolts, spears and other projectiles hit something." +
			" Bombs and projectiles that leave a cloud or area belong to the area setting instead.");
		BindFx(Projectiles, "PlayerAreas", Fx.PlayerAreas, Mode.Reduce, 2, "Bombs and player area effects",
			"The explosion and the lingering cloud or area of your bombs (ooze, bile, lava and" +
			" others) and of staff and weapon area attacks. The area still deals its damage and" +
			" status effects.");
		BindFx(Projectiles, "ProjectileTrails", Fx.ProjectileTrails, Mode.Show, 1, "Player projectile trails",
			"The particles, trails and glow on flying player projectiles (fire arrows, staff" +
			" bolts, thrown bombs). Their solid model always stays; projectiles made only of" +
			" particles, such as some staff fireballs, become invisible in flight with Hide.");

		// Section: 4. Other
		BindFx(Other, "DeathEffects", Fx.Death, Mode.Hide, 4, "Death and corpse puffs",
			"The effects when a creature dies and the puff when its corpse disappears." +
			" Corpses and loot are unchanged.");
		BindFx(Other, "AdrenalineEffects", Fx.Adrenaline, Mode.Hide, 3, "Adrenaline and trinket effects",
			"The burst when the adrenaline bar fills and the visuals of the trinket effect it" +
			" starts. The bar and the status list still show it.");
		// DamageFlash has no effect-prefab counterpart, so it binds directly.
		DamageFlash = Config.Bind(Other, "DamageFlash", Mode.Show,
			new ConfigDescription("The red screen flash when you take damage. Reduce starts it" +
			                       " at the amount kept as opacity.",
				null, Display(Other, "Red damage flash", 2)));
		// Read by CameraShakePatch on each AddShake call. Reduce multiplies strength by
		// ReduceAmount, so the default of 20 leaves 0.2 of the shake.
		CameraShake = Config.Bind(Other, "CameraShake", Mode.Show,
			new ConfigDescription("Camera shake from hits you take, explosions and events." +
			                       " Reduce scales it to the amount kept. The game's own" +
			                       " Settings > Accessibility > Camera Shake turns it off too.",
				null, Display(Other, "Camera shake", 1)));

		// Section: 5. Enemies and bosses. Display order runs down each block: enemies
		// first, then bosses, each group's triggers above its area effects above where its
		// projectiles land and fly.
		EnemyReduceAmountPercent = Config.Bind(Enemies, "ReduceAmount", 20,
			new ConfigDescription("What Reduce keeps of an enemy or boss effect's particles," +
			                       " in percent. These settings use this and the size below" +
			                       " instead of the ones in General.",
				new AcceptableValueRange<int>(5, 90), Display(Enemies, "Enemies: amount kept (%)", 14)));
		EnemyReduceSizePercent = Config.Bind(Enemies, "ReduceSize", 40,
			new ConfigDescription("Size of particles and width of trails in enemy and boss" +
			                       " effects set to Reduce, in percent.",
				new AcceptableValueRange<int>(20, 100), Display(Enemies, "Enemies: particle size (%)", 13)));
		// The Enemy family takes orders 12 down to 7 and the Boss family 6 down to 1, all below
		// the two Enemies amount rows at 14 and 13.
		BindFamily("Enemy", "Enemy", "creatures (not bosses)",
			Fx.EnemyHits, Fx.EnemyGroundDust, Fx.EnemyAttackEffects, Fx.EnemyProjectileImpacts,
			Fx.EnemyAreas, Fx.EnemyProjectileTrails, 12);
		BindFamily("Boss", "Boss", "bosses (Eikthyr to Fader, and any modded boss)",
			Fx.BossHits, Fx.BossGroundDust, Fx.BossAttackEffects, Fx.BossProjectileImpacts,
			Fx.BossAreas, Fx.BossProjectileTrails, 6);

		// Recomputes the masks after any single setting changes, whether in the configuration
		// manager or in code.
		Config.SettingChanged += (_, _) => UpdateMasks();
		// Reload does not raise SettingChanged per entry, so file reloads need this separate hook.
		Config.ConfigReloaded += (_, _) => UpdateMasks();
		// Neither event fires during Bind, so the first masks are built here. This call must
		// follow every BindFx or those entries would be missed.
		UpdateMasks();
		// Writes all new and default entries to the file in one pass.
		Config.Save();
		Config.SaveOnConfigSet = true;

		// Using Guid as the Harmony id lets OnDestroy unpatch only what this plugin applied.
		_harmony = new Harmony(Guid);
		_harmony.PatchAll();
		SetupWatcher();
	}

	// Six rows for one family, in display order from order down.
	private void BindFamily(string prefix, string label, string who,
		Fx hits, Fx dust, Fx attacks, Fx impacts, Fx areas, Fx trails, int order)
	{
		// Keys join the prefix and a suffix, so "Boss" with order 6 yields BossHitEffects at 6
		// down to BossProjectileGlow at 1. All six default to Show.
		BindFx(Enemies, prefix + "HitEffects", hits, Mode.Show, order,
			label + " hits",
			"The blood, spark and impact bursts where " + who + " land hits on you, other" +
			" players and tames.");
		// The orders step down one per row, so each family needs six free order values starting at
		// order.
		BindFx(Enemies, prefix + "GroundDust", dust, Mode.Show, order - 1,
			label + " ground dust",
			"The dust and debris when attacks of " + who + " hit the ground: slams, stomps and charges.");
		BindFx(Enemies, prefix + "AttackEffects", attacks, Mode.Show, order - 2,
			label + " attack and ability effects",
			"The start, swing, cast, breath and burst effects of attacks and abilities of " + who +
			". Many of these warn you of what's coming; try Reduce before Hide.");
		BindFx(Enemies, prefix + "ProjectileImpacts", impacts, Mode.Show, order - 3,
			label + " projectile impacts",
			"The burst where projectiles of " + who + " hit something. Projectiles that leave a" +
			" cloud or area belong to the area setting.");
		BindFx(Enemies, prefix + "Areas", areas, Mode.Show, order - 4,
			label + " area effects",
			"The clouds, pools, blasts and ground effects of area attacks of " + who +
			", and the warning effects before some of them. These still hurt you: hidden," +
			" you can't see where they are.");
		// The key ends in ProjectileGlow, while the General-section counterpart's key is
		// ProjectileTrails.
		BindFx(Enemies, prefix + "ProjectileGlow", trails, Mode.Show, order - 5,
			label + " projectile glow",
			"The particles, trails and glow on flying projectiles of " + who + "; solid models" +
			" stay. Projectiles made only of particles become invisible in flight with Hide," +
			" so you can't dodge them.");
	}

	private void BindFx(string section, string key, Fx fx, Mode defaultValue,
		int order, string name, string description)
	{
		// The shared Modes text is appended, so every effect row explains Show, Reduce and Hide
		// the same way.
		ConfigEntry<Mode> entry = Config.Bind(section, key, defaultValue,
			new ConfigDescription(description + Modes, null, Display(section, name, order)));
		// Registering here is what puts an entry into the masks. Rows bound any other way are
		// ignored by UpdateMasks.
		_fxEntries.Add((entry, fx));
	}

	private void UpdateMasks()
	{
		// Starting from 0 means Show entries and a disabled plugin contribute no bits.
		int hide = 0;
		int reduce = 0;
		if (Enabled.Value)
		{
			foreach ((ConfigEntry<Mode> entry, Fx bit) in _fxEntries)
			{
				// If two entries share a bit and one is Hide while the other is Reduce, that bit
				// ends up in both masks.
				if (entry.Value == Mode.Hide)
					hide |= (int)bit;
				else if (entry.Value == Mode.Reduce)
					reduce |= (int)bit;
			}
		}

		// The masks are replaced whole rather than edited in place, so a bit cleared by switching
		// back to Show disappears.
		HideMask = hide;
		ReduceMask = reduce;
	}

	/// <summary>
	/// Used for the settings without a mask bit; with Enabled off it reports Show whatever the
	/// entry holds.
	/// </summary>
	internal static Mode ModeOf(ConfigEntry<Mode> entry) => Enabled.Value ? entry.Value : Mode.Show;

	/// <summary>
	/// Both switches must be on; Enabled off forces false.
	/// </summary>
	internal static bool IsOn(ConfigEntry<bool> entry) => Enabled.Value && entry.Value;

	private void OnDestroy()
	{
		// The watcher is disposed before unpatching, so no reload runs on a half-torn-down plugin.
		_watcher?.Dispose();
		_harmony?.UnpatchAll(Guid);
	}

	private void SetupWatcher()
	{
		// Watches only this plugin's own config file name inside BepInEx's config folder.
		_watcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath));
		_watcher.Changed += ReloadConfig;
		// Created and Renamed catch saves that replace the file rather than write into it.
		_watcher.Created += ReloadConfig;
		_watcher.Renamed += ReloadConfig;
		// Raise the events on Unity's main thread.
		_watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
		_watcher.EnableRaisingEvents = true;
	}

	private void ReloadConfig(object sender, FileSystemEventArgs e)
	{
		// One save often raises several events. After a reload at 0.0 s, an event at 0.4 s is
		// skipped and one at 1.2 s reloads. A missing file is skipped without touching
		// _lastReload, so the next event can still retry.
		if ((DateTime.Now - _lastReload).TotalSeconds < 1 || !File.Exists(Config.ConfigFilePath))
			return;
		// Set before the reload, so events raised while reading are debounced too.
		_lastReload = DateTime.Now;
		// Don't write the file back while it is being read.
		Config.SaveOnConfigSet = false;
		try
		{
			// Raises ConfigReloaded, which rebuilds the masks.
			Config.Reload();
			Log.LogInfo("Configuration reloaded.");
		}
		catch (Exception ex)
		{
			// Only the message is logged; the entries keep whatever values they already had.
			Log.LogError($"Error reloading configuration: {ex.Message}");
		}
		finally
		{
			// Runs on success and on failure, so later setting changes are saved again.
			Config.SaveOnConfigSet = true;
		}
	}
}
