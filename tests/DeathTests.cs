/*
 * Checks what a dead companion's offered items do under each Items after death policy, how an
 * offered extra life revives a companion, and which contributions RemoveContribution drops on the
 * ground. Hatch starts a fresh two-player session, so pickups from an earlier Hatch are gone, and
 * Ground lists every pickup lying in the scene.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class DeathTests
{
    /// <summary>Under this policy, p1 hatches pet1 from the first item and p2 hatches pet2 from the second.</summary>
    private static void Hatch(string policy, string second, string first = "Syringe") => Run($"set Items \"Items after death\" {policy}", "run 2 seed=7",
        $"give p1 {first}", $"give p2 {second}", "use p1 egg1", "choose p1 0", "use p2 egg2", "choose p2 0");

    /// <summary>
    /// Each pickup prints as its item name and position, joined by spaces, so an empty string means
    /// nothing dropped.
    /// </summary>
    private static string Ground() => string.Join(" ", Object.FindObjectsOfType<GenericPickupController>()
        .Select(pickup => $"{ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex).itemIndex).name}@{pickup.transform.position}"));

    [Fact]
    public void DeathPoliciesKeepOrRemoveTheDeadCompanionsOfferings()
    {
        Hatch("KeepForRun", "Hoof");
        Assert.Contains("pet1 is gone.", Then("kill pet1"));
        Assert.Equal((1, 1, 1, 1), (Pool("Syringe"), Pool("Hoof"), Held("pet2", "Syringe"), Held("pet2", "Hoof")));
        // An unknown name only prints a message.
        Assert.Equal("There is no pet9.\n", Then("kill pet9"));

        Hatch("RemoveContribution", "LunarDagger");
        var (first, second) = (Body("pet1").corePosition, Body("pet2").corePosition);
        // The Syringe leaves the pool and pet2, 2 stacks are counted as lost, and it drops as one
        // white scrap at pet1's recorded position.
        Then("boss", "kill pet1");
        Assert.Equal((0, 2, 0, 2), (Pool("Syringe"), Pool("LunarDagger"), Held("pet2", "Syringe"), RunStatistics.Current.ItemsLostOnDeath));
        Assert.Equal($"ScrapWhite@{first}", Ground());
        // With lunar drops on, the LunarDagger drops as itself where pet2 stood, and the lost
        // count grows from 2 to 4.
        Then("set Items \"Drop - Lunar\" true", "kill pet2");
        Assert.Equal((0, 4), (Pool("LunarDagger"), RunStatistics.Current.ItemsLostOnDeath));
        Assert.Equal($"ScrapWhite@{first} LunarDagger@{second}", Ground());

        Hatch("RemoveContribution", "ShatteringJustice", "ShatteringJustice");
        second = Body("pet2").corePosition;
        // A hallowed item drops nothing by default; with Drop - Hallowed on, it drops as itself.
        Then("kill pet1");
        Assert.Equal("", Ground());
        Then("set Items \"Drop - Hallowed\" true", "kill pet2");
        Assert.Equal($"ShatteringJustice@{second}", Ground());

        Hatch("KeepUntilWipe", "Hoof");
        // Under KeepUntilWipe, the items stay while any companion lives and leave the pool when
        // the last one dies, while LemurianHarness stays.
        Then("kill pet1");
        Assert.Equal((1, 1), (Pool("Syringe"), Pool("Hoof")));
        Then("kill pet2");
        Assert.Equal((0, 0, 1), (Pool("Syringe"), Pool("Hoof"), Pool("LemurianHarness")));
    }

    [Fact]
    public void ARevivalSpendsOneSharedExtraLifeOnce()
    {
        Hatch("KeepForRun", "Hoof", "ExtraLife");
        Then("boss", "boss");
        var pet = Get<DevotedLemurianController>("pet1");
        var record = LemurProgress.For(pet).GetOriginal(pet);
        // After the first death, the record and the pool still hold 2; after tick 3, pet1 is alive
        // again with 2 ExtraLife and 1 ExtraLifeConsumed.
        Assert.Contains("pet1 dies.", Then("kill pet1"));
        Assert.Equal((2, 2, 2), (record.Stacks, Pool("ExtraLife"), Held("pet2", "ExtraLife")));
        Then("tick 3");
        Assert.Equal((true, 2, 1), (Body("pet1").healthComponent.alive, Held("pet1", "ExtraLife"), Held("pet1", "ExtraLifeConsumed")));

        var body = Body("pet1");
        // The body is killed by damage and the death handler is also called directly, yet the
        // death takes only one stack, 2 -> 1.
        body.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, damageType = DamageType.BypassArmor });
        pet.OnDevotedBodyDead();
        Assert.Equal((1, 1), (record.Stacks, Pool("ExtraLife")));
        Then("tick 3");
        Assert.Equal((true, 1, 2), (Body("pet1").healthComponent.alive, Held("pet1", "ExtraLife"), Held("pet1", "ExtraLifeConsumed")));
    }

    [Fact]
    public void PrintedConvertedUnassignedOrBodilessOfferingsLeaveWithoutADrop()
    {
        Hatch("RemoveContribution", "Hoof");
        var (controller, body) = (Object.FindObjectOfType<DevotionInventoryController>(), Body("pet1"));
        var eggs = Enumerable.Range(0, 5).Select(_ => new EggContribution { Item = "Syringe", Stacks = 2 }).ToArray();
        (eggs[0].Printed, eggs[1].Converted, eggs[2].Unassigned) = (true, true, true);
        // Printed, converted and unassigned offerings, and one removed with a null body, drop
        // nothing and end with 0 stacks.
        foreach (var egg in eggs.Take(3)) LemurProgress.RemoveContribution(egg, controller, body);
        LemurProgress.RemoveContribution(eggs[3], controller, null);
        Assert.Equal(("", 0), (Ground(), eggs.Take(4).Sum(egg => egg.Stacks)));
        LemurProgress.RemoveContribution(eggs[4], controller, body);
        // The second removal of the same offering adds no second scrap.
        LemurProgress.RemoveContribution(eggs[4], controller, body);
        Assert.Equal($"ScrapWhite@{body.corePosition}", Ground());
    }
}
