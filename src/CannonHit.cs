namespace MinoNex;

/// <summary>
/// The kinds of cannon hit, carried in HitData.m_hitType. They are numbered above every hit type
/// that the game uses, so an ordinary hit is never taken for a cannon hit.
/// </summary>
internal enum CannonHit
{
    None = 0,
    Stone = 100,
    Grausten,
    Iron,
    Blackmetal,
    BombImpact,
    BombDirectBlast,
    BombAreaBlast
}
