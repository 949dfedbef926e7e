/*
 * Makes cannon hits deal the health-based amount from the balance settings. On the owner of a
 * hostile target, a prefix on the damage RPC fills the hit's zeroed damage with that amount.
 * Transpilers on the RPC and on the health-applying method route chosen reads and calls through
 * helpers that pass the game's value through for other hits, while for cannon hits they report no
 * stagger, a world level of 0, fire damage read as 0 and never written, and difficulty and
 * damage-rate factors of 1. Each transpiler throws when a site is missing, so a changed method
 * stops the patch instead of half-applying it.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MinoNex;

internal static class CannonDamage
{
    /// <summary>
    /// Takes the place of the IsStaggering call, so cannon hits see the target as not staggering.
    /// </summary>
    private static bool StaggerBonus(Character target, HitData hit) =>
        !CannonBalance.IsCannon(hit) && target.IsStaggering();

    private static int WorldArmourLevel(HitData hit) => CannonBalance.IsCannon(hit) ? 0 : Game.m_worldLevel;

    private static float CoopFactor(Game game, Vector3 at, HitData hit) =>
        CannonBalance.IsCannon(hit) ? 1f : game.GetDifficultyDamageScaleEnemy(at);

    private static float CombatFactor(HitData hit) =>
        CannonBalance.IsCannon(hit) ? 1f : Game.m_playerDamageRate;

    /// <summary>
    /// Zeroes a leftover below one point when it is also at most a millionth of maximum health.
    /// With 500,000 maximum health the limit is 0.5, so 0.3 becomes 0 while 0.7 stays.
    /// </summary>
    private static float SettleHealth(float health, Character target, HitData hit) =>
        CannonBalance.IsCannon(hit) && health > 0f && health < 1f
        && health <= target.GetMaxHealth() * 1e-06f ? 0f : health;

    private static float ReadBurn(ref HitData.DamageTypes damage, HitData hit) =>
        CannonBalance.IsCannon(hit) ? 0f : damage.m_fire;

    private static void StripBurn(ref HitData.DamageTypes damage, float newValue, HitData hit)
    {
        if (!CannonBalance.IsCannon(hit)) damage.m_fire = newValue;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    private static class Receive
    {
        /// <summary>
        /// Running last lets this prefix overwrite what earlier prefixes put into the hit.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("treextr.pathofvalheiman")]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!CannonBalance.IsCannon(hit) || !__instance.IsOwner()) return;

            // Non-hostile targets keep the zeroed damage Mark left and lose the push.
            if (!CannonBalance.IsHostile(__instance))
            {
                hit.m_pushForce = 0f;
                return;
            }

            CannonHit kind = (CannonHit)hit.m_hitType;
            // Mark stored the geometry factor in m_radius; it is read back and clamped to 0 to 1,
            // then m_radius is replaced with the area radius.
            float geometry = Mathf.Clamp01(hit.m_radius);
            // Example: 1,000 maximum health, a plain iron hit (0.35) splashed at 0.42 gives 147
            // damage.
            float direct = __instance.GetMaxHealth() * CannonBalance.HealthShare(__instance, kind) * geometry;
            hit.m_damage = CannonBalance.DamageMix(kind, direct);
            hit.m_radius = CannonBalance.AreaRadius(kind);
        }

        /// <summary>
        /// Each helper takes the operands the original site consumed followed by the hit, which is
        /// argument 2 here, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo stagger = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.IsStaggering));
            FieldInfo worldLevel = AccessTools.DeclaredField(typeof(Game), nameof(Game.m_worldLevel));
            FieldInfo fire = AccessTools.DeclaredField(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.m_fire));
            MethodInfo onlyNormalStagger = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(StaggerBonus));
            MethodInfo onlyNormalLevel = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(WorldArmourLevel));
            MethodInfo readBurn = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(ReadBurn));
            MethodInfo clearBurn = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(StripBurn));
            bool caughtStagger = false, caughtArmour = false, caughtRead = false, caughtWrite = false;

            foreach (CodeInstruction instruction in code)
            {
                MethodInfo? route = null;
                if (instruction.Calls(stagger)) { route = onlyNormalStagger; caughtStagger = true; }
                else if (instruction.LoadsField(worldLevel)) { route = onlyNormalLevel; caughtArmour = true; }
                else if (instruction.LoadsField(fire)) { route = readBurn; caughtRead = true; }
                else if (instruction.StoresField(fire)) { route = clearBurn; caughtWrite = true; }
                if (route is not null) yield return instruction.ReplaceWithCall(OpCodes.Ldarg_2, route);
                yield return instruction;
            }

            if (!(caughtStagger && caughtArmour && caughtRead && caughtWrite))
                throw new System.InvalidOperationException("Character.RPC_Damage mitigation sites not found.");
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class HealthDamage
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo coop = AccessTools.DeclaredMethod(typeof(Game), nameof(Game.GetDifficultyDamageScaleEnemy));
            FieldInfo combat = AccessTools.DeclaredField(typeof(Game), nameof(Game.m_playerDamageRate));
            MethodInfo setHealth = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetHealth));
            MethodInfo onlyNormalCoop = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(CoopFactor));
            MethodInfo onlyNormalCombat = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(CombatFactor));
            MethodInfo settle = AccessTools.DeclaredMethod(typeof(CannonDamage), nameof(SettleHealth));
            bool caughtCoop = false, caughtCombat = false, caughtHealth = false;

            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(coop))
                {
                    // The hit is argument 1 in ApplyDamage.
                    yield return instruction.ReplaceWithCall(OpCodes.Ldarg_1, onlyNormalCoop);
                    caughtCoop = true;
                }
                else if (instruction.LoadsField(combat))
                {
                    yield return instruction.ReplaceWithCall(OpCodes.Ldarg_1, onlyNormalCombat);
                    caughtCombat = true;
                }
                else if (instruction.Calls(setHealth))
                {
                    // The new health is already on the stack; pushing this and the hit lets
                    // SettleHealth consume health, target and hit and leave the settled value for
                    // SetHealth. The site's labels move to the first new instruction so jumps to
                    // it also run the settle step.
                    CodeInstruction target = new(OpCodes.Ldarg_0);
                    target.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return target;
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, settle);
                    caughtHealth = true;
                }
                yield return instruction;
            }

            if (!(caughtCoop && caughtCombat && caughtHealth))
                throw new System.InvalidOperationException("Character.ApplyDamage difficulty/health sites not found.");
        }
    }
}
