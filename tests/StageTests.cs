/*
 * Drives scripted game sessions through the shared host commands and checks how the Eggs and
 * drones settings reshape stage spawns. Results are read from the "Stage N:" summary lines, where
 * each spawned object appears as a kind followed by a number. Reflection reads private state: the
 * handlers on the boss-defeat event and Spawning's per-director drone plans. The last test calls
 * Spawning.Generate directly on a hand-built director and card selection, so the category rewrite
 * is checked on its own.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class StageTests
{
    /// <summary>
    /// Counts tokens such as egg3 only as whole words that start with the kind, so "egg" never
    /// matches inside "golden2" and a bare word without digits is not counted.
    /// </summary>
    private static int Count(string line, string kind) => Regex.Matches(line, $@"\b{kind}\d+").Count;
    /// <summary>
    /// Keeps only whole "Stage N: ..." lines and trims a trailing carriage return, so the
    /// comparisons also work with CRLF output.
    /// </summary>
    private static string[] StageLines(string output) => Regex.Matches(output, @"^Stage \d+: .*$", RegexOptions.Multiline).Select(m => m.Value.TrimEnd('\r')).ToArray();

    [Fact]
    public void SeededStagesHaveLimitedEggsAndAtMostOneGoldenEggAndFlockPrinterEach()
    {
        // Counts spawns that bypassed the mod: the director's own egg card, or any card flagged to
        // be skipped under the devotion artifact.
        int native = 0;
        Action<SceneDirector, GameObject, DirectorCard> watch = (director, _, card) =>
            native += card == director.lumerianEgg || ((InteractableSpawnCard)card.spawnCard).skipSpawnWhenDevotionArtifactEnabled ? 1 : 0;
        // One full session: the setting, a seeded run, then 39 more stage commands, which gives 40
        // stage lines.
        string Stages() => Run("set \"Eggs and drones\" \"Eggs per stage\" 3", "run 1 seed=7") + Then(Enumerable.Repeat("stage", 39).ToArray());
        SceneDirector.onSpawnInteractableServer += watch;
        string first, again;
        // Both sessions run inside the try, and the handler is removed in finally, so a failing
        // session cannot leave it attached to the static event.
        try { (first, again) = (Stages(), Stages()); }
        finally { SceneDirector.onSpawnInteractableServer -= watch; }

        Assert.Equal(0, native);
        // The same seed run twice must give identical text, so egg placement and the 10 % rolls
        // are deterministic.
        Assert.Equal(first, again);
        var stages = StageLines(first);
        Assert.Equal(40, stages.Length);
        // Eggs per stage 3 caps ordinary and golden eggs together at three, and every stage gets
        // at least one.
        Assert.All(stages, line => Assert.InRange(Count(line, "egg") + Count(line, "golden"), 1, 3));
        // Without Keep drones no drones appear, and each stage has at most one golden egg and at
        // most one flock printer.
        Assert.All(stages, line => Assert.Equal((0, true, true), (Count(line, "drone"), Count(line, "golden") <= 1, Count(line, "flock") <= 1)));
        // Each egg or printer rolls 10 % until one of its kind appears: this seed makes 14 golden eggs and 17 flock printers.
        Assert.Equal((14, 17), (stages.Count(line => Count(line, "golden") == 1), stages.Count(line => Count(line, "flock") == 1)));
    }

    /// <summary>
    /// Reads the private static event behind BossGroup's boss-defeat callback and counts the
    /// handlers declared on DevotionInventoryController; a null field, meaning no subscribers,
    /// yields 0.
    /// </summary>
    private static int DevotionHooks() => (typeof(BossGroup).GetField("onBossGroupDefeatedServer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as Delegate)
        ?.GetInvocationList().Count(handler => handler.Method.DeclaringType == typeof(DevotionInventoryController)) ?? 0;

    [Fact]
    public void WithoutTheArtifactEggsNeedTheSettingThatHooksDevotionOnceForTheRun()
    {
        // With the artifact off and the setting at its default, no eggs spawn and devotion never
        // hooks the boss event.
        Assert.Equal(0, Count(Run("run 1 seed=7 artifact=off"), "egg"));
        Assert.Equal(0, DevotionHooks());
        // Enabling the setting, then using egg1 and choosing option 0, produces pet1, which the
        // boss step reads back later.
        string output = Then("set \"Eggs and drones\" \"Without artifact\" true", "run 1 seed=7 artifact=off",
            "give p1 Syringe", "use p1 egg1", "choose p1 0", "stage");
        Assert.True(StageLines(output).All(line => Count(line, "egg") > 0));
        // Exactly one handler: devotion is hooked once for the run, not once per stage or per egg.
        Assert.Equal(1, DevotionHooks());
        Then("boss");
        // Defeating the boss goes through that handler and raises pet1's evolution level to 1.
        Assert.Equal(1, Get<DevotedLemurianController>("pet1").DevotedEvolutionLevel);
        Then("end");
        // Ending the run removes the hook again.
        Assert.Equal(0, DevotionHooks());
    }

    [Fact]
    public void KeepDronesAddsDronesFromTheirOwnBudget()
    {
        // Both runs use seed 7, so the kept line must equal the plain one with only the two drones
        // appended.
        string plain = StageLines(Run("run 1 seed=7"))[0];
        string kept = StageLines(Run("set \"Eggs and drones\" \"Keep drones\" true", "run 1 seed=7"))[0];
        // 220 credit × 0.5 drone weight / 3 total weight = 37 credits: two drones at 15.
        Assert.Equal(plain.TrimEnd('.') + ", drone1, drone2.", kept);
    }

    [Fact]
    public void EggWeightZeroTheBazaarAndAnUnknownSceneSpawnNoEggs()
    {
        // Egg weight 0 removes both ordinary and golden eggs from the stage.
        string output = Run("set \"Eggs and drones\" \"Egg weight\" 0", "run 1 seed=7", "stage");
        Assert.Equal(0, Count(output, "egg") + Count(output, "golden"));
        // The bazaar spawns nothing, and an unknown scene name is answered with a message.
        Assert.Contains("bazaar (Bazaar Between Time). Spawned: nothing.", Then("stage bazaar"));
        Assert.Contains("There is no scene nowhere.", Then("stage nowhere"));
    }

    private static DirectorCard Card(bool devotionSkips, bool available = true, int weight = 1)
    {
        // Each card costs 15 credits; only available cards get a prefab, so passing false builds
        // an unavailable card.
        var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        (card.skipSpawnWhenDevotionArtifactEnabled, card.directorCreditCost) = (devotionSkips, 15);
        if (available) card.prefab = new GameObject("TestInteractable");
        return new DirectorCard { spawnCard = card, selectionWeight = weight };
    }

    /// <summary>Chests weigh 3, two available drones 0.25 each (a third is unavailable), the native egg 1: 4.5 in all.</summary>
    private static (SceneDirector, DirectorCardCategorySelection) Director(DirectorCard egg)
    {
        // 200 credits at multiplier 1.3 give the 260 credits that the drone plan shares out.
        var director = new GameObject("TestDirector").AddComponent<SceneDirector>();
        (director.interactableCredit, director.onPopulateCreditMultiplier, director.lumerianEgg) = (200, 1.3f, egg);
        var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        selection.AddCard(selection.AddCategory("Chests", 3f), Card(false));
        int drones = selection.AddCategory("Drones", 1f);
        // Two available drones of weight 1 and an unavailable one of weight 2 share the Drones
        // category.
        foreach (var card in new[] { Card(true), Card(true), Card(true, false, 2) }) selection.AddCard(drones, card);
        selection.AddCard(selection.AddCategory("Devotion", 1f), egg);
        return (director, selection);
    }

    [Fact]
    public void GenerateSwapsEggCardsForOneLimitedCloneAndPlansDronesByTheirShare()
    {
        // A live run supplies the real egg card and the settings that Generate reads: Keep drones,
        // egg weight 2.5 and four eggs per stage.
        Run("set \"Eggs and drones\" \"Keep drones\" true", "set \"Eggs and drones\" \"Egg weight\" 2.5", "set \"Eggs and drones\" \"Eggs per stage\" 4", "run 1 seed=7");
        var egg = UnityEngine.Object.FindObjectOfType<SceneDirector>().lumerianEgg;
        var source = (InteractableSpawnCard)egg.spawnCard;
        // Recorded to prove that Generate changes only the clone's limit and never the shared
        // source card.
        int limit = source.maxSpawnsPerStage;
        // Spawning's private static map from each director to its drone plan.
        var plans = (IDictionary)typeof(Spawning).GetField("dronePlans", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var (director, selection) = Director(egg);
        Spawning.Generate(director, selection);

        // Chests keep their card, the drones and the native egg leave their categories, and a
        // fourth category holds the single egg clone.
        Assert.Equal(new[] { 1, 0, 0, 1 }, selection.categories.Select(category => category.cards.Length));
        var eggs = selection.categories[3];
        var clone = (InteractableSpawnCard)eggs.cards[0].spawnCard;
        // The clone takes its weight and limit from the settings, is not skipped under the
        // devotion artifact and reuses the source prefab.
        Assert.Equal(("MelraBexEggs", 2.5f, 4, false, source.prefab), (eggs.name, eggs.selectionWeight, clone.maxSpawnsPerStage, clone.skipSpawnWhenDevotionArtifactEnabled, clone.prefab));
        Assert.NotSame(source, clone);
        Assert.Equal(limit, source.maxSpawnsPerStage);
        var plan = plans[director];
        // round(200 × 1.3 × 0.5 / 4.5) = round(28.9)
        Assert.Equal(29, (int)plan.GetType().GetField("Credits", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plan));

        // In the bazaar, Generate leaves the selection untouched and records no drone plan for the
        // new director.
        Then("stage bazaar");
        (director, selection) = Director(egg);
        Spawning.Generate(director, selection);
        Assert.Equal(new[] { 1, 3, 1 }, selection.categories.Select(category => category.cards.Length));
        Assert.False(plans.Contains(director));
        // Closes the run started above.
        Then("end");
    }
}
