// Stand-in for the game that the plug-in patches: its hits, creatures, network objects, projectiles
// and area blasts, each plain, with the rules and the IL shape that the plug-in's patches look for.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType { Undefined, Impact }

    public struct DamageTypes
    {
        public float m_blunt, m_pierce, m_fire;

        public readonly float GetTotalDamage() => m_blunt + m_pierce + m_fire;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point, m_dir;
    public Collider? m_hitCollider;
    public float m_pushForce, m_backstabBonus = 1f, m_radius;
    public bool m_ranged;
    public int m_variant;
    public ZDOID m_attacker;

    public void SetAttacker(Character? attacker) => m_attacker = attacker is null ? ZDOID.None : attacker.GetZDOID();
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_boss, m_tamed, m_staggering;
    /// <summary>Fire damage taken over time by burning, moved out of the hits.</summary>
    public float m_burning;
    /// <summary>The last hit received, after the owner's changes: its damage, push and direction.</summary>
    public HitData? m_lastHit;
    private float? health;

    public float GetHealth() => health ?? m_health;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => this.health = health;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsPlayer() => this is Player;
    public bool IsStaggering() => m_staggering;
    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();
    public Vector3 GetCenterPoint() => transform.position;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>The hit travels to the owner of the creature, here the same process.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner()) return;
        // A staggered creature takes double damage; armour grows with the world level.
        if (IsStaggering()) hit.m_damage.Modify(2f);
        hit.m_damage.Modify(1f / (1f + Game.m_worldLevel * 0.5f));
        // Fire is dealt over time by burning, so it leaves the hit.
        m_burning += hit.m_damage.m_fire;
        hit.m_damage.m_fire = 0f;
        m_lastHit = hit;
        ApplyDamage(hit);
    }

    private void ApplyDamage(HitData hit)
    {
        float damage = hit.m_damage.GetTotalDamage() * Game.instance.GetDifficultyDamageScaleEnemy(transform.position)
            * Game.m_playerDamageRate;
        SetHealth(GetHealth() - damage);
    }
}

public class Player : Character;

public class Game
{
    public static Game instance = new();
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;
    /// <summary>The difficulty scale of enemies near players; 1 for a lone player.</summary>
    public float m_difficultyScale = 1f;

    public float GetDifficultyDamageScaleEnemy(Vector3 position) => m_difficultyScale;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    public Vector3 m_position;
    private readonly Dictionary<KeyValuePair<int, int>, ZDOID> ids = [];

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new((name + "_u").GetHashCode(), (name + "_i").GetHashCode());

    public void Set(KeyValuePair<int, int> hash, ZDOID id) => ids[hash] = id;
    public ZDOID GetZDOID(KeyValuePair<int, int> hash) => ids.GetValueOrDefault(hash);
    public void SetPosition(Vector3 position) => m_position = position;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This process's peer; a ZDO owned by another peer is not ours to change.</summary>
    public const long LocalPeer = 1L;
    private static uint lastID;
    private ZDO? m_zdo;

    private void Awake() => m_zdo = new ZDO
        { m_uid = new ZDOID(LocalPeer, ++lastID), m_owner = LocalPeer, m_position = transform.position };

    public bool IsValid() => m_zdo is not null;
    public ZDO GetZDO() => m_zdo!;
    public bool IsOwner() => m_zdo?.m_owner == LocalPeer;
}

/// <summary>Spawns a networked object as the game's prefabs are laid out: a ZNetView, and on a
/// layer a collider.</summary>
public static class ZNetScene
{
    public static GameObject Spawn(string name, Vector3 position, string? layer = null, Transform? parent = null)
    {
        GameObject spawned = new(name);
        spawned.transform.position = position;
        spawned.transform.parent = parent!;
        spawned.AddComponent<ZNetView>();
        if (layer is null) return spawned;
        spawned.layer = LayerMask.NameToLayer(layer);
        spawned.AddComponent<Collider>();
        return spawned;
    }
}

/// <summary>A piece or prop with health: ship parts, rocks.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe, m_attackForce;
    public int m_hitVariant;
    /// <summary>Spawns what the shot leaves where it stops, such as a blast.</summary>
    public Action<Vector3>? m_spawnOnHit;
    private Vector3 m_vel;

    public void Setup(Vector3 velocity)
    {
        m_vel = velocity;
        transform.forward = velocity.normalized;
    }

    /// <summary>The shot flies on until it touches a collider.</summary>
    private void FixedUpdate()
    {
        transform.position += m_vel * Time.fixedDeltaTime;
        Collider[] touched = new Collider[1];
        if (Physics.OverlapSphereNonAlloc(transform.position, 0.5f, touched, ~0, QueryTriggerInteraction.Ignore) > 0)
            OnHit(touched[0], touched[0].transform.position);
    }

    private void OnHit(Collider collider, Vector3 hitPoint)
    {
        bool hitCharacter = false, didDamage = false;
        DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        m_spawnOnHit?.Invoke(transform.position);
        Destroy(gameObject);
    }

    private void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        Collider[] found = new Collider[64];
        int count = Physics.OverlapSphereNonAlloc(hitPoint, m_aoe, found, ~0, QueryTriggerInteraction.UseGlobal);
        HashSet<GameObject> done = [];
        for (int i = 0; i < count; i++)
        {
            GameObject target = FindHitObject(found[i]);
            if (!done.Add(target) || target.GetComponent<IDestructible>() is not IDestructible destructible) continue;
            destructible.Damage(new HitData { m_damage = m_damage, m_hitType = HitData.HitType.Impact, m_point = hitPoint,
                m_dir = transform.forward, m_pushForce = m_attackForce, m_ranged = true, m_variant = m_hitVariant });
            hitCharacter |= destructible is Character;
            didDamage = true;
        }
    }

    public static GameObject FindHitObject(Collider collider) =>
        collider.GetComponentInParent<IDestructible>() is Component owner ? owner.gameObject : collider.gameObject;
}

/// <summary>An area blast: on its first step it hits each object within m_radius once, then goes.</summary>
public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    private ZNetView m_nview = null!;
    private readonly HashSet<GameObject> m_hitList = [];

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void FixedUpdate()
    {
        Collider[] found = new Collider[64];
        int count = m_nview.IsOwner() ? Physics.OverlapSphereNonAlloc(transform.position, m_radius, found, ~0,
            QueryTriggerInteraction.UseGlobal) : 0;
        for (int i = 0; i < count; i++) OnHit(found[i], found[i].transform.position);
        Destroy(gameObject);
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject target = Projectile.FindHitObject(collider);
        if (!m_hitList.Add(target) || target.GetComponent<IDestructible>() is not IDestructible destructible) return false;
        destructible.Damage(new HitData { m_damage = m_damage, m_hitType = HitData.HitType.Impact, m_point = hitPoint,
            m_dir = (hitPoint - transform.position).normalized, m_hitCollider = collider });
        return true;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name[..clone];
    }
}
