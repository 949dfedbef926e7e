/*
 * Turns cannonball and bomb hits into marked hits that the damage side converts into health-based
 * damage. A ship-side spawn records the firing ship in a thread-static value, which projectile
 * setup copies onto cannonballs; the projectile hit method then exposes an Impact for its duration
 * and restores the previous one afterwards, so nested calls unwind. During the area step native
 * damage is filtered, and a postfix sends one direct hit plus falloff splash to hostile characters
 * within the kind's radius. Bombs skip that splash: their blast is moved to the impact point,
 * remembers the character struck directly, and marks each hit as direct or area blast before it
 * lands.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Pool;

namespace MinoNex;

internal static class CannonImpact
{
    /// <summary>
    /// Takes the place of the Damage call in DoAOE, with the projectile loaded from argument 0. For
    /// the current cannon shot it drops native damage on hostiles, whose damage comes from Send,
    /// and, except for bombs, on players and tamed creatures; any part whose parent chain holds the
    /// firing ship's network object is skipped as well.
    /// </summary>
    private static void NativeProjectileDamage(IDestructible target, HitData hit, Projectile projectile)
    {
        Impact impact = current;
        if (impact.Source == projectile)
        {
            if (target is Character original)
            {
                if (CannonBalance.IsHostile(original) || impact.Kind != CannonHit.BombImpact
                    && (original.IsPlayer() || original.IsTamed())) return;
            }
            else if (impact.Ship != ZDOID.None && target is Component mounted)
            {
                for (Transform parent = mounted.transform; parent; parent = parent.parent)
                    if (parent.TryGetComponent<ZNetView>(out ZNetView view) && view.IsValid()
                        && view.GetZDO().m_uid == impact.Ship) return;
            }
        }
        target.Damage(hit);
    }

    /// <summary>
    /// Geometry is 1 for a direct hit or the splash fraction otherwise; zero or less sends nothing.
    /// </summary>
    private static void Send(Impact contact, Character target, bool direct, float geometry)
    {
        if (geometry <= 0f) return;
        // Push is horizontal: along the shot's flight for the struck target, outward from the
        // impact point for splash targets.
        Vector3 away = direct ? contact.Source.transform.forward
            : target.GetCenterPoint() - contact.Point;
        away.y = 0f;
        HitData hit = new()
        {
            m_point = direct ? contact.Point : target.GetCenterPoint(),
            m_dir = away.normalized,
            m_hitCollider = direct ? contact.Collider : null,
            m_pushForce = contact.Source.m_attackForce,
            m_ranged = true,
            m_variant = contact.Source.m_hitVariant
        };
        Mark(hit, contact.Kind, geometry);
        target.Damage(hit);
    }

    /// <summary>
    /// Runs just before the blast damages a target; for a hostile character the hit is a direct
    /// blast when the target matches the one stored on the blast's ZDO, otherwise an area blast
    /// scaled by distance against the blast's radius.
    /// </summary>
    private static HitData PrepareBlast(IDestructible target, HitData hit, Aoe area)
    {
        if (target is Character enemy && CannonBalance.IsBombBlast(area) && CannonBalance.IsHostile(enemy))
        {
            bool isDirect = area.GetComponentInParent<ZNetView>().GetZDO()
                .GetZDOID(BlastDirectTarget) == enemy.GetZDOID();
            Mark(hit, isDirect ? CannonHit.BombDirectBlast : CannonHit.BombAreaBlast,
                isDirect ? 1f : CannonBalance.Splash(area.transform.position, enemy, area.m_radius));
            hit.m_hitCollider = null;
        }
        return hit;
    }

    /// <summary>
    /// Damage is zeroed and the geometry factor parked in m_radius; the damage-RPC prefix reads it
    /// back and fills in the amount on the target's owner.
    /// </summary>
    private static void Mark(HitData hit, CannonHit kind, float geometry)
    {
        hit.m_damage = default;
        hit.m_hitType = (HitData.HitType)kind;
        hit.m_radius = geometry;
        hit.m_backstabBonus = 1f;
        hit.SetAttacker(null);
    }

    /// <summary>
    /// ZDO field keys for the ship that fired a ball and the character a bomb struck directly.
    /// </summary>
    private static readonly KeyValuePair<int, int> FiringShip = ZDO.GetHashZDOID("calvetro.cannons.ship");
    private static readonly KeyValuePair<int, int> BlastDirectTarget = ZDO.GetHashZDOID("calvetro.cannons.blastTarget");
    private static readonly int CharacterLayers = LayerMask.GetMask("character", "character_net",
        "character_ghost", "character_noenv", "hitbox");
    private static readonly MethodInfo DamageCall = AccessTools.DeclaredMethod(typeof(IDestructible), nameof(IDestructible.Damage));
    [System.ThreadStatic] private static ZDOID spawningShip;
    [System.ThreadStatic] private static Impact current;
    [System.ThreadStatic] private static Collider[] nearby;

    /// <summary>
    /// Direct is null when no collider was reported or it belongs to no character; Ship is None for
    /// bombs.
    /// </summary>
    private readonly struct Impact(Projectile source, CannonHit kind, Collider collider, Vector3 point)
    {
        internal readonly Projectile Source = source;
        internal readonly CannonHit Kind = kind;
        internal readonly Collider Collider = collider;
        internal readonly Character? Direct = collider ? Projectile.FindHitObject(collider).GetComponent<Character>() : null;
        internal readonly Vector3 Point = point;
        internal readonly ZDOID Ship = kind == CannonHit.BombImpact ? ZDOID.None
            : source.GetComponent<ZNetView>().GetZDO().GetZDOID(FiringShip);
    }

    [HarmonyPatch]
    private static class ArtisanSpawn
    {
        private static MethodBase? TargetMethod() =>
            AccessTools.DeclaredMethod(AccessTools.TypeByName("Artisan_Mastery.CannonFireRoot"),
                "SpawnProjectileServer");

        /// <summary>
        /// The previous value is saved and put back by the finalizer, which runs even if spawning
        /// throws.
        /// </summary>
        private static void Prefix(ZNetView ____hostNview, out ZDOID __state)
        {
            __state = spawningShip;
            spawningShip = ____hostNview.GetZDO().m_uid;
        }

        private static void Finalizer(ZDOID __state) => spawningShip = __state;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ProjectileSetup
    {
        private static void Postfix(Projectile __instance)
        {
            // Projectiles set up outside a ship spawn get no ship field, and bombs and non-cannon
            // projectiles are skipped too.
            if (spawningShip == ZDOID.None) return;
            switch (CannonBalance.ProjectileKind(__instance))
            {
                case CannonHit.None or CannonHit.BombImpact: break;
                default: __instance.GetComponent<ZNetView>().GetZDO().Set(FiringShip, spawningShip); break;
            }
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class ProjectileCollision
    {
        private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, out Impact __state)
        {
            __state = current;
            CannonHit kind = CannonBalance.ProjectileKind(__instance);
            // Non-cannon projectiles clear the value so an outer impact is not mistaken for
            // theirs.
            current = kind == CannonHit.None ? default : new Impact(__instance, kind, collider, hitPoint);
        }

        private static void Finalizer(Impact __state) => current = __state;
    }

    [HarmonyPatch(typeof(Projectile), "DoAOE")]
    private static class ProjectileArea
    {
        [HarmonyBefore("treextr.pathofvalheiman")]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo filter = AccessTools.DeclaredMethod(typeof(CannonImpact), nameof(NativeProjectileDamage));
            bool replaced = false;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(DamageCall))
                {
                    yield return instruction.ReplaceWithCall(OpCodes.Ldarg_0, filter);
                    replaced = true;
                }
                yield return instruction;
            }
            if (!replaced) throw new System.InvalidOperationException("Projectile.DoAOE target Damage call not found.");
        }

        private static void Postfix(Projectile __instance, ref bool hitCharacter, ref bool didDamage)
        {
            Impact impact = current;
            // Only the projectile whose hit is current gets the extra damage.
            if (impact.Source != __instance) return;
            if (impact.Direct && CannonBalance.IsHostile(impact.Direct))
            {
                Send(impact, impact.Direct, true, 1f);
                didDamage = hitCharacter = true;
            }
            // Bombs stop after the direct hit; their area damage comes from the blast.
            if (impact.Kind == CannonHit.BombImpact) return;

            float radius = CannonBalance.AreaRadius(impact.Kind);
            using PooledObject<HashSet<Character>> work = CollectionPool<HashSet<Character>, Character>.Get(out HashSet<Character> seen);
            Collider[] buffer = nearby ??= new Collider[32];
            int count;
            // A full buffer may have cut results off, so it is doubled and the query repeated; the
            // larger array is kept for later impacts on this thread.
            while ((count = Physics.OverlapSphereNonAlloc(impact.Point, radius, buffer, CharacterLayers,
                    QueryTriggerInteraction.Collide)) == buffer.Length)
                buffer = nearby = new Collider[buffer.Length * 2];
            for (int i = 0; i < count; i++)
            {
                Character target = Projectile.FindHitObject(buffer[i]).GetComponent<Character>();
                // The set merges characters with several colliders and leaves out the direct
                // target, which already took full damage.
                if (target && target != impact.Direct) seen.Add(target);
            }
            // Clearing the used slots drops collider references from the shared buffer.
            System.Array.Clear(buffer, 0, count);
            foreach (Character target in seen)
            {
                if (!target || !CannonBalance.IsHostile(target)) continue;
                Send(impact, target, false, CannonBalance.Splash(impact.Point, target, radius));
                didDamage = hitCharacter = true;
            }
        }
    }

    [HarmonyPatch(typeof(Aoe), "Awake")]
    private static class BombSetup
    {
        private static void Postfix(Aoe __instance, ZNetView ___m_nview)
        {
            // Every bomb blast takes the configured radius, but only the owner of a blast created
            // while a bomb's impact is current moves it, object and ZDO, to the impact point and
            // stores a hostile direct target for PrepareBlast.
            if (!CannonBalance.IsBombBlast(__instance)) return;
            __instance.m_radius = CannonBalance.AreaRadius(CannonHit.BombAreaBlast);
            Impact impact = current;
            if (impact.Kind != CannonHit.BombImpact || !___m_nview.IsOwner()) return;
            __instance.transform.position = impact.Point;
            ZDO zdo = ___m_nview.GetZDO();
            zdo.SetPosition(impact.Point);
            if (impact.Direct && CannonBalance.IsHostile(impact.Direct))
                zdo.Set(BlastDirectTarget, impact.Direct.GetZDOID());
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class BombHit
    {
        [HarmonyBefore("treextr.pathofvalheiman")]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, ILGenerator generator)
        {
            MethodInfo prepare = AccessTools.DeclaredMethod(typeof(CannonImpact), nameof(PrepareBlast));
            LocalBuilder saved = generator.DeclareLocal(typeof(HitData));
            bool inserted = false;
            foreach (CodeInstruction instruction in code)
            {
                // Only the first Damage call is wrapped: the hit is saved, the target duplicated,
                // and PrepareBlast(target, hit, this) leaves target and its returned hit on the
                // stack for the original call; moved labels keep jumps to the call running the new
                // steps.
                if (!inserted && instruction.Calls(DamageCall))
                {
                    CodeInstruction store = new(OpCodes.Stloc, saved);
                    store.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return store;
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Ldloc, saved);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, prepare);
                    inserted = true;
                }
                yield return instruction;
            }
            if (!inserted) throw new System.InvalidOperationException("Aoe.OnHit target Damage call not found.");
        }
    }
}
