/*
 * Checks settings: old sections and keys, some with Russian section names, migrate into the
 * current layout, the menu renders in English and in Russian, and the Base preset hides the
 * interval rows. Settings.Migrate is checked alone against a hand-written file, IsRussian is
 * reached by reflection, and the last test only needs a started host to see a choice token
 * registered.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class SettingsTests
{
    [Fact]
    public void OldKeysMigrateAndThePageShowsInEnglishAndRussian()
    {
        var folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
        string path = Path.Combine(folder, "BepInEx/config/obnetor.MelraBex.cfg");
        // Old layout: section names since renamed, two in Russian, renamed keys, a language key
        // and Maximum per Lemurian of -1.
        File.WriteAllText(path, "[Eggs and drones]\nCompanion species = Beetle\nLemurians per player = 2\n[Behavior and protection]\nVoid death protection = false\n"
            + "[Item growth]\nGrowth preset = Manual\n[Visual effects]\nHide Lemurian item effects = true\nSettings language = ru\nRead full logbook = true\n"
            + "[Яйца]\nЧастота яиц = 5\n[Elite aspects]\nMaximum per Lemurian = -1\n[Интервалы роста]\nGreen = 7\n");
        string output = Start(folder, "menu", "language ru", "menu", "set Items \"Growth preset\" Base", "menu",
            "set \"Eggs and drones\" \"Eggs per stage\" 500", "set Nowhere Nothing 1");

        string config = File.ReadAllText(path);
        // The migrated file keeps the old values under new keys, the old -1 aspect limit comes out
        // as 6, and the 500 set later is stored as 100.
        foreach (var kept in new[] { "[Companions]", "Companion species = Beetle", "Lemurians per player = 2", "Void death protection = false",
            "Hide allied item effects = true", "Egg weight = 5", "Aspects per companion = 6", "Interval - Green = 7", "Eggs per stage = 100" })
            Assert.Contains(kept, config);
        foreach (var old in new[] { "[Behavior and protection]", "[Item growth]", "[Elite aspects]", "[Яйца]", "[Интервалы роста]",
            "Hide Lemurian item effects", "Settings language", "Read full logbook", "Maximum per Lemurian" })
            Assert.DoesNotContain(old, config);

        var pages = output.Split("Language: RU");
        // The output is split at the language switch and again at the preset change: English menu,
        // Russian menu, then the menu after Base was chosen.
        string english = pages[0], russian = pages[1].Split("Items / Growth preset = Base")[0], vanilla = pages[1].Split("Items / Growth preset = Base")[1];
        Assert.Contains("Shared inventory for the team's egg companions. The host controls gameplay settings.", english);
        Assert.Equal(new[] { "Eggs and drones", "Companions", "Audio and visuals", "Items" },
            english.Split('\n').Where(line => line.StartsWith("== ")).Select(line => line.Trim('=', ' ', '\r')));
        // The stored Manual preset shows as Custom in English and as Ручной in Russian.
        foreach (var row in new[] { "Companion species: Beetle", "Lemurians per player: 2", "Void death protection: [ ]", "Egg weight: 5",
            "Hide allied item effects: [x]", "Growth preset: Custom", "Vanilla — Grow after every boss.", "Interval - Green: 7\n      Bosses between awards" })
            Assert.Contains(row, english);
        foreach (var row in new[] { "== Питомцы ==", "Вид питомца: Жук", "Пресет: Ручной", "Как в игре — Рост после каждого босса.", "Интервал — зелёные: 7" })
            Assert.Contains(row, russian);
        Assert.Contains("Пресет: Как в игре", vanilla);
        // Under Base no interval row is listed, and an unknown section and key are reported rather
        // than created.
        Assert.DoesNotContain("Интервал —", vanilla);
        Assert.Contains("Eggs and drones / Eggs per stage = 100", vanilla);
        Assert.Contains("There is no setting Nowhere / Nothing.", vanilla);
    }

    [Fact]
    public void MigrateKeepsASavedNewValueConvertsAndIgnoresAnAbsentOldKey()
    {
        string path = Path.Combine(Folder(), "migrate.cfg");
        File.WriteAllText(path, "[Old]\nKept = 1\nMoved = 2\n[New]\nKept = 9\n");
        var file = new ConfigFile(path, false);
        // The new key already holds 9, so the old 1 is discarded unconverted.
        Settings.Migrate(file, new ConfigDefinition("Old", "Kept"), new ConfigDefinition("New", "Kept"), _ => "8");
        // The converter runs on the old text, 2 becoming 20.
        Settings.Migrate(file, new ConfigDefinition("Old", "Moved"), new ConfigDefinition("New", "Moved"), text => text + "0");
        // The converter would throw, so an absent old key must never call it, leaving the bound
        // default of 5.
        Settings.Migrate(file, new ConfigDefinition("Old", "Absent"), new ConfigDefinition("New", "Absent"), _ => throw new System.InvalidOperationException());
        Assert.Equal((9, 20, 5), (file.Bind(new ConfigDefinition("New", "Kept"), 0).Value, file.Bind(new ConfigDefinition("New", "Moved"), 0).Value,
            file.Bind(new ConfigDefinition("New", "Absent"), 5).Value));
        file.Save();
        string text = File.ReadAllText(path);
        // After saving, neither old entry is left in the file.
        Assert.DoesNotContain("Kept = 1\n", text);
        Assert.DoesNotContain("Moved = 2\n", text);
    }

    [Fact]
    public void RussianMatchesRuAndItsRegionalFormsOnly()
    {
        var isRussian = typeof(Settings).GetMethod("IsRussian", BindingFlags.NonPublic | BindingFlags.Static);
        // Two-letter ru in any case and its regional forms match; null, a three-letter code and
        // other languages don't.
        Assert.Equal(new[] { true, true, false, false, false },
            new[] { "ru", "RU-ru", null, "rus", "en" }.Select(language => (bool)isRussian.Invoke(null, new object[] { language })));
    }

    [Fact]
    public void ChoiceTokensAreRegistered()
    {
        Run();
        Assert.True(RoR2.Language.TokenIsRegistered("RISK_OF_OPTIONS.OBNETOR.MELRABEX.ITEMS.ITEMS_AFTER_DEATH.CHOICE.ITEM.KEEPUNTILWIPE"));
    }
}
