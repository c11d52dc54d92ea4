/*
 * Rewrites a scene director's interactable cards on the server before population. It removes egg
 * cards and cards skipped under Devotion, can record a drone plan worth a proportional share of
 * credits, and adds a cloned egg card in its own category. After PopulateScene, a postfix spends
 * that plan's credits on the removed cards, and a finalizer destroys the clones and ends BossEgg
 * and FlockPrinter population. Generate must run before PopulateScene on the same director,
 * because the postfix looks up the plan by director and consumes it. Reset clears this state and
 * undoes the Devotion setup if it was forced on.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;

internal static class Spawning
{
    static bool initializedWithoutArtifact;

    /// <summary>
    /// True for interactable cards that the game drops from spawning while the Devotion artifact is
    /// on.
    /// </summary>
    static bool ReplacedByDevotion(DirectorCard card) =>
        card.GetSpawnCard() is InteractableSpawnCard interactable && interactable.skipSpawnWhenDevotionArtifactEnabled;

    static void PlanDrones(SceneDirector director, DirectorCardCategorySelection selection)
    {
        WeightedSelection<DirectorCard> interactables = selection.GenerateDirectorCardWeightedSelection();
        DronePlan plan = new();
        float total = 0f;
        float replaced = 0f;
        for (int index = 0; index < interactables.Count; ++index)
        {
            WeightedSelection<DirectorCard>.ChoiceInfo choice = interactables.GetChoice(index);
            // Zero-weight and unavailable cards are left out of both sums so they do not dilute
            // the replaced share.
            if (!(choice.weight > 0f) || !choice.value.IsAvailable()) continue;
            total += choice.weight;
            if (ReplacedByDevotion(choice.value))
            {
                plan.Cards.Add((choice.value, choice.weight));
                replaced += choice.weight;
            }
        }
        // Any card kept here has positive weight, so reaching the division guarantees total is
        // above zero.
        if (plan.Cards.Count == 0) return;
        // Example: 200 credits, multiplier 1, replaced weight 30 of total 120 gives 200 × 30 / 120
        // = 50 drone credits.
        plan.Credits = Mathf.RoundToInt(director.interactableCredit * director.onPopulateCreditMultiplier * replaced / total);
        dronePlans[director] = plan;
    }

    /// <summary>
    /// Instantiated egg spawn cards owned here until ReleaseEggCards destroys them.
    /// </summary>
    static readonly List<InteractableSpawnCard> clones = [];
    /// <summary>
    /// Plans recorded by Generate, keyed by director and consumed once by the PopulateScene
    /// postfix.
    /// </summary>
    static readonly Dictionary<SceneDirector, DronePlan> dronePlans = [];
    /// <summary>
    /// Static event read by reflection so drones spawned here raise the same notification as normal
    /// interactable spawns.
    /// </summary>
    static readonly FieldInfo SpawnedEvent = AccessTools.Field(typeof(SceneDirector), "onSpawnInteractableServer");

    sealed class DronePlan
    {
        internal int Credits;
        internal readonly List<(DirectorCard Card, float Selection)> Cards = [];
    }

    [HarmonyPatch(typeof(SceneDirector), nameof(SceneDirector.PopulateScene))]
    static class SpawnDrones
    {
        static void Postfix(SceneDirector __instance)
        {
            if (!dronePlans.TryGetValue(__instance, out DronePlan plan)) return;
            // Removed before spending so a second PopulateScene on this director does not spawn
            // the plan again.
            dronePlans.Remove(__instance);
            // Seeded from the run seed and stage clear count, so the same run and stage give the
            // same drone choices.
            Xoroshiro128Plus random = new(Run.instance.seed ^ (ulong)Run.instance.stageClearCount ^ 0xd20e5UL);
            Action<SceneDirector, GameObject, DirectorCard> notify = (Action<SceneDirector, GameObject, DirectorCard>)SpawnedEvent.GetValue(null);
            Dictionary<DirectorCard, int> totalSpawns = [];
            while (plan.Credits > 0)
            {
                WeightedSelection<DirectorCard> purchases = new(8);
                foreach ((DirectorCard card, float selection) in plan.Cards)
                {
                    InteractableSpawnCard spawnCard = (InteractableSpawnCard)card.GetSpawnCard();
                    totalSpawns.TryGetValue(card, out int spawned);
                    // Cost is treated as at least 1, so every purchase lowers credits and the loop
                    // ends. A negative maxSpawnsPerStage means no cap.
                    if (!card.IsAvailable() || Mathf.Max(1, card.cost) > plan.Credits
                        || (spawnCard.maxSpawnsPerStage >= 0 && spawned >= spawnCard.maxSpawnsPerStage)) continue;
                    purchases.AddChoice(card, selection);
                }
                if (purchases.Count == 0) break;
                DirectorCard chosen = purchases.Evaluate(random.nextNormalizedFloat);
                InteractableSpawnCard chosenCard = (InteractableSpawnCard)chosen.GetSpawnCard();
                // Credits are spent before placement, so a weekly-run skip or ten failed
                // placements still use up the purchase.
                plan.Credits -= Mathf.Max(1, chosen.cost);
                // In weekly runs the purchase survives only with chance prismaticTrialSpawnChance.
                if (Run.instance.isRunWeekly && random.nextNormalizedFloat > chosenCard.prismaticTrialSpawnChance) continue;
                DirectorPlacementRule placement = new() { placementMode = DirectorPlacementRule.PlacementMode.Random };
                // Up to ten random placements are tried. If all fail, the card's spawn count is
                // not raised.
                for (int attempt = 0; attempt < 10; ++attempt)
                {
                    GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(chosenCard, placement, random));
                    if (!spawned) continue;
                    totalSpawns.TryGetValue(chosen, out int count);
                    totalSpawns[chosen] = count + 1;
                    notify?.Invoke(__instance, spawned, chosen);
                    // Money prices are rescaled by difficulty, as the game does for interactables
                    // it spawns itself.
                    if (spawned.TryGetComponent(out PurchaseInteraction purchase) && purchase.costType == CostTypeIndex.Money)
                        purchase.Networkcost = Run.instance.GetDifficultyScaledCost(purchase.cost);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returning __exception unchanged lets any population error still surface after cleanup. With
    /// no error it is null and nothing is thrown.
    /// </summary>
    [HarmonyPatch(typeof(SceneDirector), nameof(SceneDirector.PopulateScene))]
    static class ReleaseCards
    {
        // Free them even if population fails.
        static Exception Finalizer(Exception __exception) { ReleaseEggCards(); return __exception; }
    }

    internal static void Generate(SceneDirector director, DirectorCardCategorySelection selection)
    {
        if (!NetworkServer.active || !Plugin.Active) return;
        SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
        // Stages flagged suppressNpcEntry keep their card selection untouched.
        if (scene && scene.suppressNpcEntry) return;
        FlockPrinter.BeginPopulation();
        // With the artifact off, the game's enable handler is invoked once so Devotion's inventory
        // handling is set up. The flag prevents repeats, and Reset calls the disable handler to
        // undo it.
        if (!RunArtifactManager.instance.IsArtifactEnabled(CU8Content.Artifacts.Devotion) && !initializedWithoutArtifact)
        {
            AccessTools.Method(typeof(DevotionInventoryController), "OnDevotionArtifactEnabled")
                .Invoke(null, [RunArtifactManager.instance, CU8Content.Artifacts.Devotion]);
            initializedWithoutArtifact = true;
        }
        // Runs before the filtering below, because the plan reads the selection while the
        // Devotion-skipped cards are still in it.
        if (Plugin.KeepDrones.Value) PlanDrones(director, selection);
        for (int i = 0; i < selection.categories.Length; ++i)
        {
            List<DirectorCard> cards = [];
            foreach (DirectorCard card in selection.categories[i].cards)
            {
                InteractableSpawnCard spawn = card.GetSpawnCard() as InteractableSpawnCard;
                // Cards without an interactable spawn card are kept as they are.
                if (!spawn) { cards.Add(card); continue; }
                if (spawn.prefab && spawn.prefab.GetComponent<LemurianEggController>()) continue;
                if (!spawn.skipSpawnWhenDevotionArtifactEnabled) cards.Add(card);
            }
            selection.categories[i].cards = cards.ToArray();
        }
        if (Plugin.EggWeight.Value <= 0f || Plugin.EggLimit.Value <= 0) return;
        InteractableSpawnCard source = director.lumerianEgg?.GetSpawnCard() as InteractableSpawnCard;
        if (!source) { Plugin.Log("No egg spawn card on this stage; skipped egg generation."); return; }
        // A clone is edited, so the changes below never touch the stage's shared egg asset.
        InteractableSpawnCard clone = UnityEngine.Object.Instantiate(source);
        clones.Add(clone);
        BossEgg.Plan(clone);
        // Cleared so the Devotion rule does not suppress this card, and capped by EggLimit spawns
        // per stage.
        clone.skipSpawnWhenDevotionArtifactEnabled = false;
        clone.maxSpawnsPerStage = Plugin.EggLimit.Value;
        int category = selection.AddCategory("MelraBexEggs", Plugin.EggWeight.Value);
        selection.AddCard(category, new DirectorCard { spawnCard = clone, selectionWeight = 1 });
    }

    /// <summary>
    /// Shared by the finalizer and Reset, so cleanup runs whether population succeeds, fails or the
    /// run ends.
    /// </summary>
    static void ReleaseEggCards()
    {
        foreach (InteractableSpawnCard clone in clones) if (clone) UnityEngine.Object.Destroy(clone);
        clones.Clear();
        BossEgg.EndPopulation();
        FlockPrinter.EndPopulation();
    }

    internal static void Reset()
    {
        ReleaseEggCards();
        dronePlans.Clear();
        if (initializedWithoutArtifact) AccessTools.Method(typeof(DevotionInventoryController), "OnDevotionArtifactDisabled")
            .Invoke(null, [RunArtifactManager.instance, CU8Content.Artifacts.Devotion]);
        initializedWithoutArtifact = false;
    }
}
