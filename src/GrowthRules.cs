/*
 * Pure rules over EggContribution lists, with no game state. They set how often bosses trigger
 * growth, pick which contributions get awarded, move spent stacks into printed or converted ledger
 * entries, and total, reconcile or restore stacks for saving and loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraBex;

internal static class GrowthRules {
    internal static int TunedInterval(GrowthCategory category) => category switch {
        GrowthCategory.Green => 2,
        GrowthCategory.Red or GrowthCategory.Boss => 3,
        GrowthCategory.Lunar => 4,
        _ => 1
    };
    /// <summary>
    /// A Manual value is passed through unchecked; zero or less makes SelectAwards return nothing.
    /// </summary>
    internal static int Interval(GrowthPreset preset, GrowthCategory category, int manual) => preset switch {
        GrowthPreset.Tuned => TunedInterval(category),
        GrowthPreset.Manual => manual,
        _ => 1
    };

    internal static IEnumerable<EggContribution> SelectAwards(IEnumerable<EggContribution> contributions, int interval, GrowthMode mode, int currentStacks, int cap) {
        if (interval <= 0) return Array.Empty<EggContribution>();
        // Eligible entries still hold stacks, are neither printed nor converted, and have a boss
        // count that is a positive multiple of interval; with interval 3, Bosses 3, 6 and 9
        // qualify and 0 or 4 do not. Oldest LastAward goes first.
        var candidates = contributions.Where(egg => egg.Stacks > 0 && !egg.Printed && !egg.Converted && egg.Bosses > 0 && egg.Bosses % interval == 0).OrderBy(egg => egg.LastAward);
        // A cap of zero or less means no limit; cap 5 with 4 current stacks leaves room 1, and 7
        // current stacks leave 0.
        int room = cap > 0 ? Math.Max(0, cap - currentStacks) : int.MaxValue;
        // PerItem awards at most one entry per call. The query is deferred, so it reflects the
        // contributions as they are when the caller enumerates it.
        return candidates.Take(mode == GrowthMode.PerItem ? Math.Min(1, room) : room);
    }
    internal static void Print(EggContribution payment, string output, List<EggContribution> ledger) {
        payment.Stacks--;
        // Printed output is merged per item and pet, so repeated prints of one item for one pet
        // grow a single ledger entry instead of adding new ones.
        var printed = ledger.Find(egg => egg.Printed && egg.Item == output && egg.PetId == payment.PetId);
        if (printed == null) ledger.Add(new EggContribution { Item = output, Stacks = 1, Printed = true, PetId = payment.PetId, OwnerId = payment.OwnerId });
        else printed.Stacks++;
    }
    internal static void Consume(IReadOnlyList<EggContribution> contributions, int poolCount, int chosen) {
        // A single-item pool consumes its whole pending growth.
        if (poolCount <= 1) foreach (var egg in contributions) egg.Stacks = 0;
        else if (contributions.Count > 0) contributions[chosen].Stacks--;
    }
    internal static void Absorb(IReadOnlyList<EggContribution> contributions, int poolCount, int chosen, string output, List<EggContribution> ledger) {
        Consume(contributions, poolCount, chosen);
        // Pet and owner come from the chosen contribution; with an empty list the converted entry
        // gets null for both.
        string petId = contributions.Count > 0 ? contributions[chosen].PetId : null;
        var previous = ledger.Find(egg => egg.Converted && egg.Item == output && egg.PetId == petId);
        if (previous == null)
            ledger.Add(new EggContribution { Item = output, Stacks = 1, Converted = true, PetId = petId, OwnerId = contributions.Count > 0 ? contributions[chosen].OwnerId : null });
        else previous.Stacks++;
    }

    /// <summary>
    /// Sums positive stacks per item; entries X with 2 and X with 3 give X 5, and entries at zero
    /// or below are left out.
    /// </summary>
    internal static Dictionary<string, int> Totals(IEnumerable<EggContribution> offerings) => offerings
        .Where(egg => egg.Stacks > 0).GroupBy(egg => egg.Item).ToDictionary(group => group.Key, group => group.Sum(egg => egg.Stacks));

    /// <summary>
    /// Clamps each offering, in array order, to what the saved totals still allow. With saved X 3
    /// and two X offerings of 2, the first keeps 2 and the second drops to 1. An item absent from
    /// saved drops to 0. Saved stacks no offering claims come back as Unassigned entries, and
    /// adjusted reports any change.
    /// </summary>
    internal static List<EggContribution> ReconcileSavedTotals(EggContribution[] offerings, Dictionary<string, int> saved, out bool adjusted) {
        var remaining = new Dictionary<string, int>(saved, StringComparer.Ordinal);
        adjusted = false;
        foreach (var egg in offerings) {
            remaining.TryGetValue(egg.Item, out var stored);
            int used = Math.Min(Math.Max(0, stored), egg.Stacks);
            adjusted |= used != egg.Stacks;
            egg.Stacks = used;
            remaining[egg.Item] = stored - used;
        }
        var losses = remaining.Where(pair => pair.Value > 0)
            .Select(pair => new EggContribution { Item = pair.Key, Stacks = pair.Value, Unassigned = true }).ToList();
        adjusted |= losses.Count > 0;
        return losses;
    }
    /// <summary>
    /// Retained entries are cleared only under KeepUntilWipe and only once no survivors remain.
    /// </summary>
    internal static bool ClearsRetained(DeathPolicy policy, bool hasSurvivors) => policy == DeathPolicy.KeepUntilWipe && !hasSurvivors;
    /// <summary>
    /// Returns a copy and empties the source, so each retired entry is handed out once.
    /// </summary>
    internal static List<EggContribution> TakeRetired(List<EggContribution> retired) {
        var taken = new List<EggContribution>(retired);
        retired.Clear();
        return taken;
    }
    /// <summary>
    /// Level 2 with 1 spent gives 2 stacks and 2 bosses; a negative level gives 0 bosses.
    /// </summary>
    internal static EggContribution RestoreOriginal(string item, int evolutionLevel, int spent) =>
        new() { Item = item, Stacks = Math.Max(0, evolutionLevel + 1 - spent), Bosses = Math.Max(0, evolutionLevel) };
}
