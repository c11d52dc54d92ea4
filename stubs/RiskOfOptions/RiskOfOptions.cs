// Stand-in for Risk Of Options: each mod's options, their tokens and categories, and the mod's options page.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        internal sealed class ModEntry
        {
            internal string Name, DescriptionToken;
            internal readonly List<BaseOption> Options = new();
            internal readonly Dictionary<string, string> CategoryTokens = new();
        }

        private static readonly Dictionary<string, ModEntry> Mods = new();
        private static ModEntry Mod(string guid, string name) => Mods.TryGetValue(guid, out var mod) ? mod : Mods[guid] = new ModEntry { Name = name };
        internal static ModEntry Find(string guid) => Mods.TryGetValue(guid, out var mod) ? mod : null;

        /// <summary>
        /// The name and description tokens are taken as passed here, whereas Risk Of Options builds
        /// them itself from the mod GUID, category, key and option type.
        /// </summary>
        public static void AddOption(BaseOption option, string modGuid, string modName, string nameToken = null, string descriptionToken = null)
        {
            (option.ModGuid, option.NameToken, option.DescriptionToken) = (modGuid, nameToken, descriptionToken);
            Mod(modGuid, modName).Options.Add(option);
        }

        public static void SetCategoryNameToken(string modGuid, BaseOption option, string categoryNameToken) => Mod(modGuid, null).CategoryTokens[option.Category] = categoryNameToken;
        public static void SetModDescriptionToken(string descriptionToken, string modGuid, string modName) => Mod(modGuid, modName).DescriptionToken = descriptionToken;

        /// <summary>The mod's options, in the order they were added.</summary>
        public static IReadOnlyList<BaseOption> GetOptions(string modGuid) => Find(modGuid)?.Options ?? new List<BaseOption>();
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();
        public IsDisabledDelegate checkIfDisabled;
        public string name = "";
    }

    public class CheckBoxConfig : BaseOptionConfig { }
    public class SliderConfig : BaseOptionConfig { public float min, max = 100f; public string formatString = "{0:0.##}"; }
    public class IntSliderConfig : BaseOptionConfig { public int min, max = 100; }
    public class IntFieldConfig : BaseOptionConfig { public int Min = int.MinValue; }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        internal string ModGuid, NameToken, DescriptionToken;
        public abstract ConfigEntryBase ConfigEntry { get; }
        public abstract string OptionTypeName { get; }
        public string Category => ConfigEntry.Definition.Section;
        public string Name => ConfigEntry.Definition.Key;
        public abstract BaseOptionConfig GetConfig();
        /// <summary>The value as the row shows it.</summary>
        public virtual string ValueText() => ConfigEntry.GetSerializedValue();

        public virtual GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
        {
            var row = Object.Instantiate(prefab, parent);
            row.name = "Mod Option " + OptionTypeName + ", " + Name;
            row.GetComponent<ModSetting>().option = this;
            return row;
        }
    }

    public abstract class BaseOption<T, TConfig> : BaseOption where TConfig : BaseOptionConfig, new()
    {
        protected readonly ConfigEntry<T> entry;
        protected readonly TConfig config;
        protected BaseOption(ConfigEntry<T> entry, TConfig config) { this.entry = entry; this.config = config ?? new TConfig(); }
        public override ConfigEntryBase ConfigEntry => entry;
        public override BaseOptionConfig GetConfig() => config;
    }

    public class CheckBoxOption : BaseOption<bool, CheckBoxConfig>
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config = null) : base(configEntry, config) { }
        public override string OptionTypeName => "checkbox";
        /// <summary>
        /// Shown as bracket text here, whereas Risk Of Options draws a toggle control.
        /// </summary>
        public override string ValueText() => entry.Value ? "[x]" : "[ ]";
    }

    public class SliderOption : BaseOption<float, SliderConfig>
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config = null) : base(configEntry, config) { }
        public override string OptionTypeName => "slider";
        public override string ValueText() => string.Format(CultureInfo.InvariantCulture, config.formatString, entry.Value);
    }

    public class IntSliderOption : BaseOption<int, IntSliderConfig>
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config = null) : base(configEntry, config) { }
        public override string OptionTypeName => "int_slider";
        /// <summary>
        /// The same plain text row as any option is built here, with no slider to drag, unlike Risk
        /// Of Options, which builds a slider control.
        /// </summary>
        public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent) => base.CreateOptionGameObject(prefab, parent);
    }

    public class IntFieldOption : BaseOption<int, IntFieldConfig>
    {
        public IntFieldOption(ConfigEntry<int> configEntry, IntFieldConfig config = null) : base(configEntry, config) { }
        public override string OptionTypeName => "int_field";
        /// <summary>
        /// Likewise a plain text row here, with no input field to type into.
        /// </summary>
        public override GameObject CreateOptionGameObject(GameObject prefab, Transform parent) => base.CreateOptionGameObject(prefab, parent);
    }

    /// <summary>A drop-down; each value shows the label registered under its choice token.</summary>
    public class ChoiceOption : BaseOption
    {
        private readonly ConfigEntryBase entry;
        private readonly BaseOptionConfig config = new();
        public ChoiceOption(ConfigEntryBase configEntry) => entry = configEntry;
        public override ConfigEntryBase ConfigEntry => entry;
        public override string OptionTypeName => "choice";
        public override BaseOptionConfig GetConfig() => config;
        public override string ValueText() => Language.GetString(("RISK_OF_OPTIONS." + ModGuid + "." + Category + "." + Name + "." + OptionTypeName + ".item."
            + entry.GetSerializedValue()).Replace(" ", "_").ToUpper());
    }
}

