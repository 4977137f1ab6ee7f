/*
 * Sorts the game's effect prefabs into category bits so that they can later be looked up by prefab
 * or by prefab hash. Build clears the tables, then fills them in passes: status effects, items
 * (each given a side from recipes or creature gear), characters and ragdolls, and last any spawner
 * no earlier pass reached. Every tag goes through Add, which ORs a category bit into both lookup
 * tables, so a prefab reached several ways keeps all its categories. Walk follows projectiles,
 * areas and spawn abilities recursively, with Walked stopping repeats per prefab and side. MaskOf
 * returns 0 for anything never tagged, including everything when Build found no scene or database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CleanCombat;

/// <summary>
/// Sorts every effect prefab the game has into one or more <see cref="Fx"/> categories,
/// and answers the only question the rest of the mod asks: which categories does this
/// prefab belong to?
/// </summary>
internal static class Registry
{
    /// <summary>
    /// Category bits per prefab object; bits are only ever ORed in, and are cleared only by Build.
    /// </summary>
    private static readonly Dictionary<GameObject, int> ByPrefab = new();
    /// <summary>
    /// The same masks keyed by the scene's prefab hash, for callers that hold only a hash; prefabs
    /// sharing a hash share one mask here.
    /// </summary>
    private static readonly Dictionary<int, int> ByHash = new();
    /// <summary>
    /// Pairs of prefab and side already walked. This stops cycles, and it lets one prefab be walked
    /// once per side so it gains each side's categories.
    /// </summary>
    private static readonly HashSet<(GameObject, Source)> Walked = new();

    /// <summary>
    /// Set by Build and read by Add through the null-forgiving operator, so Add may only run after
    /// Build has found a scene.
    /// </summary>
    private static ZNetScene? _scene;

    // Prefabs with these components are whole objects, never tagged as effects.
    private static readonly Type[] Bodies =
    {
        typeof(Character), typeof(Ragdoll), typeof(ItemDrop), typeof(Piece),
        typeof(Destructible), typeof(MineRock), typeof(MineRock5), typeof(TreeBase),
        typeof(TreeLog), typeof(Pickable), typeof(Container),
    };

    /// <summary>Categories recorded for a prefab.</summary>
    internal static int MaskOf(GameObject? prefab) =>
        prefab != null && ByPrefab.TryGetValue(prefab, out int mask) ? mask : 0;

    /// <summary>Categories recorded for a prefab hash.</summary>
    internal static int MaskOf(int prefabHash) =>
        ByHash.TryGetValue(prefabHash, out int mask) ? mask : 0;

    /// <summary>
    /// Clearing first lets Build be called again, rebuilding all tables from scratch rather than
    /// adding to stale masks.
    /// </summary>
    internal static void Build()
    {
        ByPrefab.Clear();
        ByHash.Clear();
        Walked.Clear();

        _scene = ZNetScene.instance;
        ObjectDB? db = ObjectDB.instance;
        // With either source missing the tables stay empty, so MaskOf answers 0 for everything.
        if (_scene == null || db == null)
        {
            Plugin.Log.LogWarning("ZNetScene or ObjectDB missing; no effects will be changed.");
            return;
        }

        // StatusGroup picks the category; effects it maps to None are skipped inside AddStatus.
        foreach (StatusEffect se in db.m_StatusEffects)
        {
            AddStatus(se, StatusGroup(se));
        }

        // Items a recipe makes are the player's.
        HashSet<string> player = new(
            db.m_recipes.Where(recipe => recipe != null && recipe.m_item != null)
                .Select(recipe => recipe.m_item.gameObject.name));

        // Items carried by creatures take their side; everything else counts as an enemy's.
        Dictionary<string, Source> creature = CreatureItems();

        // Database items and scene prefabs overlap, so Distinct keeps one pass per prefab;
        // anything without an ItemDrop or shared data is skipped.
        foreach (GameObject prefab in db.m_items.Concat(_scene.m_prefabs).Where(prefab => prefab != null).Distinct())
        {
            if (!prefab.TryGetComponent(out ItemDrop drop) || drop.m_itemData?.m_shared is null)
            {
                continue;
            }

            // Precedence is recipe first, then creature gear, then Enemy. For example, an item
            // that a recipe makes and a boss also carries is filed as Player.
            Source source = player.Contains(prefab.name) ? Source.Player
                : creature.TryGetValue(prefab.name, out Source known) ? known : Source.Enemy;
            AddItem(drop.m_itemData.m_shared, source);
        }

        foreach (GameObject prefab in _scene.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            if (prefab.TryGetComponent(out Character character))
            {
                AddCharacter(character);
            }

            if (prefab.TryGetComponent(out Ragdoll ragdoll))
            {
                // A ragdoll's removal effects count as death visuals whoever died.
                AddEffects(ragdoll.m_removeEffect, Fx.Death);
            }
        }

        // Spawners that no item or character reached are filed as an enemy's.
        foreach (GameObject prefab in _scene.m_prefabs)
        {
            // WalkedAtAll checks all three sides, so a spawner already reached under any side
            // keeps only that side and is not also filed as an enemy's.
            if (prefab != null && IsSpawner(prefab) && !WalkedAtAll(prefab))
            {
                Walk(prefab, Source.Enemy, 0);
            }
        }

        // A prefab in several categories is counted under each one, so these counts can add up to
        // more than the total logged after them.
        string summary = string.Join(", ", Enum.GetValues(typeof(Fx)).Cast<Fx>()
            .Where(fx => fx != Fx.None)
            .Select(fx => $"{fx} {ByPrefab.Count(pair => (pair.Value & (int)fx) != 0)}"));
        Plugin.Log.LogInfo($"Sorted {ByPrefab.Count} effect prefabs: {summary}.");
    }

    /// <summary>Maps each item a non-player humanoid can carry to that humanoid's side, boss gear ruling.</summary>
    private static Dictionary<string, Source> CreatureItems()
    {
        Dictionary<string, Source> gear = new();
        // Players are skipped so that their equipment never sets a side here; only other humanoids
        // contribute.
        foreach (GameObject prefab in _scene!.m_prefabs)
        {
            if (prefab == null || !prefab.TryGetComponent(out Humanoid humanoid) || humanoid is Player)
            {
                continue;
            }

            Source side = humanoid.IsBoss() ? Source.Boss : Source.Enemy;
            // Collects the default items, the random weapon, armor and shield arrays, each random
            // set's items, and an array built from the random items' prefabs; null arrays are
            // skipped below.
            IEnumerable<GameObject[]?> candidates = new[] { humanoid.m_defaultItems, humanoid.m_randomWeapon,
                humanoid.m_randomArmor, humanoid.m_randomShield }
                .Concat(humanoid.m_randomSets?.Select(set => set?.m_items) ?? Enumerable.Empty<GameObject[]>())
                .Append(humanoid.m_randomItems?.Select(random => random?.m_prefab).ToArray());
            foreach (GameObject?[]? set in candidates)
            {
                if (set is null)
                {
                    continue;
                }

                foreach (GameObject? item in set)
                {
                    // Boss gear wins over the same item carried by a lesser creature.
                    if (item != null && (side == Source.Boss || !gear.ContainsKey(item.name)))
                    {
                        // If an enemy records an item first and a boss later carries it, the entry
                        // becomes Boss. If the boss comes first, the enemy is skipped because the
                        // key already exists. Between two non-boss creatures, the first one seen
                        // keeps the item.
                        gear[item.name] = side;
                    }
                }
            }
        }
        return gear;
    }

    /// <summary>The category a status effect's visuals belong to.</summary>
    internal static Fx StatusGroup(StatusEffect? se)
    {
        if (se == null)
        {
            return Fx.None;
        }

        // The name hash is compared with the five known status hashes in turn; any other status
        // yields None.
        int name = se.NameHash();
        if (name == SEMan.s_statusEffectBurning)
        {
            return Fx.Fire;
        }
        if (name == SEMan.s_statusEffectPoison)
        {
            return Fx.Poison;
        }
        if (name == SEMan.s_statusEffectFrost)
        {
            return Fx.Frost;
        }
        if (name == SEMan.s_statusEffectLightning)
        {
            return Fx.Lightning;
        }
        return name == SEMan.s_statusEffectSpirit ? Fx.Spirit : Fx.None;
    }

    private static void AddStatus(StatusEffect? se, Fx fx)
    {
        if (se == null || fx == Fx.None)
        {
            return;
        }

        // Start and stop effects apply to every status; the switch adds the tick effect only for
        // the three subtypes that carry one.
        AddEffects(se.m_startEffects, fx);
        AddEffects(se.m_stopEffects, fx);
        switch (se)
        {
            case SE_Burning burning:
                AddEffects(burning.m_tickEffect, fx);
                break;
            case SE_Poison poison:
                AddEffects(poison.m_tickEffect, fx);
                break;
            case SE_Stats stats:
                AddEffects(stats.m_tickEffect, fx);
                break;
        }
    }

    private static void AddItem(ItemDrop.ItemData.SharedData shared, Source source)
    {
        // Hit and terrain effects take the side's own category through Sources.For, while block
        // effects share one category for all sides.
        AddAttackEffects(shared.m_hitEffect, Sources.For(Fx.Hits, source), source);
        AddAttackEffects(shared.m_hitTerrainEffect, Sources.For(Fx.GroundDust, source), source);
        AddEffects(shared.m_blockEffect, Fx.BlockParryDodge);
        AddEffects(shared.m_blockChargeEffects, Fx.BlockParryDodge);

        // What the item fires when used.
        Fx attacks = Sources.For(Fx.AttackEffects, source);
        AddAttackEffects(shared.m_startEffect, attacks, source);
        AddAttackEffects(shared.m_holdStartEffect, attacks, source);
        AddAttackEffects(shared.m_triggerEffect, attacks, source);
        AddAttackEffects(shared.m_trailStartEffect, attacks, source);

        AddAttack(shared.m_attack, source);
        AddAttack(shared.m_secondaryAttack, source);
        // Objects spawned on hit are walked under the item's side, so their effects are filed as
        // that side's.
        Walk(shared.m_spawnOnHit, source);
        Walk(shared.m_spawnOnHitTerrain, source);
        // The adrenaline and perfect-block statuses are tagged by their role, not by StatusGroup.
        AddStatus(shared.m_fullAdrenalineSE, Fx.Adrenaline);
        AddStatus(shared.m_perfectBlockStatusEffect, Fx.BlockParryDodge);
    }

    private static void AddAttack(Attack? attack, Source source)
    {
        if (attack is null)
        {
            return;
        }

        // Mirrors AddItem for the attack's own lists, and adds burst effects and the projectile
        // and spawn-on-trigger prefabs to walk.
        AddAttackEffects(attack.m_hitEffect, Sources.For(Fx.Hits, source), source);
        AddAttackEffects(attack.m_hitTerrainEffect, Sources.For(Fx.GroundDust, source), source);
        Fx attacks = Sources.For(Fx.AttackEffects, source);
        AddAttackEffects(attack.m_startEffect, attacks, source);
        AddAttackEffects(attack.m_triggerEffect, attacks, source);
        AddAttackEffects(attack.m_trailStartEffect, attacks, source);
        AddAttackEffects(attack.m_burstEffect, attacks, source);
        Walk(attack.m_attackProjectile, source);
        Walk(attack.m_spawnOnTrigger, source);
        Walk(attack.m_spawnOnHit, source);
    }

    private static void AddCharacter(Character character)
    {
        // Hit effects play on whoever is struck, so a player's belong to the enemies and
        // bosses striking it, and a creature's to the player.
        Fx hitKind = character is Player
            ? Sources.For(Fx.Hits, Source.Enemy) | Sources.For(Fx.Hits, Source.Boss)
            : Fx.Hits;
        AddEffects(character.m_hitEffects, hitKind);
        AddEffects(character.m_critHitEffects, hitKind);
        AddEffects(character.m_backstabHitEffects, hitKind);
        // The side only matters for spawners inside the death list, which are walked under it; the
        // Death tag itself is the same for every side.
        Source self = character is Player ? Source.Player
            : character.IsBoss() ? Source.Boss : Source.Enemy;
        AddAttackEffects(character.m_deathEffects, Fx.Death, self);
        if (character is Humanoid humanoid)
        {
            AddEffects(humanoid.m_perfectBlockEffect, Fx.BlockParryDodge);
        }
        if (character is Player player)
        {
            AddEffects(player.m_dodgeEffects, Fx.BlockParryDodge);
            AddEffects(player.m_perfectDodgeEffects, Fx.BlockParryDodge);
            AddEffects(player.m_adrenalinePopEffects, Fx.Adrenaline);
        }
    }

    /// <summary>Files a spawner's spawns under its own side; a prefab reached from several keeps each side.</summary>
    private static void Walk(GameObject? prefab, Source source, int depth = 0)
    {
        // Stops on null, beyond depth 5 (six levels, 0 to 5), or when this prefab and side were
        // already walked. Depth restarts at 0 when a spawner is reached through an effect list,
        // but Walked still prevents repeats.
        if (prefab == null || depth > 5 || !Walked.Add((prefab, source)))
        {
            return;
        }

        Fx area = Sources.For(Fx.PlayerAreas, source);

        if (prefab.TryGetComponent(out Projectile projectile))
        {
            // A projectile that spawns something on hit counts its impacts as area effects.
            bool landing = projectile.m_spawnOnHit != null
                || (projectile.m_randomSpawnOnHit?.Count ?? 0) > 0;
            // For example, an enemy projectile with a spawn-on-hit prefab files its impacts under
            // the enemy area category instead of enemy projectile impacts.
            Fx impacts = landing ? area : Sources.For(Fx.ProjectileImpacts, source);
            AddAttackEffects(projectile.m_hitEffects, impacts, source);
            AddAttackEffects(projectile.m_hitWaterEffects, impacts, source);
            AddAttackEffects(projectile.m_spawnOnHitEffects, impacts, source);
            if (!IsBody(prefab))
            {
                // The projectile prefab itself is tagged as a trail unless it is a whole object
                // such as a creature or item.
                Add(prefab, Sources.For(Fx.ProjectileTrails, source));
            }
            Walk(projectile.m_spawnOnHit, source, depth + 1);
            if (projectile.m_randomSpawnOnHit is not null)
            {
                foreach (GameObject? random in projectile.m_randomSpawnOnHit)
                {
                    Walk(random, source, depth + 1);
                }
            }
        }

        // These component checks are not exclusive, so a prefab holding both a projectile and an
        // area gets both sets of tags.
        if (prefab.TryGetComponent(out Aoe aoe))
        {
            if (!IsBody(prefab))
            {
                Add(prefab, area);
            }
            AddAttackEffects(aoe.m_hitEffects, area, source);
            AddAttackEffects(aoe.m_initiateEffect, area, source);
            AddAttackEffects(aoe.m_chainEffects, area, source);
            Walk(aoe.m_spawnOnHitTerrain, source, depth + 1);
        }

        if (prefab.TryGetComponent(out SpawnAbility spawner))
        {
            // Spawn abilities do not tag their own prefab; only their effect lists and what they
            // spawn are filed.
            AddAttackEffects(spawner.m_spawnEffects, area, source);
            AddAttackEffects(spawner.m_preSpawnEffects, area, source);
            Walk(spawner.m_aoePrefab, source, depth + 1);
            if (spawner.m_spawnPrefab is not null)
            {
                foreach (GameObject? child in spawner.m_spawnPrefab)
                {
                    Walk(child, source, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// True if the prefab was walked under any of the three sides Build and Walk use.
    /// </summary>
    private static bool WalkedAtAll(GameObject prefab) =>
        Walked.Contains((prefab, Source.Player)) || Walked.Contains((prefab, Source.Enemy))
        || Walked.Contains((prefab, Source.Boss));

    /// <summary>Tags a list, walking any spawner it holds under the attacker's side.</summary>
    private static void AddAttackEffects(EffectList? list, Fx fx, Source source)
    {
        // A null list or a null prefab array adds nothing.
        if (list?.m_effectPrefabs is null)
        {
            return;
        }

        foreach (EffectList.EffectData data in list.m_effectPrefabs)
        {
            GameObject? prefab = data?.m_prefab;
            if (prefab == null)
            {
                continue;
            }

            // A spawner in a list is walked instead of being tagged directly, so its category
            // comes from its components (trail, area) under the attacker's side.
            if (IsSpawner(prefab))
            {
                Walk(prefab, source);
                continue;
            }
            if (IsBody(prefab))
            {
                continue;
            }
            Add(prefab, fx);
        }
    }

    /// <summary>
    /// Tags a list with a category that does not depend on who caused the effect.
    /// </summary>
    private static void AddEffects(EffectList? list, Fx fx)
    {
        if (list?.m_effectPrefabs is null)
        {
            return;
        }

        foreach (EffectList.EffectData data in list.m_effectPrefabs)
        {
            GameObject? prefab = data?.m_prefab;
            if (prefab != null && !IsBody(prefab))
            {
                Add(prefab, fx);
            }
        }
    }

    /// <summary>
    /// TryGetValue leaves the value at 0 when the key is missing, so the first tag starts from an
    /// empty mask.
    /// </summary>
    private static void Add(GameObject prefab, Fx fx)
    {
        ByPrefab.TryGetValue(prefab, out int mask);
        ByPrefab[prefab] = mask | (int)fx;

        int hash = _scene!.GetPrefabHash(prefab);
        ByHash.TryGetValue(hash, out int hashed);
        ByHash[hash] = hashed | (int)fx;
    }

    /// <summary>Projectiles, areas and spawn abilities carry effects of their own.</summary>
    private static bool IsSpawner(GameObject prefab) =>
        prefab.GetComponent<Projectile>() != null || prefab.GetComponent<Aoe>() != null
        || prefab.GetComponent<SpawnAbility>() != null;

    /// <summary>
    /// True when the prefab has any component from Bodies.
    /// </summary>
    private static bool IsBody(GameObject prefab) => Bodies.Any(type => prefab.GetComponent(type) != null);
}
