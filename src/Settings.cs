/*
 * Registers the mod's config entries with BepInEx and Risk of Options and supplies English or
 * Russian text for every label they show. Bind migrates an old key if one is given, binds the
 * entry, builds the menu option, and stores each display string under a generated token in
 * Translations. Harmony patches on Language resolve those tokens and report them as registered,
 * choosing Russian when the current language is "ru" or starts with "ru-", and a panel postfix
 * reapplies the mod's category labels. The migration helpers edit BepInEx's non-public
 * OrphanedEntries dictionary, so each one must run before the Bind that reads the affected key.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Components.Panel;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using System.Linq;
using System.Reflection;
using System;
using UnityEngine.UI;
using System.Collections.Generic;

namespace MelraBex
{
    internal static class Settings
    {
        /// <summary>
        /// These section names are both config section names and the keys Bind uses to choose
        /// Russian category names.
        /// </summary>
        internal const string Eggs = "Eggs and drones";
        internal const string Pets = "Companions";
        internal const string Items = "Items";
        internal const string Visuals = "Visual effects";
        private const string ModName = "MelraBex";
        /// <summary>
        /// Maps each token to its English and Russian text; Bind and Token fill it and the Language
        /// patches read it.
        /// </summary>
        private static readonly Dictionary<string, (string English, string Russian)> Translations = new Dictionary<string, (string, string)>();
        private static int nextToken;
        /// <summary>
        /// Non-public dictionary of values read from the config file that no Bind has claimed yet;
        /// the migration helpers rewrite it.
        /// </summary>
        private static readonly PropertyInfo OrphanedEntries = typeof(ConfigFile).GetProperty(
            "OrphanedEntries",
            BindingFlags.Instance | BindingFlags.NonPublic);

        [HarmonyPatch(typeof(ModOptionPanelController), "LoadModOptionsFromOptionCollection")]
        private static class RefreshCategoryLabels
        {
            private static void Postfix(ModOptionPanelController __instance, string modGuid)
            {
                if (modGuid != Plugin.Id)
                {
                    return;
                }

                // RiskOfOptions creates labels for new categories as unlocalised
                // text that token-change events do not refresh until a collection
                // is reloaded. Reapplying their existing token is sufficient.
                foreach (var label in __instance.GetComponentsInChildren<LanguageTextMeshController>(true))
                {
                    // Only category labels that Bind created carry this prefix.
                    if (label.token != null && label.token.StartsWith(
                            "MELRABEX_CATEGORY_",
                            StringComparison.Ordinal))
                    {
                        label.formatArgs = label.formatArgs;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Language), nameof(Language.GetLocalizedStringByToken))]
        private static class LocalizedSettings
        {
            /// <summary>
            /// Returning false skips the original lookup for the mod's own tokens; any other token,
            /// or null, goes through the original lookup.
            /// </summary>
            private static bool Prefix(string token, ref string __result)
            {
                if (token == null || !Translations.TryGetValue(token, out var text))
                {
                    return true;
                }

                __result = Text(text.English, text.Russian);
                return false;
            }
        }

        [HarmonyPatch(typeof(Language), nameof(Language.TokenIsRegistered))]
        private static class RegisteredSettings
        {
            /// <summary>
            /// Only turns a false result to true; tokens the game already knows are untouched.
            /// </summary>
            private static void Postfix(string token, ref bool __result)
            {
                if (!__result && token != null && Translations.ContainsKey(token))
                {
                    __result = true;
                }
            }
        }

        internal static string Text(string english, string russian)
        {
            return IsRussian(Language.currentLanguageName) ? russian : english;
        }

        private static bool IsRussian(string language)
        {
            // Matches "ru" and, for example, "ru-RU" in any case, but not "rus"; a null name gives
            // false through the ?. and == true check.
            return string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
                || language?.StartsWith("ru-", StringComparison.OrdinalIgnoreCase) == true;
        }

        internal static ConfigEntry<T> Bind<T>(
            ConfigFile file,
            string section,
            string key,
            T value,
            string english,
            string russian,
            Func<ConfigEntry<T>, BaseOption> makeOption,
            string oldSection = null,
            string oldKey = null,
            string russianKey = null,
            AcceptableValueBase range = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (oldSection != null)
            {
                Migrate(file, new ConfigDefinition(oldSection, oldKey), definition);
            }
            // The optional range becomes part of the entry's description, so BepInEx applies it to
            // the value.
            var entry = file.Bind(definition, value, new ConfigDescription(english, range));
            var option = makeOption(entry);
            var categoryToken = "MELRABEX_CATEGORY_" + section;
            // The English label renames only the Visuals section, while the Russian chain falls
            // through to the audio and graphics name for Visuals and any other section. Each Bind
            // rewrites the same pair for its section.
            Translations[categoryToken] = (section == Visuals ? "Audio and visuals" : section,
                section == Eggs ? "Яйца и дроны" : section == Pets ? "Питомцы" : section == Items ? "Предметы" : "Звук и графика");
            // Names come from Enum.GetNames in declaration order, so choices[index] lines up with
            // choiceNames[index] in the loop below.
            var choices = option is ChoiceOption ? Enum.GetNames(typeof(T)).Select(ChoiceText).ToArray() : null;
            if (choices != null)
            {
                // Risk of Options hides the configured range for drop-down
                // settings, so make the selectable settings explicit in the
                // menu and tooltip instead of relying only on hidden entries.
                english += "\n\n" + string.Join("\n", choices.Select(choice => choice.English + " — " + choice.EnglishDescription));
                russian += "\n\n" + string.Join("\n", choices.Select(choice => choice.Russian + " — " + choice.RussianDescription));
            }
            // The display name has the key in English and russianKey, else oldKey, else the key in
            // Russian; for example key "X" with oldKey "Y" and no russianKey shows "X" in English
            // and "Y" in Russian.
            ModSettingsManager.AddOption(option, Plugin.Id, ModName,
                Token(key, russianKey ?? oldKey ?? key), Token(english, russian));
            ModSettingsManager.SetCategoryNameToken(Plugin.Id, option, categoryToken);
            if (choices != null)
            {
                var choiceNames = Enum.GetNames(typeof(T));
                for (var index = 0; index < choiceNames.Length; index++)
                {
                    // For each enum member, builds a token from the plugin id, category, option
                    // name, option type name and member name, with spaces turned to underscores
                    // and upper-cased, and stores the choice label under it so the Language
                    // patches resolve it.
                    var token = ("RISK_OF_OPTIONS." + Plugin.Id + "." + option.Category + "." +
                        option.Name + "." + option.OptionTypeName + ".item." + choiceNames[index]).Replace(" ", "_").ToUpper();
                    Translations[token] = (choices[index].English, choices[index].Russian);
                }
            }
            return entry;
        }

        /// <summary>
        /// Names that are not listed come back unchanged in both languages with empty descriptions.
        /// </summary>
        private static (string English, string EnglishDescription, string Russian, string RussianDescription) ChoiceText(string name)
        {
            switch (name)
            {
                case "Base": return ("Vanilla", "Grow after every boss.", "Как в игре", "Рост после каждого босса.");
                case "Tuned": return ("By rarity", "White: every boss. Green: every 2. Red and boss: every 3. Lunar: every 4.", "По редкости", "Белые: после каждого босса. Зелёные: раз в 2. Красные и боссовые: раз в 3. Лунные: раз в 4.");
                case "Manual": return ("Custom", "Use the intervals you set below.", "Ручной", "Использовать заданные ниже интервалы.");
                case "PerContribution": return ("Per offering", "Each eligible offering adds a stack.", "За каждый вклад", "Каждое подходящее подношение добавляет стак.");
                case "PerItem": return ("Per item", "Each item gains at most one stack per boss.", "По одному", "За босса каждый предмет получает максимум один стак.");
                case "KeepForRun": return ("Until the run ends", "Deaths do not remove offerings.", "До конца забега", "Подношения сохраняются при гибели питомцев.");
                case "RemoveContribution": return ("Remove the contribution", "Lose the dead companion's offerings.", "Удалять вклад", "Теряются подношения погибшего питомца.");
                case "KeepUntilWipe": return ("Until all companions die", "Clear the pool when the last companion dies.", "До гибели всех", "Пул очищается после гибели последнего питомца.");
                case "Lemurian": return ("Lemurian", "Grows into an Elder Lemurian.", "Лемур", "Вырастает в старшего лемура.");
                case "Beetle": return ("Beetle", "Grows into a Beetle Guard.", "Жук", "Вырастает в жука-стража.");
                case "Gup": return ("Gup family", "Gip grows into Geep and then Gup.", "Семейство Гупа", "Гип вырастает в Гипа средней формы, затем в Гупа.");
                case "Wisp": return ("Wisp", "Grows into a Greater Wisp.", "Огонёк", "Вырастает в большого огонька.");
                case "Vermin": return ("Vermin", "Grows into a Flying Vermin.", "Паразит", "Вырастает в летающего вредителя.");
                case "Construct": return ("Construct", "Small construct with a beam attack.", "Конструкт", "Малый конструкт с лучевой атакой.");
                case "Lynx": return ("Lynx", "Warrior and archer alternate separately for each player.", "Рысь", "У каждого игрока отдельно чередуются берсерк и лучник.");
                default: return (name, "", name, "");
            }
        }

        /// <summary>
        /// Moves saved values from three old sections under the same key: "Item growth" goes to
        /// Items and the other two to Pets. ToArray takes a copy of the keys because Migrate
        /// changes the dictionary during the loop.
        /// </summary>
        internal static void MigrateGroups(ConfigFile file)
        {
            foreach (var section in new[] { "Behavior and protection", "Elite aspects", "Item growth" })
            {
                var orphans = (Dictionary<ConfigDefinition, string>)OrphanedEntries.GetValue(file);
                var target = section == "Item growth" ? Items : Pets;
                foreach (var key in orphans.Keys.Where(key => key.Section == section).ToArray())
                {
                    Migrate(file, key, new ConfigDefinition(target, key.Key));
                }
            }

            // These two keys were saved under Eggs and now belong under Pets.
            foreach (var key in new[] { "Companion species", "Lemurians per player" })
            {
                Migrate(file, new ConfigDefinition(Eggs, key), new ConfigDefinition(Pets, key));
            }
        }

        /// <summary>
        /// Shows a slider from minimum to sliderMaximum, unless the stored value is already above
        /// sliderMaximum; then it shows a field with only a minimum, so for example 12 with a
        /// slider maximum of 10 still appears as entered.
        /// </summary>
        internal static BaseOption Number(
            ConfigEntry<int> entry,
            int minimum,
            int sliderMaximum,
            BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            if (entry.Value > sliderMaximum)
            {
                return new IntFieldOption(entry, new IntFieldConfig { Min = minimum, checkIfDisabled = disabled });
            }

            return new IntSliderOption(entry, new IntSliderConfig { min = minimum, max = sliderMaximum, checkIfDisabled = disabled });
        }

        /// <summary>
        /// Does nothing when the old definition has no saved value. Otherwise it copies that text,
        /// converted if a converter is given, to the new definition unless the new one already has
        /// a saved value, and always removes the old entry.
        /// </summary>
        internal static void Migrate(
            ConfigFile file,
            ConfigDefinition old,
            ConfigDefinition current,
            Func<string, string> convert = null)
        {
            var orphans = (Dictionary<ConfigDefinition, string>)OrphanedEntries.GetValue(file);
            if (!orphans.TryGetValue(old, out var text))
            {
                return;
            }

            if (!orphans.ContainsKey(current))
            {
                orphans[current] = convert == null ? text : convert(text);
            }
            orphans.Remove(old);
        }

        /// <summary>
        /// Removes the saved value for this definition from the unclaimed entries, if one exists.
        /// </summary>
        internal static void RemoveObsolete(ConfigFile file, string section, string key)
        {
            var orphans = (Dictionary<ConfigDefinition, string>)OrphanedEntries.GetValue(file);
            orphans.Remove(new ConfigDefinition(section, key));
        }

        internal static void Describe()
        {
            // The description goes through Token, so it gets its own generated token and follows
            // the language switch like every other label.
            ModSettingsManager.SetModDescriptionToken(Token(
                "Shared inventory for the team's egg companions. The host controls gameplay settings.",
                "Общий инвентарь питомцев команды. Настройки игрового процесса задаёт хост."), Plugin.Id, ModName);
        }

        /// <summary>
        /// Each call makes a new token from a counter, such as MELRABEX_OPTION_0 and then
        /// MELRABEX_OPTION_1, so Add never meets a duplicate. Registering the same text twice
        /// gives two tokens.
        /// </summary>
        private static string Token(string english, string russian)
        {
            var token = "MELRABEX_OPTION_" + nextToken++;
            Translations.Add(token, (english, russian));
            return token;
        }
    }
}
