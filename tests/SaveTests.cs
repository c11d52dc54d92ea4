/*
 * Checks saving and loading a run with the shared inventory: companions, pool, records, statistics
 * and the Egocentrism timer return as saved, a legacy file keeps its unassigned stacks, a save
 * with no module data loads as a plain run, and mismatched record counts restore nothing. State
 * reduces a show listing to comparable lines with positions stripped and entries sorted.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class SaveTests
{
    /// <summary>The pool, each companion's body, level, items and equipment, in any order of acquisition and without positions.</summary>
    private static string[] State(string show) => show.Split('\n')
        .Where(line => line.StartsWith("Pool") || line.StartsWith("pet") || line.Contains("items:") || line.Contains("equipment:"))
        .Select(line => Regex.Replace(line, @" at \([^)]*\)", "").Split(": ", 2))
        .Select(parts => parts[0] + ": " + string.Join(", ", parts[1].Split(", ").Order())).ToArray();

    [Fact]
    public void ALoadBringsBackTheCompanionsPoolRecordsAndStatistics()
    {
        string file = Path.Combine(Folder(), "s.json");
        Run("set Companions \"Companion species\" Lynx", "set Companions \"Lemurians per player\" 0", "run 2 seed=3 dlc=DLC4",
            "give p1 Syringe 3", "give p1 Knurl", "give p2 Hoof 2", "use p1 golden1", "choose p1 0", "use p1 egg1", "choose p1 0",
            "use p1 egg2", "choose p1 0", "use p2 egg3", "choose p2 0", "boss", "boss", "spawn e1 GolemBody", "kill e1 pet2", "kill pet4", "tick 1");
        string before = Then("show");
        var statistics = RunStatistics.Current.Snapshot();
        TeamEgocentrism.Remaining = 12.5f;
        // The boss after saving makes the live run differ, so the load must bring back the earlier
        // state, not the grown one.
        Then($"save {file}", "boss");
        string grown = Then("show");
        Then("end", $"load {file}");
        string loaded = Then("show");
        Assert.Equal(12.5f, TeamEgocentrism.Remaining);
        Assert.Equal(State(before), State(loaded));
        // pet1's buffs line is taken from the fourth line of its block in the earlier listing.
        Assert.Contains("buffs: " + Regex.Match(before, @"pet1 [^\n]*\n[^\n]*\n[^\n]*\n    buffs: ([^\n]*)").Groups[1].Value, loaded);
        Assert.Equal((statistics.Hatched, statistics.Kills, statistics.Deaths), (RunStatistics.Current.Hatched, RunStatistics.Current.Kills, RunStatistics.Current.Deaths));
        // A boss after loading grows the pool exactly as the boss after saving did, so the growth
        // counters were restored too.
        Assert.Equal(State(grown).Where(line => line.StartsWith("Pool")), State(Then("boss", "show")).Where(line => line.StartsWith("Pool")));
        Then("give p2 Hoof", "use p2 egg1", "choose p2 0");
        Assert.Equal("LynxArcherBody(Clone)", Body("pet4").name);
    }

    [Fact]
    public void ALegacySaveKeepsUnassignedStacksThatNeitherGrowNorDrop()
    {
        string output = Run("set Items \"Items after death\" RemoveContribution", $"load {Path.Combine(System.AppContext.BaseDirectory, "data", "legacy.json")}");
        Assert.Contains("Legacy shared pool loaded.", output);
        // After one boss only Syringe grows, and pet1's death takes 3 Syringe, leaving one Syringe
        // and one Hoof that stay in the pool.
        Assert.Equal((3, 1), (Pool("Syringe"), Pool("Hoof")));
        Then("boss");
        Assert.Equal((4, 1), (Pool("Syringe"), Pool("Hoof")));
        Then("kill pet1");
        Assert.Equal((1, 1), (Pool("Syringe"), Pool("Hoof")));
        // Just one pickup lies on the ground after the death.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<GenericPickupController>());
    }

    [Fact]
    public void ASaveWithoutMelraBexDataLoadsAPlainRunAndAMissingFileIsReported()
    {
        string file = Path.Combine(Folder(), "plain.json");
        Run("run 1 seed=7", "give p1 Syringe 2", $"save {file}");
        var save = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file));
        // Emptying the module data leaves the vanilla items but creates no shared pool.
        save["moddedData"].AsObject().Clear();
        File.WriteAllText(file, save.ToJsonString());
        Assert.DoesNotContain("Restored shared inventory", Then($"load {file}"));
        Assert.Equal(2, Held("p1", "Syringe"));
        Assert.Null(SharedInventory.Pool);
        Assert.Contains("There is no file missing.json.", Then("load missing.json"));
    }

    [Fact]
    public void RecordsAreOnlyRestoredWhenTheCountsMatch()
    {
        string file = Path.Combine(Folder(), "s.json");
        Run("set Companions \"Lemurians per player\" 0", "run 1 seed=7", "give p1 Syringe 2", "use p1 egg1", "choose p1 0", "use p1 egg2", "choose p1 0", "boss", $"save {file}");
        var save = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file));
        var records = save["moddedData"]["obnetor.MelraBex"]["Lemurs"].AsObject().Single().Value.AsArray();
        // Two companions but one record: with the counts unequal, neither companion is adopted.
        records.RemoveAt(1);
        File.WriteAllText(file, save.ToJsonString());
        Then("end", $"load {file}");
        Assert.All(new[] { "pet1", "pet2" }, pet => Assert.False(PetRegistry.Owns(Master(pet))));
    }
}
