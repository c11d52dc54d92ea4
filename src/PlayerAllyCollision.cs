/*
 * Keeps players from colliding with allied followers. Tick rebuilds, at most every 0.25 unscaled
 * seconds, the set of player collider and Player-team ally collider pairs. It turns physics
 * collision off for new pairs and records in Ignored only the pairs it turned off itself.
 * RestoreUnusedPairs turns collision back on for recorded pairs that fall out of Desired. The
 * Postfix also makes CharacterMotor skip allied colliders in its own collision checks.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace MelraBex;

[HarmonyPatch(typeof(CharacterMotor), nameof(CharacterMotor.IsColliderValidForCollisions))]
internal static class PlayerAllyCollision {
    private static readonly List<Collider> BodyColliders = new(), Players = new(), Allies = new();
    private static readonly HashSet<(Collider, Collider)> Ignored = new(), Desired = new();
    private static float nextRefresh;
    internal static void Tick() {
        if (!Run.instance || !Plugin.NoAllyCollision.Value) {
            // Clearing Desired first makes RestoreUnusedPairs give back every pair this code
            // turned off.
            if (Ignored.Count > 0) { Desired.Clear(); RestoreUnusedPairs(); }
            return;
        }
        if (Time.unscaledTime < nextRefresh) return; nextRefresh = Time.unscaledTime + 0.25f;
        Players.Clear(); Allies.Clear();
        foreach (var body in CharacterBody.readOnlyInstancesList) {
            if (!body || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) continue;
            // The list overload refills the shared buffer; inactive children are collected and
            // then filtered by activeInHierarchy.
            body.GetComponentsInChildren(true, BodyColliders);
            var target = body.isPlayerControlled ? Players : Allies;
            foreach (var collider in BodyColliders)
                if (collider && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy) target.Add(collider);
        }
        BodyColliders.Clear();
        Desired.Clear();
        foreach (var player in Players) foreach (var ally in Allies) {
            // Skips a collider paired with itself and layer pairs the physics matrix already
            // ignores.
            if (player == ally || Physics.GetIgnoreLayerCollision(player.gameObject.layer, ally.gameObject.layer)) continue;
            Desired.Add((player, ally));
            // Never retake a pair the game or another mod still ignores; only restore ours when Desired drops it.
            if (!Physics.GetIgnoreCollision(player, ally)) {
                Physics.IgnoreCollision(player, ally);
                Ignored.Add((player, ally));
            }
        }
        RestoreUnusedPairs();
    }
    private static void RestoreUnusedPairs() {
        Ignored.RemoveWhere(pair => {
            if (Desired.Contains(pair)) return false;
            // Destroyed colliders are only dropped from the set; live pairs are re-enabled only if
            // still ignored.
            if (pair.Item1 && pair.Item2 && Physics.GetIgnoreCollision(pair.Item1, pair.Item2)) Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
            return true;
        });
    }
    private static void Postfix(CharacterMotor __instance, Collider coll, ref bool __result) {
        if (!__result || !Plugin.NoAllyCollision.Value || !__instance.TryGetComponent<CharacterBody>(out var moving)) return;
        // The other body is looked up through its entity first and then through the collider's
        // parents.
        var entity = EntityLocator.GetEntity(coll.gameObject);
        var other = entity ? entity.GetComponent<CharacterBody>() : null;
        if (!other) other = coll.GetComponentInParent<CharacterBody>();
        if (!other) return;
        // Either body may be the player, so the allied-mob check runs in both directions.
        if (moving.isPlayerControlled && Followers.IsAlliedMob(moving, other)
            || other.isPlayerControlled && Followers.IsAlliedMob(other, moving))
            __result = false;
    }
}
