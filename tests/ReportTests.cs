/*
 * Checks the team report: the scoreboard line and the end report's team page built from
 * RunStatistics counters, how those counters treat overkill, same-team hits and bosses, and the
 * network message that carries the report. The message test reaches the private ReportMessage type
 * by reflection and round-trips it through a NetworkWriter and NetworkReader.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine.Networking;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class ReportTests
{
    [Fact]
    public void TheScoreboardAndTheEndReportShowTheTeamsCompanions()
    {
        // No team line shows before any companion has hatched.
        Assert.DoesNotContain("Team", Run("run 2 seed=7", "scoreboard"));
        string output = Then("give p1 Syringe 2", "use p1 egg1", "choose p1 0", "spawn e1 GolemBody elite=EliteFireEquipment", "spawn e2 TitanBody boss",
            "spawn e3 GolemBody", "hit pet1 e1 100", "kill e1 pet1", "kill e2 pet1", "hit e3 pet1 50", "boss", "stage", "kill pet1", "scoreboard", "end");
        Assert.Contains("Team Lemurians: icon texDevotedLemurianIcon, items 2", output);
        Assert.Contains("Report page 1 of 3: Commando p1", output);
        Assert.Contains("Report page 2 of 3: Commando p2", output);
        var page = output.Substring(output.IndexOf("Report page 3 of 3: Team Lemurians  (portrait texDevotedLemurianIcon)"));
        // Damage dealt 2,580 is 480 for e1, the 100-point hit plus the rest on the kill, and 2100
        // for e2, the same caps the counters test asserts.
        foreach (var row in new[] { "Damage dealt: 2,580", "Damage taken: 290", "Hits landed: 3", "Enemies killed: 2", "Elites killed: 1", "Bosses killed: 1",
            "Offerings: 1", "Hatched: 1", "Aspects earned: 1", "Most alive at once: 1", "Deaths: 1", "Survivors: 0", "Most stages survived by one pet: 1",
            "Item stacks lost on death: 0", "items: Syringe ×2" })
            Assert.Contains(row, page);
        // The team page has 16 indented statistic rows before the items line, not counting the
        // pages line.
        Assert.Equal(16, page.Split('\n').TakeWhile(line => !line.Contains("items:")).Count(line => line.StartsWith("  ") && !line.StartsWith("  pages")));
        // The output after the team page comes back to page 1.
        Assert.Contains("Report page 1 of 3: Commando p1", page);
        // The run's one scoreboard keeps the species' portrait after the last companion died.
        Assert.EndsWith("Team Companions: icon texBeetleIcon, items 1\n", Then("set Companions \"Companion species\" Beetle", "run 1 seed=7", "give p1 Syringe",
            "use p1 egg1", "choose p1 0", "scoreboard", "kill pet1", "scoreboard"));
    }

    [Fact]
    public void CountersCapOverkillSkipSameTeamHitsAndCountABossOnce()
    {
        Run("run 1 seed=7", "give p1 Syringe", "use p1 egg1", "choose p1 0", "spawn e1 GolemBody", "spawn e2 TitanBody boss",
            "hit pet1 p1 10", "hit pet1 e1 1000", "kill e2 pet1");
        var statistics = RunStatistics.Current;
        Assert.Equal((2, 2, 1), (statistics.Hits, statistics.Kills, statistics.BossKills));
        // The 1000-point hit on e1 counts only 480 and the kill of e2 only 2100, while HighestHit
        // above 20000 keeps the uncapped blow; the hit on teammate p1 counts nowhere.
        Assert.Equal(480 + 2100, statistics.DamageDealt, 1);
        Assert.True(statistics.HighestHit > 20000);
    }

    [Fact]
    public void ReportMessagesRoundTripAndDropOtherSchemasAndBadIndexes()
    {
        Run("run 1 seed=7");
        var type = typeof(RunStatistics).GetNestedType("ReportMessage", BindingFlags.NonPublic);
        // Builds a message with a fresh RunId around the given data, since the type has no public
        // constructor.
        object Message(LemurRunReport data)
        {
            var message = Activator.CreateInstance(type, true);
            type.GetField("RunId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(message, Guid.NewGuid());
            type.GetField("Data", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(message, data);
            return message;
        }
        LemurRunReport Received(byte[] bytes)
        {
            var message = Activator.CreateInstance(type, true);
            type.GetMethod("Deserialize").Invoke(message, new object[] { new NetworkReader(bytes) });
            return (LemurRunReport)type.GetField("Data", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(message);
        }
        byte[] Sent(object message)
        {
            var writer = new NetworkWriter();
            type.GetMethod("Serialize").Invoke(message, new object[] { writer });
            return writer.ToArray();
        }
        var items = new int[ItemCatalog.itemCount];
        items[3] = 2;
        // Kills of 300 and ItemsLostOnDeath of 70000 are past the range of a byte and of a 16-bit
        // value, so the round trip shows neither is narrowed.
        var report = new LemurRunReport { Stats = new LemurRunStatistics { DamageDealt = 12.5, Kills = 300, ItemsLostOnDeath = 70000 }, Survivors = 2, Portrait = (BodyIndex)4, Items = items };
        var bytes = Sent(Message(report));
        var copy = Received(bytes);
        Assert.Equal((12.5, 300, 70000, 2, (BodyIndex)4), (copy.Stats.DamageDealt, copy.Stats.Kills, copy.Stats.ItemsLostOnDeath, copy.Survivors, copy.Portrait));
        Assert.Equal(items, copy.Items);
        // Changing the first byte makes Deserialize leave Data null instead of reading the rest.
        bytes[0]++;
        Assert.Null(Received(bytes));
        // An item array longer than the catalog with a non-zero entry past its end is rejected in
        // the same way.
        report.Items = new int[ItemCatalog.itemCount + 3];
        report.Items[ItemCatalog.itemCount + 1] = 1;
        Assert.Null(Received(Sent(Message(report))));
    }
}
