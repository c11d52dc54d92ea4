/*
 * Makes ground hazards non-lethal to devoted minions when GroundProtection is enabled. A hazard is
 * an inflictor with a DamageTrail, or one of the listed projectiles carrying the expected
 * component. Attacker-less damage that a generic DamageOrb delivers to its target also counts, and
 * the ThreadStatic victim passes this from GroundOrb into HazardDamage. The Prefix adds NonLethal,
 * and the Finalizer restores the original damage type.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;

namespace MelraBex;

internal static class GroundProtection
{
    /// <summary>
    /// Saved and restored around each orb arrival, so nested arrivals keep the outer value.
    /// </summary>
    [System.ThreadStatic]
    private static HealthComponent? clayFloorVictim;

    private static readonly HashSet<string> GroundProjectiles = new(System.StringComparer.Ordinal)
    {
        "FireMeatBallPool", "LunarExploderProjectileDotZone",
        "BossMiniMushSporeGrenadeProjectileDotZone", "SporeGrenadeProjectileDotZone",
        "SporeGrenadeProjectileDotZoneSimple", "MolotovProjectileDotZone",
        "BM_SporeGrenadeProjectileDotZone", "GoopPuddle", "GoopPuddleBig",
        "MushShotDotZone", "SporeSpitDotZone"
    };

    internal static bool IsGroundHazard(GameObject? source)
    {
        if (!source) return false;
        if (source.GetComponent<DamageTrail>()) return true;
        string name = VisualEffects.PrefabName(source);
        // These two names count only with a ProjectileOverlapAttack; the set entries need a
        // ProjectileDotZone.
        if (name is "FireTornado" or "TankerIgniteDoTProjectile")
            return source.GetComponent<ProjectileOverlapAttack>();
        return GroundProjectiles.Contains(name) && source.GetComponent<ProjectileDotZone>();
    }

    [HarmonyPatch(typeof(HealthComponent), "TakeDamageProcess")]
    private static class HazardDamage
    {
        private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out DamageTypeCombo? __state)
        {
            __state = null;
            // Attacker-less damage qualifies only when this health component is the current orb's
            // victim.
            if (!Plugin.GroundProtection.Value || !Followers.IsDevoted(__instance.body) ||
                (!IsGroundHazard(damageInfo.inflictor) && (damageInfo.attacker || clayFloorVictim != __instance)))
                return;
            __state = damageInfo.damageType;
            damageInfo.damageType |= DamageType.NonLethal;
        }

        /// <summary>
        /// Restores the type even after an exception, so the DamageInfo does not stay NonLethal for
        /// later readers.
        /// </summary>
        private static System.Exception? Finalizer(DamageInfo damageInfo, DamageTypeCombo? __state, System.Exception __exception)
        {
            if (__state.HasValue) damageInfo.damageType = __state.Value;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(DamageOrb), nameof(DamageOrb.OnArrival))]
    private static class GroundOrb
    {
        private static void Prefix(DamageOrb __instance, out HealthComponent? __state)
        {
            __state = clayFloorVictim;
            if (!__instance.attacker && __instance.damageOrbType == DamageOrb.DamageOrbType.Generic && __instance.target)
                clayFloorVictim = __instance.target.healthComponent;
        }

        private static System.Exception? Finalizer(HealthComponent? __state, System.Exception __exception)
        {
            clayFloorVictim = __state;
            return __exception;
        }
    }
}
