namespace CleanCombat;

/// <summary>The side that fired an effect; Unknown while no attack, hit or spawn resolves.</summary>
internal enum Source
{
    Unknown,
    Player,
    Enemy,
    Boss,
}