namespace RiskOfOptions.Components.Options
{
    /// <summary>
    /// A row of the options page: it shows its option's name, value and description, greyed while
    /// disabled; a name or description token that is not registered shows as it is.
    /// </summary>
    public class ModSetting : MonoBehaviour
    {
        public BaseOption option;
        public TextMeshProUGUI nameLabel, valueLabel, descriptionLabel;

        private void Start() => Refresh();
        private void Update() => Refresh();

        private static string Text(string token) => Language.TokenIsRegistered(token) ? Language.GetString(token) : token;

        public void Refresh()
        {
            if (option == null) return;
            nameLabel.text = Text(option.NameToken ?? option.Name);
            valueLabel.text = option.ValueText();
            descriptionLabel.text = Text(option.DescriptionToken ?? "");
            GetComponent<Selectable>().interactable = option.GetConfig().checkIfDisabled?.Invoke() != true;
        }
    }
}

namespace RiskOfOptions.Components.Panel
{
    /// <summary>The options page: the mod's description, then a label per category followed by that category's rows.</summary>
    public class ModOptionPanelController : MonoBehaviour
    {
        public RectTransform optionsContainer;
        public TextMeshProUGUI modDescriptionLabel;
        private static GameObject rowPrefab;

        private void Awake()
        {
            optionsContainer = Object.Instantiate(Engine.Prefab("Options", typeof(RectTransform)), transform).GetComponent<RectTransform>();
            modDescriptionLabel = new GameObject("Description", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LanguageTextMeshController)).GetComponent<TextMeshProUGUI>();
            modDescriptionLabel.transform.SetParent(transform, false);
        }

        private static GameObject RowPrefab()
        {
            if (rowPrefab) return rowPrefab;
            rowPrefab = Engine.Prefab("ModSettingRow", typeof(RectTransform), typeof(Selectable), typeof(ModSetting));
            var setting = rowPrefab.GetComponent<ModSetting>();
            TextMeshProUGUI Label(string name) { var label = Engine.Prefab(name, typeof(RectTransform), typeof(TextMeshProUGUI)); label.transform.SetParent(rowPrefab.transform, false); return label.GetComponent<TextMeshProUGUI>(); }
            (setting.nameLabel, setting.valueLabel, setting.descriptionLabel) = (Label("Name"), Label("Value"), Label("Description"));
            return rowPrefab;
        }

        private void LoadModOptionsFromOptionCollection(string modGuid)
        {
            foreach (Transform child in optionsContainer) { child.SetParent(null, false); Destroy(child.gameObject); }
            var mod = ModSettingsManager.Find(modGuid);
            if (mod == null) return;
            modDescriptionLabel.GetComponent<LanguageTextMeshController>().token = mod.DescriptionToken;
            foreach (var category in mod.Options.Select(option => option.Category).Distinct())
            {
                var label = new GameObject("CategoryLabel", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LanguageTextMeshController));
                label.transform.SetParent(optionsContainer, false);
                label.GetComponent<LanguageTextMeshController>().token = mod.CategoryTokens.TryGetValue(category, out var token) ? token : category;
                foreach (var option in mod.Options.Where(option => option.Category == category))
                    option.CreateOptionGameObject(RowPrefab(), optionsContainer);
            }
        }

        /// <summary>Opens the page of one mod, as choosing it in the mod list does.</summary>
        public void Open(string modGuid) => LoadModOptionsFromOptionCollection(modGuid);
    }
}
