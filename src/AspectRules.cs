/*
 * Once the elite catalog is ready, this code binds a per-companion aspect cap and an allow toggle
 * for each devotion aspect, and lets other code ask which elite equipment companions may receive.
 * Any change to these settings bumps a revision counter, so callers can tell that cached choices
 * are stale. A Harmony prefix replaces the game's elite buff pick for devoted bodies with the
 * LemurProgress logic. Two Harmony postfixes attach AuraVisibility to known aura objects, and it
 * hides their renderers on allied mobs while the hide-effects setting is on.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MelraBex {
    static class AspectRules {
        /// <summary>
        /// Keyed by passive buff name. A name with no entry counts as allowed in IsEnabled.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
        static ConfigEntry<int> maximum;
        internal static int Revision { get; private set; }
        /// <summary>
        /// Reads 1 until the catalog callback has bound the entry.
        /// </summary>
        internal static int Maximum => maximum?.Value ?? 1;

        internal static void Configure(ConfigFile config) {
            EliteCatalog.availability.CallWhenAvailable(() => {
                // Elites that share a passive buff collapse to the first one, so each buff gets
                // exactly one toggle and counts once in the total.
                var elites = EliteCatalog.eliteList.Select(EliteCatalog.GetEliteDef)
                    .Where(elite => elite && elite.devotionLevel != EliteDef.DevotionEvolutionLevel.None
                        && elite.eliteEquipmentDef && elite.eliteEquipmentDef.passiveBuffDef)
                    .GroupBy(elite => elite.eliteEquipmentDef.passiveBuffDef.name)
                    .Select(group => group.First())
                    .ToArray();
                int total = elites.Length;
                // With no aspects found, nothing is bound and Maximum stays at 1.
                if (total == 0) return;

                // Saving is paused during the bulk bind and comes back with a single save at the
                // end.
                config.SaveOnConfigSet = false;
                // Carries the value over from the old key. An old "-1" becomes the current total,
                // so with 5 aspects it is stored as "5".
                Settings.Migrate(config,
                    new ConfigDefinition("Companions", "Maximum per Lemurian"),
                    new ConfigDefinition("Companions", "Aspects per companion"),
                    value => value == "-1" ? total.ToString(CultureInfo.InvariantCulture) : value);
                // The range is 1 to total. When total is 1, a one-value list is used instead of a
                // range.
                maximum = Settings.Bind(config, "Companions", "Aspects per companion", total,
                    "1 keeps only the stock aspect. Each step adds one possible extra aspect.",
                    "1 оставляет только штатный аспект. Каждое следующее значение разрешает ещё один аспект.",
                    entry => new IntSliderOption(entry, new IntSliderConfig { min = 1, max = total }),
                    null, null, "Аспектов на питомца",
                    total == 1 ? new AcceptableValueList<int>(1) : new AcceptableValueRange<int>(1, total));
                // Revision only goes up, so comparing it with a stored copy shows whether any
                // setting changed since.
                maximum.SettingChanged += (_, _) => Revision++;

                Plugin.Log($"Found {elites.Length} devotion aspects in the catalog.");
                // Russian strings are loaded for a moment so AspectName can read RU names. They
                // are unloaded again only if Russian is not the active language.
                Language russian = Language.FindLanguageByName("RU");
                if (russian != Language.currentLanguage) russian?.LoadStrings();
                foreach (var elite in elites) {
                    BuffDef buff = elite.eliteEquipmentDef.passiveBuffDef;
                    string english = AspectName(elite.modifierToken, "en", buff.name);
                    // If no name is found, the fallback numbers the aspect by its position, so the
                    // third one becomes "Аспект 3".
                    string russianName = AspectName(elite.modifierToken, "RU",
                        "Аспект " + (Array.IndexOf(elites, elite) + 1));
                    Enabled[buff.name] = Settings.Bind(
                        config, "Companions", $"Allow {buff.name}", true,
                        $"Allow the {english} aspect for allied Lemurians.",
                        "Разрешить этот аспект союзным лемурам.",
                        entry => new CheckBoxOption(entry, new CheckBoxConfig { name = english }),
                        russianKey: russianName);
                    Enabled[buff.name].SettingChanged += (_, _) => Revision++;
                }
                if (russian != Language.currentLanguage) russian?.UnloadStrings();
                config.SaveOnConfigSet = true;
                config.Save();
            });
        }

        /// <summary>
        /// Returns the fallback when the token is empty, the lookup is empty, or the lookup echoes
        /// the token back. Otherwise it removes a "{0}" placeholder and trims, so a formatted name
        /// becomes a bare aspect name.
        /// </summary>
        static string AspectName(string token, string language, string fallback) {
            if (string.IsNullOrEmpty(token)) return fallback;
            string value = Language.GetString(token, language);
            return !string.IsNullOrEmpty(value) && value != token
                ? value.Replace("{0}", "").Trim() : fallback;
        }

        internal static bool Allows(BuffDef buff)
            => buff && IsEnabled(buff.name);

        internal static bool IsEnabled(string name)
            => !Enabled.TryGetValue(name, out var entry) || entry.Value;

        /// <summary>
        /// The level filter applies only when Low is asked for. Null or any other level returns
        /// aspects of every devotion level. Distinct drops equipment that several elites share.
        /// </summary>
        internal static EquipmentDef[] Eligible(EliteDef.DevotionEvolutionLevel? level = null)
            => EliteCatalog.eliteList.Select(EliteCatalog.GetEliteDef)
                .Where(elite => elite
                    && elite.devotionLevel != EliteDef.DevotionEvolutionLevel.None
                    && (level != EliteDef.DevotionEvolutionLevel.Low || elite.devotionLevel == level.Value)
                    && elite.IsAvailable() && elite.eliteEquipmentDef
                    && Allows(elite.eliteEquipmentDef.passiveBuffDef))
                .Select(elite => elite.eliteEquipmentDef)
                .Distinct().ToArray();

        [HarmonyPatch(typeof(DevotionInventoryController), nameof(DevotionInventoryController.GenerateEliteBuff))]
        static class NativeAspect {
            /// <summary>
            /// For devoted bodies the original method is skipped by returning false. The stored
            /// native aspect is cleared first, so the progress object works it out again instead of
            /// reusing the old one.
            /// </summary>
            static bool Prefix(CharacterBody body, DevotedLemurianController devotedCntroller, bool isLowLevel) {
                if (!Followers.IsDevoted(body)) return true;
                var progress = LemurProgress.For(devotedCntroller);
                progress.Data.NativeAspect = null;
                progress.UpdateNativeAspect(body, isLowLevel, true);
                return false;
            }
        }
    }

    sealed class AuraVisibility : MonoBehaviour {
        static readonly HashSet<string> AttachedAuras = new HashSet<string>(StringComparer.Ordinal) {
            "AffixHauntedWard", "AffixEarthBodyAttachment", "AffixBeadWard",
            "IcicleAura", "CausticPheromonesAura", "GoldenGooseAura"
        };
        CharacterBody owner;
        bool hidden;
        readonly List<Renderer> hiddenRenderers = new List<Renderer>();

        /// <summary>
        /// Acts only when the wanted state changes. It records just the renderers it turned off and
        /// skips those already forced off, so a restore never shows renderers that something else
        /// hid.
        /// </summary>
        void LateUpdate() {
            bool hide = Plugin.HideAllyEffects.Value && Followers.IsAlliedMob(owner);
            if (hidden == hide) return;
            if (hide) {
                foreach (var renderer in GetComponentsInChildren<Renderer>(true)) {
                    if (renderer.forceRenderingOff) continue;
                    renderer.forceRenderingOff = true;
                    hiddenRenderers.Add(renderer);
                }
                hidden = true;
            } else RestoreRenderers();
        }

        /// <summary>
        /// Restoring on disable keeps pooled or disabled aura objects from staying invisible.
        /// </summary>
        void OnDisable() => RestoreRenderers();

        void RestoreRenderers() {
            foreach (var renderer in hiddenRenderers) if (renderer) renderer.forceRenderingOff = false;
            hiddenRenderers.Clear();
            hidden = false;
        }

        [HarmonyPatch(typeof(NetworkedBodyAttachment), nameof(NetworkedBodyAttachment.OnAttachedBodyObjectAssigned))]
        static class AttachedAura {
            static void Postfix(NetworkedBodyAttachment __instance) {
                if (!__instance.attachedBody) return;
                // Strips Unity's instance suffix, so "IcicleAura(Clone)" matches "IcicleAura" in
                // the set.
                string name = __instance.gameObject.name;
                if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                    name = name.Substring(0, name.Length - "(Clone)".Length);
                // The component check keeps each object to a single AuraVisibility.
                if (!AttachedAuras.Contains(name) || __instance.GetComponent<AuraVisibility>()) return;
                __instance.gameObject.AddComponent<AuraVisibility>().owner = __instance.attachedBody;
            }
        }

        [HarmonyPatch(typeof(FireAuraController), nameof(FireAuraController.FixedUpdate))]
        static class FireAura {
            static void Postfix(FireAuraController __instance) {
                // This runs every physics tick, so the component check stops a new component from
                // being added each frame.
                if (!__instance.owner || __instance.GetComponent<AuraVisibility>()) return;
                var body = __instance.owner.GetComponent<CharacterBody>();
                if (body) __instance.gameObject.AddComponent<AuraVisibility>().owner = body;
            }
        }
    }
}
