/*
 * Checks the flock printer, which trades one pooled stack for its printed item across every
 * companion, paying from one contribution record. Flock sets up four companions over two players
 * with Hoof pooled twice, and the tests drive the picker through use and choose commands or call
 * SharedInventory.TryPrint directly.
 */
using System.Linq;
using RoR2;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class PrinterTests
{
    private static LemurProgress Progress(string pet) => LemurProgress.For(Get<DevotedLemurianController>(pet));

    /// <summary>
    /// Sums the stacks in pet records marked printed for one item, showing which companion the
    /// print was booked to.
    /// </summary>
    private static int Printed(string pet, string item) =>
        Progress(pet).Data.Contributions.Where(egg => egg.Printed && egg.Item == item).Sum(egg => egg.Stacks);

    /// <summary>pet1 (p1) holds Syringe, pet2 (p2) Hoof, pet3 (p1) Hoof, pet4 (p2) Feather; flock1 prints Syringe.</summary>
    private static string Flock() => Run("run 2 seed=3", "give p1 Syringe", "give p1 Hoof", "give p2 Hoof", "give p2 Feather",
        "use p1 egg1", "choose p1 0", "use p2 egg2", "choose p2 0", "use p1 egg3", "choose p1 0", "use p2 egg4", "choose p2 0");

    [Fact]
    public void AFlockPrinterTradesOnePoolStackForItsItem()
    {
        Flock();
        // Hoof is 2 because both players offered one.
        Assert.Equal((1, 2, 1), (Pool("Syringe"), Pool("Hoof"), Pool("Feather")));
        string output = Then("use p1 flock1");
        Assert.Contains("p1 uses flock1: \"Print for the flock: Soldier's Syringe\".", output);
        // Only Hoof is offered; Feather, though pooled, is not listed.
        Assert.Contains("1 option(s)", output);
        Assert.Contains("  0. Paul's Goat Hoof [Pool ×2]", output);
        // A second player is refused while p1's picker is open.
        Assert.Contains("p2 can't use flock1 \"Print for the flock: Soldier's Syringe\": busy or unaffordable.", Then("use p2 flock1"));

        // An out-of-range choice changes nothing and leaves the picker open for the next one.
        Then("choose p1 5");
        Assert.Equal((1, 2), (Pool("Syringe"), Pool("Hoof")));
        Then("choose p1 0");
        Assert.Equal((2, 1), (Pool("Syringe"), Pool("Hoof")));
        foreach (var pet in new[] { "pet1", "pet2", "pet3", "pet4" })
            Assert.Equal((2, 1), (Held(pet, "Syringe"), Held(pet, "Hoof")));
        // p1 bought, so the printed Syringe is booked to pet3, p1's Hoof companion, not to p2's
        // pet2.
        Assert.Equal((1, 0), (Printed("pet3", "Syringe"), Printed("pet2", "Syringe")));
        Assert.DoesNotContain(Progress("pet3").Offerings(Get<DevotedLemurianController>("pet3")), egg => egg.Item == "Hoof");

        Assert.Contains("p1 has no picker open.", Then("choose p1 0"));
        Assert.Equal(1, Pool("Hoof"));
        Assert.Contains("  0. Paul's Goat Hoof [Pool ×1]", Then("use p1 flock1"));
    }

    [Fact]
    public void APrintWithNoPayableStackChangesNothing()
    {
        Flock();
        // With RemoveContribution, killing both Hoof holders empties Hoof from the pool while p1's
        // picker stays open, so choosing it pays nothing and prints nothing.
        Then("set Items \"Items after death\" RemoveContribution", "use p1 flock1", "kill pet2", "kill pet3");
        Assert.Equal(0, Pool("Hoof"));
        Then("choose p1 0");
        Assert.Equal(1, Pool("Syringe"));
        Assert.NotNull(Get<PickupPickerController>("flock1").panel);

        var syringe = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe"));
        var crowbar = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Crowbar"));
        // A Crowbar placed in the pool with no record behind it can't pay for a print, and is not
        // listed later either.
        SharedInventory.Pool.GiveItemPermanent(crowbar.itemIndex, 1);
        Assert.False(SharedInventory.TryPrint(crowbar, syringe, Master("p1")));
        Assert.Equal((1, 1), (Pool("Syringe"), Pool("Crowbar")));
        Assert.Contains("0 option(s)", Then("move p1 0 0 0", "use p1 flock1"));
    }

    [Fact]
    public void TryPrintPaysFromTheBuyersCompanionsThenRetiredOnesAndTheLastStackClearsEveryRecord()
    {
        Flock();
        var hoof = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Hoof"));
        var syringe = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe"));
        Assert.True(SharedInventory.TryPrint(hoof, syringe, Master("p1")));

        Then("kill pet2");
        Assert.Equal(1, Pool("Hoof"));
        // p1's own Hoof companion paid the first print, so the second is paid from the dead pet2's
        // record, and pet3's printed total stays 1.
        Assert.True(SharedInventory.TryPrint(hoof, syringe, Master("p1")));
        Assert.Equal((0, 3), (Pool("Hoof"), Pool("Syringe")));
        Assert.Equal(1, Printed("pet3", "Syringe"));

        Then("give p1 Hoof", "use p1 egg5", "choose p1 0", "give p2 Hoof", "use p2 egg6", "choose p2 0");
        Assert.Equal(2, Pool("Hoof"));
        // With one Hoof left in the pool against two records, p2's print spends the last stack and
        // every Hoof record goes, so no companion holds Hoof.
        SharedInventory.Pool.RemoveItemPermanent(hoof.itemIndex, 1);
        Assert.True(SharedInventory.TryPrint(hoof, syringe, Master("p2")));
        Assert.Empty(SharedInventory.Contributions("Hoof"));
        Assert.Equal((0, 4), (Pool("Hoof"), Pool("Syringe")));
        Assert.Equal((0, 0), (Held("pet1", "Hoof"), Held("pet5", "Hoof")));
    }
}
