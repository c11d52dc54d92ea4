/*
 * Adds a small label to each button of the Lemurian egg and FlockPrinter pickup panels. Boss eggs
 * get a per-option name and tooltip, while other pickers show the permanent count of that item in
 * the shared display pool. ShowOnEgg runs after SetPickupOptions, rebuilds the label list and
 * forces an immediate refresh. After that, Update polls which pool inventory is current and moves
 * the change subscription to it, while inventory and language events rewrite the text.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace MelraBex
{
    // Shared pool counts shown right on the donation options, polled every 0.2 s.
    internal sealed class EggPoolCounts : MonoBehaviour
    {
        /// <summary>
        /// One per button showing an available item. Previous starts at -1, below any real count,
        /// so the first refresh always writes the text.
        /// </summary>
        private sealed class CountLabel
        {
            internal ItemIndex Item;
            internal HGTextMeshProUGUI Text;
            internal int Previous = -1;
        }

        /// <summary>
        /// Indexed like the panel's buttons; entries for non-item or unavailable options stay null
        /// and are skipped.
        /// </summary>
        private CountLabel[] labels;
        private float nextRefresh;
        private string previousLanguage;
        /// <summary>
        /// The inventory whose onInventoryChanged handler is attached, kept so the handler can be
        /// removed when the pool changes or the panel is disabled.
        /// </summary>
        private Inventory subscribed;

        private void Update()
        {
            // Unscaled time keeps polling while the game's time scale is slowed or zero.
            if (labels == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            Inventory display = SharedInventory.DisplayPool();
            // Re-subscribes only when the pool object differs; count changes within the same
            // inventory arrive through its event.
            if (display != subscribed) Subscribe(display);
        }

        private void OnEnable()
        {
            Language.onCurrentLanguageChanged += RefreshLabels;
            // Zeroing the timer makes the first Update after re-enabling poll at once.
            nextRefresh = 0f;
        }

        private void OnDisable()
        {
            // Unsubscribing BEFORE destruction keeps a later language change off partially
            // destroyed labels.
            Language.onCurrentLanguageChanged -= RefreshLabels;
            // Detaches the inventory handler; the refresh this triggers with no inventory sets
            // every changed label to zero.
            Subscribe(null);
        }

        private void Subscribe(Inventory inventory)
        {
            // The handler is removed from the old inventory first so it stops driving these
            // labels.
            if (subscribed) subscribed.onInventoryChanged -= RefreshLabels;
            subscribed = inventory;
            if (subscribed) subscribed.onInventoryChanged += RefreshLabels;
            RefreshLabels();
        }

        private void RefreshLabels()
        {
            if (labels == null) return;
            string language = Language.currentLanguageName;
            // A language switch rewrites every label even when its count is unchanged, since the
            // prefix comes from Settings.Text.
            bool languageChanged = language != previousLanguage;
            previousLanguage = language;
            foreach (CountLabel label in labels)
            {
                if (label == null || !label.Text) continue;
                // With no pool inventory every count reads as 0.
                int permanent = subscribed ? subscribed.GetItemCountPermanent(label.Item) : 0;
                if (permanent != label.Previous || languageChanged)
                {
                    label.Previous = permanent;
                    label.Text.text = Settings.Text("Pool", "Пул") + " ×" + permanent;
                }
            }
        }

        private static HGTextMeshProUGUI GetLabel(MPButton button)
        {
            // Reuses the label from an earlier SetPickupOptions call, so reallocated buttons don't
            // collect duplicates.
            Transform child = button.transform.Find("MelraBexPoolCount");
            if (child) return child.GetComponent<HGTextMeshProUGUI>();

            HGTextMeshProUGUI label = new GameObject("MelraBexPoolCount",
                typeof(RectTransform), typeof(HGTextMeshProUGUI)).GetComponent<HGTextMeshProUGUI>();
            // Covers the lower-left 85% by 28% of the button, inset 3 by 1 units, with text
            // auto-sized between 7 and 15.
            RectTransform rect = label.rectTransform;
            rect.SetParent(button.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0.85f, 0.28f);
            rect.offsetMin = new Vector2(3f, 1f);
            rect.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.BottomLeft;
            label.enableAutoSizing = true;
            label.fontSizeMin = 7f;
            label.fontSizeMax = 15f;
            // Not a raycast target, so clicks reach the button beneath.
            label.raycastTarget = false;
            label.color = new Color(0.76f, 0.93f, 1f);
            return label;
        }

        [HarmonyLib.HarmonyPatch(typeof(PickupPickerPanel), "SetPickupOptions")]
        private static class ShowOnEgg
        {
            private static void Postfix(PickupPickerPanel __instance,
                PickupPickerController.Option[] ___pickupOptions,
                UIElementAllocator<MPButton> ___buttonAllocator)
            {
                PickupPickerController picker = __instance.pickerController;
                if (!picker || (!picker.GetComponent<RoR2.CharacterAI.LemurianEggController>() && !picker.GetComponent<FlockPrinter>())) return;
                if (picker.GetComponent<BossEgg>())
                {
                    System.Collections.ObjectModel.ReadOnlyCollection<MPButton> bossButtons = ___buttonAllocator.elements;
                    for (int i = 0; i < bossButtons.Count; i++)
                    {
                        HGTextMeshProUGUI label = GetLabel(bossButtons[i]);
                        // Boss eggs take their label and tooltip from BossEgg for each option
                        // index and never get an EggPoolCounts component. Options are read at the
                        // same index as their button.
                        label.text = BossEgg.Label(___pickupOptions[i].pickup, i);
                        label.gameObject.SetActive(true);
                        if (bossButtons[i].TryGetComponent(out TooltipProvider tip))
                        {
                            tip.overrideTitleText = label.text;
                            string form = BossEgg.FormName(___pickupOptions[i].pickup.pickupIndex);
                            // An upgradeValue of 0 is described as a hatch costing one copy of the
                            // item, and any other value as replacing the companion's form.
                            tip.overrideBodyText = ___pickupOptions[i].pickup.upgradeValue == 0
                                ? Settings.Text("Hatches " + form + ". Spends one copy of the item.", "Форма питомца — " + form + ". Цена — один экземпляр предмета.")
                                : Settings.Text("Replace this companion with " + form + ".", "Сменить форму этого питомца на «" + form + "».");
                        }
                    }
                    return;
                }

                EggPoolCounts counts = __instance.GetComponent<EggPoolCounts>();
                if (!counts) counts = __instance.gameObject.AddComponent<EggPoolCounts>();

                System.Collections.ObjectModel.ReadOnlyCollection<MPButton> buttons =
                    ___buttonAllocator.elements;
                // The label array is replaced on each call so it matches the current buttons.
                counts.labels = new CountLabel[buttons.Count];
                for (int i = 0; i < buttons.Count; i++)
                {
                    PickupDef def = PickupCatalog.GetPickupDef(___pickupOptions[i].pickup.pickupIndex);
                    HGTextMeshProUGUI label = GetLabel(buttons[i]);
                    // Only available item pickups show a label; other options hide any reused
                    // label and leave a null slot.
                    bool item = def != null && def.itemIndex != ItemIndex.None && ___pickupOptions[i].available;
                    label.gameObject.SetActive(item);
                    if (item) counts.labels[i] = new CountLabel { Item = def.itemIndex, Text = label };
                }
                // Update is called directly to pick up the current pool. RefreshLabels is also
                // called because Update refreshes only when the pool object changed.
                counts.nextRefresh = 0f;
                counts.Update();
                counts.RefreshLabels();
            }
        }
    }
}
