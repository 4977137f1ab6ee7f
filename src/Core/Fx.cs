using System;

namespace CleanCombat;

/// <summary>
/// The groups an effect prefab is sorted into. The player's kinds, then the enemies' and
/// the bosses', follow <see cref="Sources"/>; the status effects are the lowest five bits.
/// </summary>
[Flags]
internal enum Fx
{
    None = 0,
    Fire = 1,
    Poison = 2,
    Frost = 4,
    Lightning = 8,
    Spirit = 16,
    Hits = 32,
    GroundDust = 64,
    AttackEffects = 128,
    ProjectileImpacts = 256,
    PlayerAreas = 512,
    ProjectileTrails = 1024,
    EnemyHits = 2048,
    EnemyGroundDust = 4096,
    EnemyAttackEffects = 8192,
    EnemyProjectileImpacts = 16384,
    EnemyAreas = 32768,
    EnemyProjectileTrails = 65536,
    BossHits = 131072,
    BossGroundDust = 262144,
    BossAttackEffects = 524288,
    BossProjectileImpacts = 1048576,
    BossAreas = 2097152,
    BossProjectileTrails = 4194304,
    Death = 8388608,
    Adrenaline = 16777216,
    BlockParryDodge = 33554432,
}
