/*
 * Checks companion growth through scripts of console commands that Run and Then send to the test
 * host, whose printed output they return, and through direct calls into GrowthRules,
 * CompanionInventory, SharedInventory and ItemGrowth. Hatch is the usual setup: settings first,
 * then one player hatches one companion per item, numbered pet1, pet2 and so on. The scenario
 * tests read results through Pool, Held, Level and Aspects after boss and tick commands. The
 * GrowthRules test works only on plain EggContribution records, with no host state.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Xunit;
using static MelraBex.GrowthRules;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class GrowthTests
{
    /// <summary>After these settings, p1 starts a run and hatches one companion from each item in turn.</summary>
    private static void Hatch(string[] settings, params string[] items) => Run(settings.Append("run 1 seed=7")
        .Concat(items.SelectMany((item, i) => new[] { $"give p1 {item}", $"use p1 egg{i + 1}", "choose p1 0" })).ToArray());

    private static int Level(string pet) => Get<DevotedLemurianController>(pet).DevotedEvolutionLevel;
    /// <summary>
    /// Lists the distinct elite buffs on pet1's body, sorted and space-joined, so two results
    /// compare equal however the buffs were gained or stacked.
    /// </summary>
    private static string Aspects() => string.Join(" ", Body("pet1").ActiveBuffs.Select(BuffCatalog.GetBuffDef).Where(buff => buff.isElite).Select(buff => buff.name).Distinct().Order());
    private static EggContribution Egg(string item, int stacks, int bosses = 0, long last = 0) => new() { Item = item, Stacks = stacks, Bosses = bosses, LastAward = last };

    [Fact]
    public void BossesEvolveEveryCompanionAndGrowTheSharedPool()
    {
        Run("run 2 seed=7", "give p1 Syringe", "give p2 Hoof", "use p1 egg1", "choose p1 0", "use p2 egg2", "choose p2 0");
        // Each player's single item lands in the shared pool once, beside a LemurianHarness, and
        // p2's companion sees the whole pool, p1's Syringe included.
        Assert.Contains("Pool: Syringe ×1, LemurianHarness ×1, Hoof ×1\n  controller of p2: Syringe ×1, LemurianHarness ×1, Hoof ×1\n", Then("show"));
        Assert.Equal((1, 1, 10), (Held("pet2", "Syringe"), Held("pet2", "Hoof"), Held("pet2", "BoostHp")));
        Then("boss");
        // One boss raises both companions to level 1, doubles each pooled item and takes BoostHp
        // from 10 to 20 on both.
        Assert.Equal((1, 1, 2, 2, 20, 20), (Level("pet1"), Level("pet2"), Pool("Syringe"), Pool("Hoof"), Held("pet1", "BoostHp"), Held("pet2", "BoostHp")));
        // The Elder Lemurian keeps the health fraction of the body it replaces.
        Then("hit none pet1 120", "boss");
        // 900 of 1800 is the one-half fraction pet1 kept after the 120-point hit, carried into the
        // larger body.
        Assert.Equal((900f, 1800f), (Body("pet1").healthComponent.health, Body("pet1").healthComponent.fullHealth));
        foreach (var pet in new[] { "pet1", "pet2" })
            Assert.Equal(("DevotedLemurianBruiserBody(Clone)", EquipmentIndex.None, 10), (Body(pet).name, Master(pet).inventory.currentEquipmentIndex, Held(pet, "BoostHp")));

        // With Beetle as species, two bosses show the guard body at level 2; the Gup line needs
        // DLC1 in the run and passes through GeepBody at level 2 before GupBody at level 3.
        Hatch(["set Companions \"Companion species\" Beetle"], "Syringe");
        Assert.Contains("BeetleGuardAllyBody level 2", Then("boss", "boss", "show"));
        Then("set Companions \"Companion species\" Gup", "run 1 seed=7 dlc=DLC1", "give p1 Syringe", "use p1 egg1", "choose p1 0");
        Assert.Contains("GeepBody level 2", Then("boss", "boss", "show"));
        Assert.Contains("GupBody level 3", Then("boss", "show"));
    }

    [Fact]
    public void GrowthFollowsPresetIntervalModeAndCapAndSkipsTheDead()
    {
        Hatch(["set Items \"Growth preset\" Tuned"], "Feather", "Syringe", "ShatteringJustice");
        // Under Tuned, the Syringe grows at every boss, Feather at every second boss and
        // ShatteringJustice only at the third.
        Assert.Contains("Pool: Feather ×1, LemurianHarness ×1, Syringe ×2, ShatteringJustice ×1\n", Then("boss", "show"));
        Assert.Contains("Pool: Feather ×2, LemurianHarness ×1, Syringe ×3, ShatteringJustice ×1\n", Then("boss", "show"));
        Then("boss");
        Assert.Equal(2, Pool("ShatteringJustice"));
        Hatch(["set Items \"Growth preset\" Manual", "set Items \"Interval - White\" 0"], "Syringe");
        Assert.Contains("Pool: Syringe ×1,", Then("boss", "boss", "show"));
        // PerItem gives one award for the item, not one per egg: two Syringe eggs make 2, and one
        // boss brings them to 3, not 4.
        Hatch(["set Items \"Stack awards\" PerItem"], "Syringe", "Syringe");
        Assert.Contains("Pool: Syringe ×3,", Then("boss", "show"));
        Hatch([], "LunarDagger");
        Assert.Contains("Pool: LunarDagger ×2,", Then("boss", "boss", "boss", "show"));

        Hatch([], "Syringe", "Hoof");
        // ExtraLife lets pet1 come back while pet2 stays dead; a boss while both are down levels
        // no one and grows neither item.
        Then("give pet1 ExtraLife", "kill pet1", "kill pet2", "boss");
        Assert.Equal((0, 1, 1), (Level("pet1"), Pool("Syringe"), Pool("Hoof")));
        // Once pet1 is back, the next boss levels it and grows its Syringe, while the dead pet2's
        // Hoof stays at 1 in the pool.
        Then("tick 3", "boss");
        Assert.Equal((1, 2, 1), (Level("pet1"), Pool("Syringe"), Pool("Hoof")));
    }

    [Fact]
    public void AspectsComeWithLevelsUpToTheLimitAndOnlyWhenAllowed()
    {
        // Two aspects per companion with AffixRed and AffixBlue barred; the first boss gives an
        // ice aspect as equipment, which shows on the body as AffixWhite.
        Hatch(["set Companions \"Aspects per companion\" 2", "set Companions \"Allow AffixRed\" false", "set Companions \"Allow AffixBlue\" false"], "Syringe");
        Then("boss", "tick 1");
        Assert.Equal(("EliteIceEquipment", "AffixWhite"), (EquipmentCatalog.GetEquipmentDef(Master("pet1").inventory.currentEquipmentIndex).name, Aspects()));
        Then("boss", "boss", "tick 1");
        Assert.Contains(Aspects(), new[] { "AffixWhite", "AffixPoison", "AffixHaunted" });
        // From level 4 to 12 every boss must leave exactly two aspects on the body, never a barred
        // one, while the stored record holds one or two.
        for (int level = 4; level <= 12; level++)
        {
            Then("boss", "tick 1");
            Assert.Equal((2, 0), (Aspects().Split(' ').Length, Aspects().Split(' ').Intersect(["AffixRed", "AffixBlue"]).Count()));
            Assert.InRange(LemurProgress.For(Get<DevotedLemurianController>("pet1")).Data.Aspects.Count, 1, 2);
        }
    }

    [Fact]
    public void GrowthRulesPickAwardsAndKeepTheLedgerInStep()
    {
        // Only old and recent are eligible: boss counts 3 and 6 fall on an interval of 3 and 4
        // does not, and the zero-stack, printed and converted records are skipped.
        EggContribution old = Egg("A", 1, 6, 1), recent = Egg("A", 1, 3, 5), printed = Egg("A", 1, 3), converted = Egg("A", 1, 3);
        printed.Printed = converted.Converted = true;
        var eggs = new[] { recent, Egg("A", 1, 4), Egg("A", 0, 3), printed, converted, old };
        var (each, one) = (GrowthMode.PerContribution, GrowthMode.PerItem);
        int Awards(GrowthMode mode, int interval, int current, int cap) => SelectAwards(eggs, interval, mode, current, cap).Count();
        Assert.Equal(new[] { old, recent }, SelectAwards(eggs, 3, each, 0, 0));
        // With cap 0 there is no limit, and old comes first because its LastAward of 1 is earlier
        // than 5; the cap counts current stacks, so 9 of 10 leaves room for one award and 12 or 10
        // of 10 for none, PerItem gives one award in all, and interval 0 gives none.
        Assert.Equal((1, 1, 0, 0, 0), (Awards(each, 3, 9, 10), Awards(one, 3, 0, 0), Awards(each, 0, 0, 0), Awards(each, 3, 12, 10), Awards(one, 3, 10, 10)));

        EggContribution payment = Egg("A", 3), other = Egg("A", 1);
        (payment.PetId, other.PetId) = ("p", "q");
        var ledger = new List<EggContribution> { payment };
        // Two prints from the same payment merge into one printed B record of 2 for pet p and
        // leave A at 1.
        Print(payment, "B", ledger);
        Print(payment, "B", ledger);
        Absorb([payment, other], 2, 1, "C", ledger);
        Absorb([], 0, 0, "C", ledger);
        Absorb([], 0, 0, "C", ledger);
        Assert.Equal("A1p B2p printed C1q converted C2 converted", string.Join(" ", ledger.Select(egg => $"{egg.Item}{egg.Stacks}{egg.PetId}{(egg.Printed ? " printed" : egg.Converted ? " converted" : "")}")));
        Absorb([payment, other], 1, 1, "C", ledger);
        Assert.Equal(new Dictionary<string, int> { ["B"] = 2, ["C"] = 4 }, Totals(ledger));

        var saved = new[] { Egg("A", 2), Egg("A", 2), Egg("B", 1) };
        // A's records hold 4 against a saved total of 3, so the later one drops to 1; B, absent
        // from the totals, drops to 0; C, with no record, comes back as one unassigned loss of 2.
        var loss = Assert.Single(ReconcileSavedTotals(saved, new() { ["A"] = 3, ["C"] = 2 }, out bool adjusted));
        Assert.Equal((2, 1, 0, true, "C", 2, true), (saved[0].Stacks, saved[1].Stacks, saved[2].Stacks, adjusted, loss.Item, loss.Stacks, loss.Unassigned));
        Assert.Empty(ReconcileSavedTotals([Egg("A", 1)], new() { ["A"] = 1 }, out adjusted));
        var original = RestoreOriginal("A", 2, 1);
        Assert.Equal((false, 2, 2, 0), (adjusted, original.Stacks, original.Bosses, RestoreOriginal("A", 0, 5).Stacks));
    }

    [Fact]
    public void CompanionSyncAdoptsOnARestoreCapsRemovalsAndKeepsHeresyOffBossForms()
    {
        Hatch([], "Syringe");
        Then("give pet1 Hoof 5");
        var (pet, hoof) = (Get<DevotedLemurianController>("pet1"), Egg("Hoof", 3));
        LemurProgress.For(pet).Data.Contributions.Add(hoof);
        CompanionInventory.BeginRestore(pet);
        Assert.Null(CompanionInventory.Snapshot(pet));
        CompanionInventory.FinishRestore(pet);
        // Finishing the restore adopts the recorded 3 into the pool and the snapshot but leaves
        // the 5 the pet was handed directly.
        Assert.Equal((3, 5, 3), (Pool("Hoof"), Held("pet1", "Hoof"), CompanionInventory.Snapshot(pet)["Hoof"]));
        Master("pet1").inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("Hoof"), 3);
        hoof.Stacks = 1;
        // The pet has already lost 3 by itself and holds 2; when the record falls to 1, the flush
        // brings pool and pet to 1 each, not the pet to 0.
        SharedInventory.Mark(hoof);
        SharedInventory.Flush();
        Assert.Equal((1, 1), (Pool("Hoof"), Held("pet1", "Hoof")));

        // golden1 with Knurl hatches pet1 in a boss form, which gets no heresy item even though
        // the pool has one and pet2 holds it.
        Run("run 1 seed=7", "give p1 Knurl", "give p1 LunarPrimaryReplacement", "use p1 golden1", "choose p1 0", "use p1 egg1", "choose p1 0");
        Assert.Equal((1, 0, 1), (Pool("LunarPrimaryReplacement"), Held("pet1", "LunarPrimaryReplacement"), Held("pet2", "LunarPrimaryReplacement")));
    }

    [Fact]
    public void ANestedBatchDoesNotOwnItAndAFailedBatchAwardsNothing()
    {
        Hatch([], "Syringe");
        var (egg, sequence) = (LemurProgress.For(Get<DevotedLemurianController>("pet1")).Data.Original, ItemGrowth.Sequence);
        Assert.True(ItemGrowth.BeginBatch());
        Assert.False(ItemGrowth.BeginBatch());
        // The nested end must leave the batch open, and the owner's failed end must drop the egg
        // collected in the meantime, leaving Sequence and the egg untouched.
        ItemGrowth.EndBatch(false, true);
        ItemGrowth.Collect(egg);
        ItemGrowth.EndBatch(true, false);
        Assert.Equal((false, 1, 1, sequence), (ItemGrowth.BatchActive, egg.Stacks, egg.Bosses, ItemGrowth.Sequence));
        Then("boss");
        // A real boss still awards the egg and moves Sequence by exactly one.
        Assert.Equal((2, 2, sequence + 1, 2), (egg.Stacks, egg.Bosses, ItemGrowth.Sequence, Pool("Syringe")));
    }
}
