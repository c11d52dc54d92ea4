// Stand-in for RoR2's user interface: element allocators, buttons, tooltips, picker panel, scoreboard, end-of-run report.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    /// <summary>Keeps a number of element instances under a container, made from one prefab.</summary>
    public class UIElementAllocator<T> where T : Component
    {
        private readonly RectTransform containerTransform;
        private readonly GameObject elementPrefab;
        private readonly List<T> elementList = new();
        public readonly ReadOnlyCollection<T> elements;

        public UIElementAllocator(RectTransform containerTransform, GameObject elementPrefab)
        {
            this.containerTransform = containerTransform;
            this.elementPrefab = elementPrefab;
            elements = elementList.AsReadOnly();
        }

        public void AllocateElements(int desiredCount)
        {
            while (elementList.Count > desiredCount)
            {
                UnityEngine.Object.Destroy(elementList[^1].gameObject);
                elementList.RemoveAt(elementList.Count - 1);
            }
            while (elementList.Count < desiredCount)
                elementList.Add(UnityEngine.Object.Instantiate(elementPrefab, containerTransform).GetComponent<T>());
        }
    }

    public class MPButton : Button { }

    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    public struct TooltipContent
    {
        public string titleToken, overrideTitleText, bodyToken, overrideBodyText;
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken, overrideTitleText, overrideBodyText;
        public string titleText => string.IsNullOrEmpty(overrideTitleText) ? Language.GetString(titleToken) : overrideTitleText;
        public string bodyText => string.IsNullOrEmpty(overrideBodyText) ? Language.GetString(bodyToken) : overrideBodyText;

        public void SetContent(TooltipContent content)
        {
            (titleToken, overrideTitleText, bodyToken, overrideBodyText) = (content.titleToken, content.overrideTitleText, content.bodyToken, content.overrideBodyText);
        }

        public static TooltipContent GetPlayerNameTooltipContent(string userName) => new() { overrideTitleText = userName };
    }

    /// <summary>Shows a token in the current language, formatted with its arguments.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        private string tokenValue;
        private object[] args;
        public string token { get => tokenValue; set { tokenValue = value; Refresh(); } }
        public object[] formatArgs { get => args; set { args = value; Refresh(); } }
        private void Refresh()
        {
            var label = GetComponent<TextMeshProUGUI>();
            if (!label) return;
            var text = Language.GetString(tokenValue);
            label.text = args is { Length: > 0 } ? string.Format(text, args) : text;
        }
    }

    /// <summary>The picker's panel: a button per option, each with the item's name and tooltip.</summary>
    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        public GameObject buttonPrefab;
        public RectTransform buttonContainer;
        private PickupPickerController.Option[] pickupOptions = Array.Empty<PickupPickerController.Option>();
        private UIElementAllocator<MPButton> buttonAllocator;
        public ReadOnlyCollection<MPButton> buttons => buttonAllocator.elements;

        private void Awake() => buttonAllocator = new UIElementAllocator<MPButton>(buttonContainer, buttonPrefab);

        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            pickupOptions = options;
            buttonAllocator.AllocateElements(options.Length);
            for (int i = 0; i < options.Length; i++)
            {
                var button = buttonAllocator.elements[i];
                var def = PickupCatalog.GetPickupDef(options[i].pickup.pickupIndex);
                button.transform.Find("Label").GetComponent<HGTextMeshProUGUI>().text = def != null ? Language.GetString(def.nameToken) : "";
                button.interactable = options[i].available;
                var tooltip = button.GetComponent<TooltipProvider>();
                tooltip.SetContent(new TooltipContent { titleToken = def?.nameToken, bodyToken = def != null ? def.nameToken.Replace("_NAME", "_PICKUP") : null });
            }
        }
    }

    /// <summary>Item icons in acquisition order, with their stacks.</summary>
    public class ItemInventoryDisplay : MonoBehaviour
    {
        private ItemIndex[] itemOrder = Array.Empty<ItemIndex>();
        private int[] itemStacks = Array.Empty<int>();
        private Inventory subscribed;
        public (ItemIndex item, int stacks)[] shownItems { get; private set; } = Array.Empty<(ItemIndex, int)>();

        public void SetItems(ItemIndex[] newItemOrder, int newItemOrderCount, int[] newItemStacks)
        {
            itemOrder = newItemOrder.Take(newItemOrderCount).ToArray();
            itemStacks = newItemStacks;
        }

        /// <summary>
        /// Only the (item, stacks) pairs are recorded in shownItems; the game's display creates and
        /// updates an icon element for each item instead. Each item index is used as a position in
        /// itemStacks, so an item beyond that array's length throws.
        /// </summary>
        public void UpdateDisplay() => shownItems = itemOrder.Select(item => (item, itemStacks[(int)item])).ToArray();

        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (subscribed) subscribed.onInventoryChanged -= Refresh;
            subscribed = newInventory;
            if (subscribed) subscribed.onInventoryChanged += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            if (!subscribed) { shownItems = Array.Empty<(ItemIndex, int)>(); return; }
            SetItems(subscribed.itemAcquisitionOrder.ToArray(), subscribed.itemAcquisitionOrder.Count, ItemCatalog.allItems.Select(subscribed.GetItemCountPermanent).ToArray());
            UpdateDisplay();
        }
    }

    public class ScoreboardStrip : MonoBehaviour
    {
        public TextMeshProUGUI nameLabel, moneyText, itemCountText;
        public RawImage classIcon, userAvatar, equipmentIcon, keyItemIcon;
        public ItemInventoryDisplay itemInventoryDisplay;
        private CharacterMaster master;
        private Inventory inventory;
        private int previousItemCount;

        public void SetMaster(CharacterMaster newMaster)
        {
            master = newMaster;
            inventory = master ? master.inventory : null;
            previousItemCount = -1;
            itemInventoryDisplay.SetSubscribedInventory(inventory);
            if (!master) return;
            nameLabel.text = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser.userName : master.GetBody()?.GetDisplayName();
            classIcon.texture = master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>().portraitIcon : null;
        }

        /// <summary>
        /// Only money and the item count are refreshed each frame; userAvatar, equipmentIcon and
        /// keyItemIcon are never set in this stub, while the game's strip keeps its equipment icons
        /// up to date.
        /// </summary>
        private void Update()
        {
            if (master) moneyText.text = "$" + master.money;
            UpdateItemCountText();
        }

        /// <summary>Counts the visible item stacks, rewriting the text only when the count changed.</summary>
        private void UpdateItemCountText()
        {
            if (master)
            {
                int count = inventory.itemAcquisitionOrder.Where(index => !ItemCatalog.GetItemDef(index).hidden).Sum(inventory.GetItemCountEffective);
                if (count != previousItemCount)
                {
                    previousItemCount = count;
                    itemCountText.text = count.ToString();
                }
            }
        }
    }

    /// <summary>A strip per player, rebuilt whenever the scoreboard opens.</summary>
    public class ScoreboardController : MonoBehaviour
    {
        public GameObject stripPrefab;
        public RectTransform container;
        private UIElementAllocator<ScoreboardStrip> stripAllocator;

        private void Awake() => stripAllocator = new UIElementAllocator<ScoreboardStrip>(container, stripPrefab);
        private void OnEnable() => Rebuild();

        private void Rebuild()
        {
            var players = PlayerCharacterMasterController.instances;
            stripAllocator.AllocateElements(players.Count);
            for (int i = 0; i < players.Count; i++) stripAllocator.elements[i].SetMaster(players[i].master);
        }
    }

    /// <summary>Page buttons under the report, one per page.</summary>
    public class CarouselNavigationController : MonoBehaviour
    {
        public struct DisplayData
        {
            public int pageCount, currentPageIndex;
            public DisplayData(int pageCount, int currentPageIndex) { this.pageCount = pageCount; this.currentPageIndex = currentPageIndex; }
        }

        public GameObject buttonPrefab;
        public RectTransform buttonContainer;
        public UIElementAllocator<MPButton> buttonAllocator;
        public event Action<int> onPageChangeSubmitted;

        private void Awake() => buttonAllocator = new UIElementAllocator<MPButton>(buttonContainer, buttonPrefab);

        /// <summary>
        /// Only the number of buttons follows pageCount: currentPageIndex is ignored and no button
        /// is wired to SubmitPageChange, whereas the game's controller marks the current page and
        /// makes each button submit its own page.
        /// </summary>
        public void SetDisplayData(DisplayData newDisplayData) => buttonAllocator.AllocateElements(newDisplayData.pageCount);

        public void SubmitPageChange(int newPage) => onPageChangeSubmitted?.Invoke(newPage);
    }

    /// <summary>The end-of-run report: a page per player with stats, portrait and items.</summary>
    public class GameEndReportPanelController : MonoBehaviour
    {
        public struct DisplayData : IEquatable<DisplayData>
        {
            public RunReport runReport;
            public int playerIndex;
            public bool Equals(DisplayData other) => runReport == other.runReport && playerIndex == other.playerIndex;
        }

        public RectTransform selectedPlayerEffectRoot, statContentArea, unlockContentArea;
        public CarouselNavigationController playerNavigationController;
        public RawImage playerBodyPortraitImage;
        public TextMeshProUGUI playerBodyLabel, playerUsernameLabel, totalPointsLabel;
        public HGTextMeshProUGUI finalMessageLabel;
        public GameObject killerPanelObject, statStripPrefab, unlockStripPrefab;
        public ItemInventoryDisplay itemInventoryDisplay;
        private readonly List<GameObject> statStrips = new();
        private readonly List<GameObject> unlockStrips = new();
        public DisplayData displayData { get; private set; }

        private void Awake() => playerNavigationController.onPageChangeSubmitted += OnPlayerNavigationControllerPageChangeSubmitted;

        public void SetDisplayData(DisplayData newDisplayData)
        {
            if (displayData.Equals(newDisplayData)) return;
            displayData = newDisplayData;
            var report = newDisplayData.runReport;
            if (report == null) return;
            SetPlayerInfo(report.GetPlayerInfoSafe(newDisplayData.playerIndex), newDisplayData.playerIndex);
            playerNavigationController.SetDisplayData(new CarouselNavigationController.DisplayData(report.playerInfoCount, newDisplayData.playerIndex));
            var buttons = playerNavigationController.buttonAllocator.elements;
            for (int i = 0; i < report.playerInfoCount; i++)
            {
                var info = report.GetPlayerInfoSafe(i);
                buttons[i].GetComponentInChildren<RawImage>().texture = BodyCatalog.GetBodyPrefab(info.bodyIndex)?.GetComponent<CharacterBody>().portraitIcon;
                buttons[i].GetComponent<TooltipProvider>().SetContent(TooltipProvider.GetPlayerNameTooltipContent(info.name));
            }
            selectedPlayerEffectRoot.SetParent(buttons[newDisplayData.playerIndex].transform, false);
        }

        private void SetPlayerInfo(RunReport.PlayerInfo playerInfo, int playerIndex)
        {
            if (playerInfo == null) return;
            var rows = new (string token, string value)[]
            {
                ("STATNAME_TOTALITEMSCOLLECTED", playerInfo.itemStacks.Where((count, index) => !ItemCatalog.GetItemDef((ItemIndex)index).hidden).Sum().ToString("N0")),
                ("STATNAME_GOLD", playerInfo.money.ToString("N0")),
                ("STATNAME_STAGESCLEARED", playerInfo.stagesCleared.ToString("N0"))
            };
            AllocateStatStrips(rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                statStrips[i].transform.Find("StatNameLabel").GetComponent<TextMeshProUGUI>().text =
                    string.Format(Language.GetString("STAT_NAME_VALUE_FORMAT"), Language.GetString(rows[i].token), rows[i].value);
                statStrips[i].transform.Find("PointValueLabel").GetComponent<TextMeshProUGUI>().text = "";
            }
            AllocateUnlockStrips(0);
            var body = BodyCatalog.GetBodyPrefab(playerInfo.bodyIndex)?.GetComponent<CharacterBody>();
            playerBodyPortraitImage.texture = body ? body.portraitIcon : null;
            playerBodyLabel.text = body ? body.GetDisplayName() : "";
            playerUsernameLabel.text = playerInfo.name;
            totalPointsLabel.text = "";
            // The result message is always the same token, the killer panel is always hidden and
            // points stay empty here, while the game's panel fills them from how the run ended and
            // who killed the player.
            finalMessageLabel.SetText(Language.GetString("GAME_RESULT_UNKNOWN"));
            killerPanelObject.SetActive(false);
            itemInventoryDisplay.SetItems(playerInfo.itemAcquisitionOrder, playerInfo.itemAcquisitionOrder.Length, playerInfo.itemStacks);
            itemInventoryDisplay.UpdateDisplay();
        }

        private void AllocateStatStrips(int count) => Allocate(statStrips, statStripPrefab, statContentArea, count);
        private void AllocateUnlockStrips(int count) => Allocate(unlockStrips, unlockStripPrefab, unlockContentArea, count);

        private static void Allocate(List<GameObject> strips, GameObject prefab, RectTransform container, int count)
        {
            while (strips.Count > count) { Destroy(strips[^1]); strips.RemoveAt(strips.Count - 1); }
            while (strips.Count < count) strips.Add(Instantiate(prefab, container));
        }

        private void OnPlayerNavigationControllerPageChangeSubmitted(int newPage) =>
            SetDisplayData(new DisplayData { runReport = displayData.runReport, playerIndex = newPage });
    }
}
