/*
 * Starts the host in a new folder and checks what loading does: the version banner, the network
 * mod list entry, five named network assets with distinct 32-character ids, the egg and printer
 * textures and a config file written with its defaults. It then edits two values in that file and
 * restarts to prove a load keeps them rather than rewriting them.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MelraBex.Tests;

public class LoadTests
{
    [Fact]
    public void PluginLoadsPatchesRegistersContentAndJoinsTheModList()
    {
        var folder = Host.Folder();
        string output = Host.Start(folder, "show", "run 1 seed=3", "show");
        Assert.Contains("MelraBex 0.2.15 loaded", output);
        Assert.Contains("Network mod list: obnetor.MelraBex;0.2.15", output);
        Assert.Contains("No run is going.", output);
        // Captures each asset's name and id so that both the order of names and the uniqueness of
        // ids can be checked.
        var ids = Regex.Matches(output, @"(MelraBex\w+) \(asset id (\w{32})\)").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
        Assert.Equal(new[] { "MelraBexBossEgg", "MelraBexFlockDuplicator", "MelraBexFlockDuplicatorLarge", "MelraBexFlockDuplicatorMilitary", "MelraBexFlockDuplicatorWild" },
            ids.Select(id => id.Item1));
        Assert.Equal(5, ids.Select(id => id.Item2).Distinct().Count());
        foreach (var texture in new[] { "golden1 [MelraBex Gold Chevron Shell]", "flock1 (Syringe) [MelraBex Teal Printer Stripes]", "egg1 [texmdlLemurianEgg]" })
            Assert.Contains(texture, output);
        string config = File.ReadAllText(Path.Combine(folder, "BepInEx/config/obnetor.MelraBex.cfg"));
        foreach (var key in new[] { "[Eggs and drones]", "Companion species = Lemurian", "Allow AffixRed = true", "Allow AffixHaunted = true",
            "Aspects per companion = 6", "Interval - Lunar = 4", "Growth cap - Shaped Glass = 2", "Hide ground clutter = false" })
            Assert.Contains(key, config);

        // A non-integer weight and a switched flag are written by hand, and must both survive the
        // second start.
        File.WriteAllText(Path.Combine(folder, "BepInEx/config/obnetor.MelraBex.cfg"), config.Replace("Egg weight = 1", "Egg weight = 7.5").Replace("Allow AffixRed = true", "Allow AffixRed = false"));
        Host.Start(folder);
        config = File.ReadAllText(Path.Combine(folder, "BepInEx/config/obnetor.MelraBex.cfg"));
        Assert.Contains("Egg weight = 7.5", config);
        Assert.Contains("Allow AffixRed = false", config);
    }
}
