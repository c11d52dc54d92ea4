/*
 * Checks offerings at ordinary eggs through the Host command script. An offered item hatches a
 * companion and enters the pool shared by the owner's companions, and the picker lists only
 * permitted items. The species follows the setting, a full owner feeds a living companion instead,
 * and every failed hatch gives the item back.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class EggTests
{
    [Fact]
    public void AnOfferingHatchesACompanionIntoTheSharedPool()
    {
        // choose p1 7 is out of range and does nothing; choose p1 0 then offers one of the two
        // Syringes.
        string output = Run("run 2 seed=7", "give p1 Syringe 2", "use p1 egg1", "choose p1 7", "choose p1 0");
        Assert.Contains("pet1 hatches: Lemurian (DevotedLemurianBody), owner p1.", output);
        Assert.Equal(1, Held("p1", "Syringe"));
        Assert.Equal((1, 1), (Pool("Syringe"), Pool("LemurianHarness")));
        // The hatched companion holds the pooled Syringe and 10 each of BoostHp and BoostDamage,
        // but the LemurianHarness counted in the pool is not in its inventory.
        Assert.Equal((1, 10, 10, 0), (Held("pet1", "Syringe"), Held("pet1", "BoostHp"), Held("pet1", "BoostDamage"), Held("pet1", "LemurianHarness")));
        Assert.Contains("  0. Soldier's Syringe [Pool ×1]", Then("use p1 egg2"));
        // The same option line follows the language setting.
        Assert.Contains("  0. Шприц солдата [Пул ×1]", Then("language ru", "use p1 egg2"));
        // The owner's second companion receives what the pool already holds.
        Then("language en", "give p1 Hoof", "use p1 egg2", "choose p1 1");
        Assert.Equal((1, 1), (Held("pet2", "Syringe"), Held("pet2", "Hoof")));
    }

    [Fact]
    public void EggOptionsOfferGreenAndRedItemsButNoBossTemporaryOrRestrictedOnes()
    {
        // Of the nine give commands only five items are offered; option 3 is the permanent Crowbar
        // and option 4 the temporary stack.
        Run("run 1 seed=7", "give p1 Feather", "give p1 Behemoth", "give p1 Knurl", "give p1 ArmorReductionOnHit", "give p1 AqueductAegis",
            "give p1 ShatteringJustice", "give p1 HolyWater", "give p1 Crowbar", "give p1 Crowbar 1 temporary");
        string output = Then("use p1 egg1");
        Assert.Contains("5 option(s)", output);
        Assert.Contains("0. Hopoo Feather", output);
        Assert.Contains("1. Brilliant Behemoth", output);
        Assert.Contains("2. Shattering Justice [Pool ×0] — Shattering Justice: A hallowed item.", output);
        Assert.Contains("4. Crowbar [temporary]", output);
        // The temporary stack can't be offered, and offering the permanent one keeps it.
        Then("choose p1 4");
        Assert.Null(Session["pet1"]);
        Then("choose p1 3");
        var crowbar = ItemCatalog.FindItemIndex("Crowbar");
        Assert.Equal((1, 0, 1), (Held("pet1", "Crowbar"), Held("p1", "Crowbar"), Master("p1").inventory.GetItemCountTemporary(crowbar)));
    }

    [Fact]
    public void SpeciesFollowTheSettingAndItsExpansions()
    {
        string beetle = Run("set Companions \"Companion species\" Beetle", "run 1 seed=7", "give p1 Syringe", "use p1 egg1", "choose p1 0", "show");
        Assert.Contains("pet1 hatches: Beetle (BeetleBody)", beetle);
        Assert.Contains("drivers: AttackBeetle, ChaseBeetle, ReturnToLeader, WaitNearLeader, WanderBeetle", beetle);
        string gup = Then("set Companions \"Companion species\" Gup", "run 1 seed=7");
        // Gup needs DLC1 in the run and this run has none, so Lemurians hatch instead.
        Assert.Contains("Companion species Gup requires DLC1 in the run. Falling back to Lemurians.", gup);
        // With Lemurians per player at 0, p1 still hatches three companions; its first and third
        // are Lynx2Body, its second is LynxArcherBody, and p2's first is Lynx2Body.
        string lynx = Then("set Companions \"Companion species\" Lynx", "set Companions \"Lemurians per player\" 0", "run 2 seed=7 dlc=DLC4",
            "give p1 Syringe 3", "give p2 Syringe", "use p1 egg1", "choose p1 0", "use p1 egg2", "choose p1 0", "use p2 egg3", "choose p2 0", "use p1 egg4", "choose p1 0");
        Assert.Equal(new[] { "Lynx2Body", "LynxArcherBody", "Lynx2Body", "Lynx2Body" },
            new[] { "pet1", "pet2", "pet3", "pet4" }.Select(pet => Body(pet).name.Replace("(Clone)", "")));
        Assert.Equal(Master("p2"), Master("pet3").minionOwnership.ownerMaster);
    }

    [Fact]
    public void AtTheLimitTheOfferingGoesToALivingCompanion()
    {
        // With a limit of 1, p1's second Syringe goes to pet1 instead of hatching a new companion.
        string output = Run("set Companions \"Lemurians per player\" 1", "run 1 seed=7", "give p1 Syringe 2", "use p1 egg1", "choose p1 0", "use p1 egg2", "choose p1 0");
        Assert.Contains("egg2 is gone.", output);
        Assert.Null(Session["pet2"]);
        Assert.Equal((2, 2), (Pool("Syringe"), Held("pet1", "Syringe")));
        Assert.Equal(2, LemurProgress.For(Get<DevotedLemurianController>("pet1")).Offerings(Get<DevotedLemurianController>("pet1")).Sum(egg => egg.Stacks));
        // An offering at a full owner also gives the player team experience.
        Assert.True(TeamManager.instance.GetTeamExperience(TeamIndex.Player) > 0);
    }

    /// <summary>Offers p1's Syringe to egg1 without letting the egg hatch yet.</summary>
    private static LemurianEggController PendingOffering()
    {
        // SubmitChoice takes the Syringe at once, but the hatch happens on a later frame, so
        // callers can break the egg, its owner or the run before Engine.RunFrame.
        Run("run 1 seed=7", "give p1 Syringe", "use p1 egg1");
        var egg = Get<LemurianEggController>("egg1");
        egg.GetComponent<PickupPickerController>().SubmitChoice(0);
        Assert.Equal(0, Held("p1", "Syringe"));
        return egg;
    }

    [Fact]
    public void EveryFailedHatchRefunds()
    {
        // Each case starts a fresh session with one pending offering and breaks something before
        // the hatch frame.
        var egg = PendingOffering();
        egg.masterPrefab = null;
        Engine.RunFrame();
        Assert.Single(Engine.Errors);
        Assert.Equal(1, Held("p1", "Syringe"));
        Assert.True(egg.GetComponent<PickupPickerController>().available);

        egg = PendingOffering();
        Object.Destroy(egg.gameObject);
        Engine.FlushDestroyed();
        Assert.Equal(1, Held("p1", "Syringe"));

        egg = PendingOffering();
        var position = egg.transform.position;
        // Without the owner's master, the Syringe can't go back to an inventory, so it drops as a
        // pickup at the egg's position.
        Object.Destroy(Master("p1").gameObject);
        Engine.FlushDestroyed();
        Engine.RunFrame();
        Assert.True(egg.GetComponent<PickupPickerController>().available);
        Assert.Contains(Object.FindObjectsOfType<GenericPickupController>(), pickup =>
            pickup.transform.position.Equals(position) && pickup.pickup.pickupIndex == PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Syringe")));

        egg = PendingOffering();
        var run = RoR2.Run.instance;
        // A second Run replaces Run.instance for one frame; the pending hatch is dropped without a
        // refund, and the original instance is put back.
        var other = new GameObject("OtherRun").AddComponent<RoR2.Run>();
        Engine.RunFrame();
        RoR2.Run.instance = run;
        Object.Destroy(other.gameObject);
        Assert.Equal(0, Held("p1", "Syringe"));
        Assert.False(Object.FindObjectsOfType<DevotedLemurianController>().Any());
        Assert.True(egg.GetComponent<PickupPickerController>().available);
    }
}
