/*
 * Keeps categories split into three parallel families (player, enemy, boss) and tracks who is
 * acting while the game resolves attacks, hits, area effects and damage. For maps a player-family
 * kind to its counterpart for one side, and Resolve reduces a prefab's stored bits to those of one
 * side. Harmony prefixes set Current from the acting character before the patched methods run and
 * save the previous value, and finalizers restore it, so nested patched calls unwind to the outer
 * side. Current is one static value shared by all callers.
 */
using System;
using System.Linq;

namespace CleanCombat;

/// <summary>
/// Who is attacking, tracked while an attack, hit or spawn resolves, so effects that a
/// shared prefab fires can be filed under whoever fired it.
/// </summary>
internal static class Sources
{
    // Player heritage, then enemy, then boss.
    private static readonly int[] PlayerKinds = { (int)Fx.Hits, (int)Fx.GroundDust, (int)Fx.AttackEffects,
        (int)Fx.ProjectileImpacts, (int)Fx.PlayerAreas, (int)Fx.ProjectileTrails };
    /// <summary>
    /// Must stay the same length and order as PlayerKinds, because For and Resolve pair the three
    /// arrays by index.
    /// </summary>
    private static readonly int[] EnemyKinds = { (int)Fx.EnemyHits, (int)Fx.EnemyGroundDust, (int)Fx.EnemyAttackEffects,
        (int)Fx.EnemyProjectileImpacts, (int)Fx.EnemyAreas, (int)Fx.EnemyProjectileTrails };
    private static readonly int[] BossKinds = { (int)Fx.BossHits, (int)Fx.BossGroundDust, (int)Fx.BossAttackEffects,
        (int)Fx.BossProjectileImpacts, (int)Fx.BossAreas, (int)Fx.BossProjectileTrails };
    /// <summary>
    /// OR of every enemy-family bit; BossFamily below is built the same way.
    /// </summary>
    internal static readonly int EnemyFamily = EnemyKinds.Aggregate(0, (mask, fx) => mask | fx);
    internal static readonly int BossFamily = BossKinds.Aggregate(0, (mask, fx) => mask | fx);

    internal static Source Current;

    /// <summary>Projectile trails from any side.</summary>
    internal static readonly int Trails = (int)(Fx.ProjectileTrails | Fx.EnemyProjectileTrails | Fx.BossProjectileTrails);

    /// <summary>
    /// All eighteen side-specific bits; any other bits pass through Resolve unchanged.
    /// </summary>
    private static readonly int Split = PlayerKinds.Aggregate(0, (mask, fx) => mask | fx)
        | EnemyFamily | BossFamily;

    internal static Source Of(Character? character)
    {
        if (character == null)
        {
            return Source.Unknown;
        }
        // Tamed creatures count as the player's side.
        if (character.IsPlayer() || character.IsTamed())
        {
            return Source.Player;
        }
        return character.IsBoss() ? Source.Boss : Source.Enemy;
    }

    /// <summary>The family a kind of attack files itself under for one side.</summary>
    internal static Fx For(Fx playerKind, Source source)
    {
        // Kinds outside PlayerKinds, such as Death, come back unchanged for every side. Unknown
        // falls to the default arm and gets the player kind.
        int index = Array.IndexOf(PlayerKinds, (int)playerKind);
        if (index < 0)
        {
            return playerKind;
        }
        return source switch
        {
            Source.Boss => (Fx)BossKinds[index],
            Source.Enemy => (Fx)EnemyKinds[index],
            _ => (Fx)PlayerKinds[index],
        };
    }

    /// <summary>Turns the split categories a prefab holds into the ones its source enables.</summary>
    internal static int Resolve(int groups, Source source)
    {
        // Nothing split means nothing to resolve.
        if ((groups & Split) == 0)
        {
            return groups;
        }

        // Keeps the bits that are not side-specific. For example, EnemyHits|BossHits|Death with
        // source Player becomes Death|Hits.
        int resolved = groups & ~Split;
        for (int i = 0; i < PlayerKinds.Length; i++)
        {
            int player = groups & PlayerKinds[i];
            int enemy = groups & EnemyKinds[i];
            int boss = groups & BossKinds[i];
            if ((player | enemy | boss) == 0)
            {
                continue;
            }
            switch (source)
            {
                case Source.Player: resolved |= PlayerKinds[i]; break;
                case Source.Enemy: resolved |= EnemyKinds[i]; break;
                case Source.Boss: resolved |= BossKinds[i]; break;
                // Unknown keeps just one held bit per kind, preferring player, then enemy, then
                // boss; with enemy and boss hits held, only EnemyHits survives.
                default: resolved |= player != 0 ? player : enemy != 0 ? enemy : boss; break;
            }
        }
        return resolved;
    }
}

/// <summary>
/// Attributes what an attack fires, to whoever fires it: player heritage, enemy, or
/// boss.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class AttackSourcePatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] { "DoMeleeAttack", "DoAreaAttack", "DoNonAttack", "Update", "OnTrailStart",
            "ProjectileAttackTriggered", "FireProjectileBurst" }
            .Select(name => HarmonyLib.AccessTools.Method(typeof(Attack), name));

    /// <summary>
    /// The previous side goes into __state, and the attack's character decides the side for the
    /// duration of the call.
    /// </summary>
    private static void Prefix(Humanoid? ___m_character, out Source __state)
    {
        __state = Sources.Current;
        Sources.Current = Sources.Of(___m_character);
    }

    /// <summary>
    /// Finalizers run even when the method throws, so Current is always put back.
    /// </summary>
    private static void Finalizer(Source __state) => Sources.Current = __state;
}

[HarmonyLib.HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class ProjectileSourcePatch
{
    private static void Prefix(Character? ___m_owner, out Source __state)
    {
        __state = Sources.Current;
        // A projectile's owner decides the side for its hit handling.
        Sources.Current = Sources.Of(___m_owner);
    }

    private static void Finalizer(Source __state) => Sources.Current = __state;
}

[HarmonyLib.HarmonyPatch]
internal static class AoeSourcePatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        new[] { "Initiate", "OnHit", "CustomFixedUpdate" }
            .Select(name => HarmonyLib.AccessTools.Method(typeof(Aoe), name));

    private static void Prefix(Character? ___m_owner, out Source __state)
    {
        __state = Sources.Current;
        Sources.Current = Sources.Of(___m_owner);
    }

    private static void Finalizer(Source __state) => Sources.Current = __state;
}

/// <summary>
/// Attributes what a status effect fires, to whoever made the attack that applied it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class DamageSourcePatch
{
    /// <summary>
    /// The side comes from the hit's attacker, so a status applied by the damage is filed under
    /// that side; a null hit gives Unknown.
    /// </summary>
    private static void Prefix(HitData? hit, out Source __state)
    {
        __state = Sources.Current;
        Sources.Current = Sources.Of(hit?.GetAttacker());
    }

    private static void Finalizer(Source __state) => Sources.Current = __state;
}
