/*
 * Reads the item-growth settings and, on the server, turns each call to
 * DevotionInventoryController.ActivateAllDevotedEvolution into one growth batch. The Harmony
 * prefix opens the batch. Collect adds lemurian contributions to it while the method runs. The
 * finalizer closes the batch: it groups contributions by item, asks GrowthRules which ones earn a
 * stack, and then flushes the shared inventory. Sequence, Intervals and Caps are shared static
 * state, so Configure must run before any batch ends.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using ProperSave;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using RiskOfOptions.OptionConfigs;
using ChoiceOption = RiskOfOptions.Options.ChoiceOption;
using CheckBoxOption = RiskOfOptions.Options.CheckBoxOption;
using BaseOption = RiskOfOptions.Options.BaseOption;

namespace MelraBex
{
    internal enum GrowthPreset { Base, Tuned, Manual }

    internal enum GrowthMode { PerContribution, PerItem }

    internal enum GrowthCategory { White, Green, Red, Boss, Lunar }

    internal static class ItemGrowth
    {
        /// <summary>
        /// A tier built from a raw value: Category treats it as red, and ShouldDrop gates it with
        /// the hallowed drop option.
        /// </summary>
        private const ItemTier HallowedTier = (ItemTier)11;
        private static ConfigEntry<GrowthPreset> preset;
        private static ConfigEntry<GrowthMode> mode;
        private static ConfigEntry<bool> dropLunar, dropVoid, dropHallowed;
        /// <summary>
        /// Configure fills this with one entry for every GrowthCategory value. EndBatch indexes it
        /// directly, so a missing category would throw.
        /// </summary>
        private static readonly Dictionary<GrowthCategory, ConfigEntry<int>> Intervals = new Dictionary<GrowthCategory, ConfigEntry<int>>();
        /// <summary>
        /// Keyed by the item definition's internal name with ordinal matching. An item with no
        /// entry gets cap 0, which the option text defines as unlimited.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> Caps = new Dictionary<string, ConfigEntry<int>>(StringComparer.Ordinal);
        /// <summary>
        /// Goes up by one for each batch that reaches the award step, and is stamped on every
        /// contribution awarded in that batch.
        /// </summary>
        internal static long Sequence;
        internal static bool BatchActive => batch != null;
        /// <summary>
        /// Non-null only between a successful BeginBatch and the matching EndBatch.
        /// </summary>
        private static List<EggContribution> batch;

        internal static void Configure(ConfigFile config)
        {
            preset = Settings.Bind(config, "Items", "Growth preset", GrowthPreset.Base,
                "Use vanilla growth, tuned rarity intervals, or custom intervals.",
                "Выбрать рост как в игре, интервалы по редкости или ручные интервалы.",
                c => new ChoiceOption(c), "Рост предметов", "Пресет");
            mode = Settings.Bind(config, "Items", "Stack awards", GrowthMode.PerContribution,
                "Award stacks per contribution or at most one stack per item per boss.",
                "Начислять за каждый вклад или максимум один стак предмета на команду за босса.",
                c => new ChoiceOption(c), "Рост предметов", "Начисление стаков");

            string[] obsoleteCategories = { "VoidWhite", "VoidGreen", "VoidRed", "VoidBoss", "Hallowed", "Food", "Page", "Hex", "Other" };
            // Deletes entries for category keys that are no longer bound, under both the "Items"
            // section and the section name passed as oldSection elsewhere.
            foreach (string obsolete in obsoleteCategories) { Settings.RemoveObsolete(config, "Items", "Interval - " + obsolete); Settings.RemoveObsolete(config, "Интервалы роста", obsolete); }
            // Each category gets an interval whose default comes from GrowthRules.TunedInterval.
            // The row is greyed out in the options menu unless the preset is Manual.
            foreach (GrowthCategory category in Enum.GetValues(typeof(GrowthCategory)))
                Intervals[category] = AddNumber(config, $"Interval - {category}", GrowthRules.TunedInterval(category), "Bosses between awards in the custom preset. 0 disables this category.", "Боссов между стаками в ручном пресете. 0 отключает рост категории.",
                    "Интервалы роста", category.ToString(), "Интервал — " + RussianCategory(category),
                    () => preset.Value != GrowthPreset.Manual);

            dropLunar = AddDrop(config, "Lunar", "Лунные", "Лунные");
            dropVoid = AddDrop(config, "Void", "Пустотные", "Пустотные");
            dropHallowed = AddDrop(config, "Hallowed", "Hallowed", "Освящённые");

            AddCap(config, "LunarDagger", "Shaped Glass", "Формованное стекло", 2);
            AddCap(config, "HalfSpeedDoubleHealth", "Stone Flux Pauldron", "Наплечник каменного потока", 1);
            AddCap(config, "HalfAttackSpeedHalfCooldowns", "Light Flux Pauldron", "Наплечник светового потока", 2);
            AddCap(config, "LunarBadLuck", "Purity", "Чистота", 2);
            AddCap(config, "RepeatHeal", "Corpsebloom", "Мертвоцвет", 2);
            // A default of 0 leaves Egocentrism uncapped, while the other listed lunar items start
            // capped at 1 or 2.
            AddCap(config, "LunarSun", "Egocentrism", "Эгоцентризм", 0);
        }

        private static string RussianCategory(GrowthCategory category) => category switch
        {
            GrowthCategory.White => "белые",
            GrowthCategory.Green => "зелёные",
            GrowthCategory.Red => "красные",
            GrowthCategory.Boss => "боссовые",
            _ => "лунные"
        };

        /// <summary>
        /// The options slider covers only 0 to 30, but the config accepts any value from 0 to
        /// int.MaxValue, so an edited file can go past the slider.
        /// </summary>
        private static ConfigEntry<int> AddNumber(ConfigFile config, string name, int value, string english, string russian,
            string oldSection, string oldKey, string russianKey, BaseOptionConfig.IsDisabledDelegate disabled = null)
            => Settings.Bind(config, "Items", name, value, english, russian,
                c => ConditionalRows.Register(Settings.Number(c, 0, 30, disabled), disabled), oldSection, oldKey, russianKey, new AcceptableValueRange<int>(0, int.MaxValue));
        private static void AddCap(ConfigFile config, string id, string name, string russianName, int value) => Caps[id] = AddNumber(
            config, "Growth cap - " + name, value,
            "Caps boss-awarded stacks only. 0 means unlimited. Offerings can exceed the cap.", "Ограничивает только рост за боссов. 0 снимает потолок. Подношения могут превышать потолок.",
            "Потолки роста лунных", name, "Потолок роста — " + russianName);

        private static ConfigEntry<bool> AddDrop(ConfigFile config, string category, string oldKey, string russian) => Settings.Bind(config, "Items",
            $"Drop - {category}", false,
            "Return one copy of each original offering when a dead Lemurian's contribution is removed.",
            "Вернуть одну копию исходного подношения при удалении вклада погибшего лемура.",
            c => new CheckBoxOption(c), "Выпадение предметов", oldKey, "Выпадение — " + russian);

        /// <summary>
        /// Void tiers fold into their matching colour, and the hallowed tier counts as red.
        /// Anything unlisted, including Tier1 and VoidTier1, is White; for example, VoidTier2 maps
        /// to Green.
        /// </summary>
        private static GrowthCategory Category(ItemTier tier) => tier switch
        {
            ItemTier.Tier2 or ItemTier.VoidTier2 => GrowthCategory.Green,
            ItemTier.Tier3 or ItemTier.VoidTier3 or HallowedTier => GrowthCategory.Red,
            ItemTier.Boss or ItemTier.VoidBoss => GrowthCategory.Boss,
            ItemTier.Lunar => GrowthCategory.Lunar,
            _ => GrowthCategory.White
        };
        /// <summary>
        /// Lunar uses the lunar toggle, each of the four void tiers uses the void toggle, and the
        /// hallowed tier uses its own toggle. Every other tier returns false, so RemoveContribution
        /// drops scrap for it instead.
        /// </summary>
        internal static bool ShouldDrop(ItemTier tier) => tier == ItemTier.Lunar ? dropLunar.Value : tier is ItemTier.VoidTier1 or ItemTier.VoidTier2 or ItemTier.VoidTier3 or ItemTier.VoidBoss ? dropVoid.Value : tier == HallowedTier && dropHallowed.Value;

        internal static bool BeginBatch()
        {
            // Only the server can batch, and a nested call gets false so that only the outermost
            // caller owns the batch and ends it.
            if (!NetworkServer.active || batch != null) return false;
            batch = new List<EggContribution>();
            return true;
        }
        internal static void Collect(EggContribution egg)
        {
            // Empty, printed or converted contributions never take part in growth. Outside a
            // batch, the call does nothing.
            if (egg == null || egg.Stacks <= 0 || egg.Printed || egg.Converted || batch == null) return;
            // Bosses is counted here, at collection time, before EndBatch decides whether anything
            // is awarded.
            egg.Bosses++;
            batch.Add(egg);
        }
        internal static void EndBatch(bool ownsBatch, bool success)
        {
            if (!ownsBatch) return;
            var collected = batch;
            // The batch is cleared before awarding, so any Collect call made from here on is
            // ignored.
            batch = null;
            // A failed run, an empty batch or a missing shared pool discards the collected list
            // without awarding anything.
            if (!success || collected == null || collected.Count == 0 || !SharedInventory.Pool) return;
            Sequence++;
            // Grouping by item name lets the interval, cap and owned count be worked out once per
            // item. It also gives GrowthRules every contribution to that item together, which
            // PerItem mode needs.
            foreach (var group in collected.GroupBy(egg => egg.Item))
            {
                var index = ItemCatalog.FindItemIndex(group.Key);
                var def = ItemCatalog.GetItemDef(index);
                if (!def) continue;
                var category = Category(def.tier);
                // The preset decides whether the interval comes from the config entry, the tuned
                // value or the vanilla rule.
                var interval = GrowthRules.Interval(preset.Value, category, Intervals[category].Value);
                var cap = Caps.TryGetValue(def.name, out var entry) ? entry.Value : 0;
                // Takes the permanent count in the shared pool before this batch's awards and
                // passes it to SelectAwards along with the cap.
                var owned = SharedInventory.Pool.GetItemCountPermanent(index);
                foreach (var egg in GrowthRules.SelectAwards(group, interval, mode.Value, owned, cap))
                {
                    // Flags the item as changed for each stack awarded; the finalizer's
                    // SharedInventory.Flush pushes the changes out.
                    SharedInventory.Mark(index);
                    egg.Stacks++;
                    egg.LastAward = Sequence;
                }
            }
        }
        [HarmonyPatch(typeof(DevotionInventoryController), nameof(DevotionInventoryController.ActivateAllDevotedEvolution))]
        private static class BossGrowthBatch
        {
            private static void Prefix(out bool __state) => __state = BeginBatch();
            /// <summary>
            /// Ends the batch only if this call opened it, counting it as a success when no
            /// exception was thrown, and flushes only in that case. Returning the exception lets
            /// Harmony rethrow it unchanged.
            /// </summary>
            private static Exception Finalizer(bool __state, Exception __exception) { EndBatch(__state, __exception == null); if (__state && __exception == null) SharedInventory.Flush(); return __exception; }
        }

    }
}
