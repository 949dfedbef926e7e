// Stand-in for the Artisan_Mastery plug-in: the cannon on a ship, which fires its cannonballs and
// bombs, and the bomb's blast.
using UnityEngine;

namespace Artisan_Mastery;

public class CannonFireRoot : MonoBehaviour
{
    /// <summary>The ship that carries the cannon.</summary>
    private ZNetView _hostNview = null!;

    private void Awake() => _hostNview = transform.parent.GetComponentInParent<ZNetView>();

    /// <summary>On the ship's owner, fires the projectile prefab of that name along the cannon.</summary>
    public void SpawnProjectileServer(string prefabName)
    {
        if (!_hostNview.IsOwner()) return;
        bool bomb = prefabName == "projectile_cannonball_bomb_DO";
        Projectile projectile = ZNetScene.Spawn(prefabName + "(Clone)", transform.position).AddComponent<Projectile>();
        projectile.m_damage = bomb ? new() { m_blunt = 40f, m_fire = 40f } : new() { m_blunt = 60f, m_pierce = 20f };
        projectile.m_aoe = 2f;
        projectile.m_attackForce = 30f;
        if (bomb) projectile.m_spawnOnHit = Blast;
        projectile.Setup(transform.forward * 20f);
    }

    private static void Blast(Vector3 position) => ZNetScene.Spawn("aoe_cannonball_bomb_DO(Clone)", position)
        .AddComponent<Aoe>().m_damage = new() { m_blunt = 50f, m_fire = 50f };
}
