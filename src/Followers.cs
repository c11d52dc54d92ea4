/*
 * Handles devoted minions on each Tick: it restores missing bodies on void stages and applies
 * transformations and aspects. It points every AI's leader at the living owner, or else at the
 * nearest living player. When a minion is farther than LeashDistance from that target, it is
 * teleported to a random node near the target. Because the vanilla DevotedLemurianController.Start
 * is skipped, this Tick is the only leash. The other patches reject void-death damage and suicide
 * for devoted bodies and show them to the Void Infestor attack as Mechanical.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates.VoidInfestor;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;

internal static class Followers
{
    /// <summary>
    /// The server asks PetRegistry; clients look for a DevotedLemurianController on the master.
    /// </summary>
    internal static bool IsDevoted(CharacterBody? body) => body && body.master &&
        body.teamComponent.teamIndex == TeamIndex.Player && (NetworkServer.active ?
            PetRegistry.Owns(body.master) : body.master.GetComponent<DevotedLemurianController>());

    internal static bool IsAlliedMob(CharacterBody? body) => body && body.teamComponent &&
        body.teamComponent.teamIndex == TeamIndex.Player && !body.isPlayerControlled;
    /// <summary>
    /// This overload also requires the player to be on the player team.
    /// </summary>
    internal static bool IsAlliedMob(CharacterBody player, CharacterBody body) =>
        IsAlliedMob(body) && player.teamComponent && player.teamComponent.teamIndex == TeamIndex.Player;

    /// <summary>
    /// Compares squared distances; returns null for an empty array, and on ties the earlier player
    /// wins.
    /// </summary>
    internal static CharacterBody? NearestPlayer(CharacterBody[] players, Vector3 position)
    {
        CharacterBody? nearest = null;
        float distance = float.PositiveInfinity;
        foreach (CharacterBody player in players)
        {
            float current = (player.corePosition - position).sqrMagnitude;
            if (current >= distance) continue;
            distance = current;
            nearest = player;
        }
        return nearest;
    }

    internal static void Tick()
    {
        CharacterBody[] players = PlayerCharacterMasterController.instances
            .Select(x => x.master ? x.master.GetBody() : null).Where(x => x && x.healthComponent.alive).ToArray();
        bool voidStage = VoidFields.IsCurrentStage;
        foreach (DevotedLemurianController minion in SharedInventory.Minions)
        {
            CharacterMaster master = minion.GetComponent<CharacterMaster>();
            CharacterBody? body = master.GetBody();
            if (!body && voidStage) body = VoidFields.RestorePet(minion, master, players);
            if (!body || !body.healthComponent.alive) continue;
            Heresy.CheckTransformation(master, body);
            // The body is read again after CheckTransformation, so the later steps use whatever
            // body the master now holds.
            body = master.GetBody();
            if (!body || !body.healthComponent.alive) continue;
            if (minion.DevotedEvolutionLevel > 0) LemurProgress.For(minion).ApplyAspects(minion);
            CharacterMaster? owner = master.minionOwnership.ownerMaster;
            // A living owner is preferred; otherwise the nearest living player, and with no
            // players the minion is skipped.
            CharacterBody? target = owner && owner.GetBody() is { healthComponent: { alive: true } } ownerBody ?
                ownerBody : NearestPlayer(players, body.corePosition);
            if (!target) continue;
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
                ai.leader.gameObject = target.gameObject;
            // Squared comparison; with LeashDistance 50 a teleport needs a squared distance above
            // 2500. Without SceneInfo nothing is moved.
            if ((target.corePosition - body.corePosition).sqrMagnitude <=
                    Plugin.LeashDistance.Value * Plugin.LeashDistance.Value || !SceneInfo.instance) continue;
            // Fliers use the air graph, falling back to the ground graph when none is returned.
            RoR2.Navigation.NodeGraph? graph = SceneInfo.instance.GetNodeGraph(body.isFlying ?
                RoR2.Navigation.MapNodeGroup.GraphType.Air : RoR2.Navigation.MapNodeGroup.GraphType.Ground) ??
                SceneInfo.instance.GetNodeGraph(RoR2.Navigation.MapNodeGroup.GraphType.Ground);
            if (!graph) continue;
            // Nodes between 3 and 20 units from the target, excluding NoCharacterSpawn, are
            // shuffled. The first with a readable position is used; if none qualifies, no teleport
            // happens.
            foreach (var node in graph.FindNodesInRangeWithFlagConditions(target.corePosition, 3f, 20f,
                         HullMask.None, RoR2.Navigation.NodeFlags.None, RoR2.Navigation.NodeFlags.NoCharacterSpawn, false)
                         .OrderBy(_ => UnityEngine.Random.value))
            {
                if (!graph.GetNodePosition(node, out Vector3 position)) continue;
                TeleportHelper.TeleportBody(new TeleportHelper.TeleportBodyArgs
                {
                    body = body, targetPosition = position, targetRotation = body.transform.rotation,
                    forceOutOfVehicle = true, teleportMinions = false
                });
                GameObject effect = Run.instance.GetTeleportEffectPrefab(body.gameObject);
                if (effect) EffectManager.SimpleEffect(effect, position, Quaternion.identity, true);
                break;
            }
        }
    }

    [HarmonyPatch(typeof(DevotedLemurianController), "Start")]
    private static class ReplaceLeash
    {
        /// <summary>
        /// Skipping Start leaves leashing entirely to Tick.
        /// </summary>
        private static bool Prefix() => false;
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    private static class VoidDamage
    {
        private static bool Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (Plugin.VoidProtection.Value && IsDevoted(__instance.body) &&
                (damageInfo.damageType & DamageType.VoidDeath) != 0)
            {
                // The damage is marked rejected and TakeDamage is skipped completely.
                damageInfo.rejected = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.Suicide), [typeof(GameObject), typeof(GameObject), typeof(DamageTypeCombo)])]
    private static class VoidSuicide
    {
        /// <summary>
        /// Returning false skips Suicide only when protection is on, the body is devoted and the
        /// damage type includes VoidDeath.
        /// </summary>
        private static bool Prefix(HealthComponent __instance, DamageTypeCombo damageType) =>
            !Plugin.VoidProtection.Value || !IsDevoted(__instance.body) || (damageType & DamageType.VoidDeath) == 0;
    }

    [HarmonyPatch(typeof(Infest), "FixedUpdate")]
    private static class Infestation
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var flags = AccessTools.Field(typeof(CharacterBody), nameof(CharacterBody.bodyFlags));
            var loads = list.Where(x => x.LoadsField(flags)).ToArray();
            // Exactly one bodyFlags load must exist; any other count fails the patch rather than
            // rewriting the wrong spot.
            if (loads.Length != 1) throw new System.InvalidOperationException("Expected one body flags check in the Void Infestor attack.");
            // ldfld pops the body reference, and the static method takes it as its argument, so
            // the stack stays balanced.
            loads[0].opcode = System.Reflection.Emit.OpCodes.Call;
            loads[0].operand = AccessTools.Method(typeof(Infestation), nameof(GetInfestationFlags));
            return list;
        }

        private static CharacterBody.BodyFlags GetInfestationFlags(CharacterBody body)
        {
            // Devoted bodies gain the Mechanical flag only in the value this attack reads.
            return Plugin.InfestationProtection.Value && IsDevoted(body) ?
                body.bodyFlags | CharacterBody.BodyFlags.Mechanical : body.bodyFlags;
        }
    }
}
