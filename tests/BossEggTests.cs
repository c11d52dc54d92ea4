/*
 * Drives whole sessions through the Host command script to check boss companions hatched from boss
 * items at golden eggs. Run starts a fresh session and returns its output, Then continues the same
 * session, and Held, Pool and Body read the resulting state. The tests cover hatching, converting
 * a living boss companion once the per-player limit is reached, the picker ignoring stale choices,
 * and the refund when a hatch fails.
 */
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class BossEggTests
{
    [Fact]
    public void ABossItemHatchesABossFormAndAtTheLimitConvertsOne()
    {
        // p1 first hatches pet1 from the Syringe at egg1, so the Stone Titan becomes pet2 and
        // Hatched reaches 2.
        string output = Run("run 1 seed=3", "give p1 Syringe", "give p1 Knurl", "use p1 egg1", "choose p1 0", "use p1 golden1");
        Assert.Contains("1 option(s)", output);
        Assert.Contains("  0. Titanic Knurl [Stone Titan]", output);
        output = Then("choose p1 0");
        Assert.Contains("pet2 hatches: Stone Titan (TitanBody), owner p1.", output);
        Assert.Contains("golden1 is gone.", output);
        // The boss item leaves p1's inventory but, unlike the Syringe, never enters the shared
        // pool.
        Assert.Equal((0, 0, 1), (Held("p1", "Knurl"), Pool("Knurl"), Pool("Syringe")));
        Assert.Equal(2, RunStatistics.Current.Hatched);

        Then("stage", "stage", "give p1 BeetleGland", "hit none pet2 1000");
        float fraction = Body("pet2").healthComponent.healthFraction;
        output = Then("use p1 golden2", "choose p1 0");
        Assert.Contains("  0. Queen's Gland [Beetle Queen]", output);
        // With pet2 already hatched, the only option converts it and shows its health rounded up:
        // a fraction of 0.427 prints 43%.
        Assert.Contains($"  0. Queen's Gland [1. Stone Titan ({Mathf.CeilToInt(fraction * 100)}%)]", output);
        Assert.DoesNotContain("  1. ", output);
        Assert.Contains("golden2 is gone.", Then("choose p1 0"));
        Assert.Equal("BeetleQueen2Body", Body("pet2").name.Replace("(Clone)", ""));
        // The conversion swaps pet2's body but keeps its health fraction to two decimals and is
        // not counted as another hatch.
        Assert.Equal(fraction, Body("pet2").healthComponent.healthFraction, 2);
        Assert.Equal((0, 2), (Held("p1", "BeetleGland"), RunStatistics.Current.Hatched));

        // The companion queen's skill summons nothing, while the hostile queen q still summons a
        // Beetle Guard.
        Assert.DoesNotContain("appears", Then("spawn q BeetleQueen2Body", "skill pet2"));
        Assert.Contains("appears: Beetle Guard", Then("skill q"));
    }

    [Fact]
    public void CompanionBossSunAndTethersPickOnlyEnemies()
    {
        Run("set Companions \"Boss pets per player\" 2", "run 1 seed=3", "give p1 ParentEgg", "give p1 SiphonOnLowHealth", "use p1 golden1", "choose p1 0",
            "stage", "stage", "use p1 golden2", "choose p1 0", "spawn e LemurianBody");
        var near = Body("e").transform.position;
        string output = Then($"move pet1 {(int)near.x} 0 {(int)near.z}", $"move pet2 {(int)near.x} 0 {(int)near.z}", "skill pet1", "skill pet2");
        Assert.Contains("The sun burns: e.", output);
        Assert.Contains("Tethered: e.", output);
        Assert.DoesNotContain("appears", output);
    }

    [Fact]
    public void SelectIgnoresStaleAndWrongStepChoicesAndRebuildsWhenTheTargetOrItemIsGone()
    {
        // With a limit of 0, the run spawns no golden egg at all.
        Assert.DoesNotContain("golden", Run("set Companions \"Boss pets per player\" 0", "run 1 seed=3"));
        Run("run 1 seed=3", "give p1 Knurl", "give p1 BeetleGland", "use p1 golden1", "choose p1 0", "stage", "stage",
            "set Companions \"Boss pets per player\" 0", "use p1 golden2", "choose p1 0");
        var picker = Get<PickupPickerController>("golden2");
        Assert.Equal(0, picker.options[0].pickup.upgradeValue);
        Then("set Companions \"Boss pets per player\" 1");
        // Indices outside the listed options leave the options untouched.
        picker.HandlePickupSelected(int.MinValue);
        picker.HandlePickupSelected(5);
        Assert.Equal(0, picker.options[0].pickup.upgradeValue);
        // The options were built at limit 0; a choice made after the limit became 1 carries
        // nothing out and rebuilds them with a nonzero upgradeValue.
        Then("choose p1 0");
        Assert.NotEqual(0, picker.options[0].pickup.upgradeValue);
        Then("set Companions \"Boss pets per player\" 2");
        picker.HandlePickupSelected(0);
        Assert.NotEqual(0, picker.options[0].pickup.upgradeValue);
        Assert.Equal(1, Held("p1", "BeetleGland"));
        // Once pet1 is dead, the choice again carries nothing out, the options are rebuilt with
        // upgradeValue 0, and BeetleGland stays with p1.
        Then("kill pet1", "choose p1 0");
        Assert.Equal(0, picker.options[0].pickup.upgradeValue);
        Assert.Equal(1, Held("p1", "BeetleGland"));

        Master("p1").inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("BeetleGland"), 1);
        // Without the item the rebuilt list is empty, yet golden2 stays in the session.
        string output = Then("choose p1 0");
        Assert.Contains("0 option(s)", output);
        Assert.True(Session["golden2"]);
    }

    [Fact]
    public void AFailedHatchRefundsTheItemAndFreesTheEgg()
    {
        Run("run 1 seed=3", "give p1 Knurl", "use p1 golden1");
        var egg = Get<LemurianEggController>("golden1");
        var master = egg.masterPrefab;
        // A null masterPrefab makes the hatch fail after Knurl was already taken.
        egg.masterPrefab = null;
        Assert.Contains("The command failed", Then("choose p1 0"));
        Assert.Equal(1, Held("p1", "Knurl"));
        Assert.Null(Session["pet1"]);
        Assert.Contains("  0. Titanic Knurl [Stone Titan]", Then("use p1 golden1"));
        egg.masterPrefab = master;
        Assert.Contains("pet1 hatches: Stone Titan", Then("choose p1 0"));
        Assert.Equal(0, Held("p1", "Knurl"));
    }
}
