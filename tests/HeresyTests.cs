/*
 * Checks the two lunar conversions driven by the shared pool: the four heresy items turning
 * non-boss companions into the Heretic, and Egocentrism trading one pooled stack for another on a
 * timer. The scenarios run through the test host's command scripts, while the last test calls
 * TeamEgocentrism and GrowthRules.Consume directly, restoring the static timer to its default at
 * the end.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class HeresyTests
{
    /// <summary>
    /// All four must be in the pool before any companion turns; three of them leave pet2 a
    /// Lemurian.
    /// </summary>
    private static readonly string[] HeresyItems =
        ["LunarPrimaryReplacement", "LunarSecondaryReplacement", "LunarUtilityReplacement", "LunarSpecialReplacement"];

    private static string BodyName(string who) => Body(who).name.Replace("(Clone)", "");

    [Fact]
    public void HeresyInThePoolTurnsEveryNonBossCompanionIntoTheHeretic()
    {
        Run("set Companions \"Lemurians per player\" 0", "run 1 seed=3", "give p1 Knurl", "give p1 Syringe", "use p1 golden1", "choose p1 0", "use p1 egg1", "choose p1 0");
        foreach (var item in HeresyItems) Then($"give p1 {item}");
        Then("use p1 egg2", "choose p1 0", "use p1 egg3", "choose p1 0", "use p1 egg4", "choose p1 0");
        Assert.Equal("DevotedLemurianBody", BodyName("pet2"));
        Then("use p1 egg5", "choose p1 0", "tick 1");
        Assert.Equal(new[] { "TitanBody", "HereticBody", "HereticBody", "HereticBody", "HereticBody", "HereticBody" },
            new[] { "pet1", "pet2", "pet3", "pet4", "pet5", "pet6" }.Select(BodyName));
        // Every Heretic holds one of each heresy item, while the Titan from the golden egg holds
        // none.
        Assert.All(HeresyItems, item => Assert.Equal((1, 0), (Held("pet2", item), Held("pet1", item))));
        var drivers = Master("pet2").GetComponent<BaseAI>().skillDrivers.Where(driver => driver).Select(driver => driver.customName).ToArray();
        Assert.Equal(new[] { "AttackHeretic", "ChaseHeretic", "ReturnToLeader", "WaitNearLeader", "WanderHeretic" }, drivers);

        // Forcing pet2 back into a Lemurian body is undone within two ticks.
        Master("pet2").TransformBody("DevotedLemurianBody", false);
        Then("tick 2");
        Assert.Equal("HereticBody", BodyName("pet2"));

        // Items given straight to the Titan's inventory still don't turn a boss form.
        var titan = Master("pet1");
        foreach (var item in HeresyItems) titan.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex(item), 1);
        Then("tick 2");
        Assert.Equal("TitanBody", BodyName("pet1"));
    }

    [Fact]
    public void EgocentrismInThePoolTurnsOneStackEachIntervalWhileACompanionLives()
    {
        Run("set Companions \"Lemurians per player\" 1", "run 1 seed=3", "give p1 Syringe 2", "give p1 LunarSun",
            "use p1 egg1", "choose p1 0", "use p1 egg2", "choose p1 0", "use p1 egg3", "choose p1 0");
        Assert.Equal((2, 1), (Pool("Syringe"), Pool("LunarSun")));

        // The stopwatch stands still in the bazaar.
        Then("stage bazaar", "tick 61", "stage");
        Assert.Equal((2, 1), (Pool("Syringe"), Pool("LunarSun")));

        // Counting from the stage after the bazaar, 59 ticks are not yet the 60-tick interval and
        // 61 are, at which point one Syringe stack becomes a LunarSun stack in both pool and pet.
        Then("tick 59");
        Assert.Equal((2, 1), (Pool("Syringe"), Pool("LunarSun")));
        Then("tick 2");
        Assert.Equal((1, 2), (Pool("Syringe"), Pool("LunarSun")));
        Assert.Equal((1, 2), (Held("pet1", "Syringe"), Held("pet1", "LunarSun")));
        Assert.True(Body("pet1").GetComponent<LunarSunBehavior>());

        // Once pet1 is dead, a full interval passes with no trade.
        Then("kill pet1", "tick 61");
        Assert.Equal((1, 2), (Pool("Syringe"), Pool("LunarSun")));
    }

    [Fact]
    public void RestoreClampsTheTimerAndConsumeTakesOneStackUnlessThePoolHasOne()
    {
        // Null means a full interval of 60; NaN falls back to it, a negative value clamps to 0, a
        // value above the interval clamps down to it, and 12.5 is kept.
        TeamEgocentrism.Restore(null);
        float interval = TeamEgocentrism.Remaining;
        Assert.Equal(60f, interval);
        TeamEgocentrism.Restore(float.NaN);
        Assert.Equal(interval, TeamEgocentrism.Remaining);
        TeamEgocentrism.Restore(-5f);
        Assert.Equal(0f, TeamEgocentrism.Remaining);
        TeamEgocentrism.Restore(1000f);
        Assert.Equal(interval, TeamEgocentrism.Remaining);
        TeamEgocentrism.Restore(12.5f);
        Assert.Equal(12.5f, TeamEgocentrism.Remaining);
        TeamEgocentrism.Restore(null);

        EggContribution[] eggs = [new() { Item = "Syringe", Stacks = 2 }, new() { Item = "Syringe", Stacks = 1 }];
        // With 3 and 1, one stack leaves the last record, so 2 and 1 become 2 and 0; with 1 and 0,
        // every record is zeroed though they hold 5.
        GrowthRules.Consume(eggs, 3, 1);
        Assert.Equal(new[] { 2, 0 }, eggs.Select(egg => egg.Stacks));
        eggs[1].Stacks = 3;
        GrowthRules.Consume(eggs, 1, 0);
        Assert.Equal(new[] { 0, 0 }, eggs.Select(egg => egg.Stacks));
    }
}
