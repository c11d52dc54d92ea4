// Stand-in for RoR2's interactables: interactor, pickers, prompts, purchases, printers, chests, drones, pickups and effects.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public class Interactor : MonoBehaviour
    {
        public bool isRemoteOp;

        /// <summary>Begins every interaction of the object that is available to this interactor, each checked as its turn comes.</summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (var interactable in interactableObject.GetComponents<IInteractable>())
                if (interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    /// <summary>Tracks which player a prompt is shown to; setting and clearing it opens and closes the panel.</summary>
    public class NetworkUIPromptController : NetworkBehaviour
    {
        public CharacterMaster currentParticipantMaster { get; private set; }
        public bool inUse => currentParticipantMaster;
        public event Action<NetworkUIPromptController> onDisplayBegin, onDisplayEnd;

        public void SetParticipantMaster(CharacterMaster newParticipantMaster)
        {
            if (currentParticipantMaster == newParticipantMaster) return;
            ClearParticipant();
            currentParticipantMaster = newParticipantMaster;
            if (newParticipantMaster) onDisplayBegin?.Invoke(this);
        }

        public void ClearParticipant()
        {
            if (currentParticipantMaster is null) return;
            currentParticipantMaster = null;
            onDisplayEnd?.Invoke(this);
        }
    }

    /// <summary>Offers a choice among the interactor's items; the participant's panel shows the options.</summary>
    [RequireComponent(typeof(NetworkUIPromptController))]
    public class PickupPickerController : NetworkBehaviour, IInteractable
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public GameObject panelPrefab;
        public float cutoffDistance = 10f;
        public ItemTierDef[] forceAllowedTiers = Array.Empty<ItemTierDef>();
        public bool allowRemoteOpInteraction = true, canUseRentalItems = true, canUseTemporaryItems = true;
        public string contextString = "";
        public Option[] options = Array.Empty<Option>();
        public bool available { get; private set; } = true;
        public event Action<int> onPickupSelected;
        public event Action<Interactor> onServerInteractionBegin;
        private NetworkUIPromptController prompt;
        /// <summary>The panel open for the participant, if any.</summary>
        public PickupPickerPanel panel { get; private set; }

        private void Awake()
        {
            prompt = GetComponent<NetworkUIPromptController>();
            prompt.onDisplayBegin += _ => OpenPanel();
            prompt.onDisplayEnd += _ => ClosePanel();
        }

        /// <summary>The participant leaves the prompt once its body is gone or out of reach.</summary>
        private void FixedUpdate()
        {
            var body = prompt.currentParticipantMaster ? prompt.currentParticipantMaster.GetBody() : null;
            if (prompt.inUse && (!body || (body.corePosition - transform.position).sqrMagnitude > cutoffDistance * cutoffDistance))
                prompt.ClearParticipant();
        }

        private void OnDestroy() => ClosePanel();

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available || activator.isRemoteOp && !allowRemoteOpInteraction) return Interactability.Disabled;
            var master = activator.GetComponent<CharacterBody>()?.master;
            return prompt.inUse && prompt.currentParticipantMaster != master ? Interactability.ConditionsNotMet : Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            onServerInteractionBegin?.Invoke(activator);
            SetOptionsFromInteractor(activator);
            prompt.SetParticipantMaster(activator.GetComponent<CharacterBody>().master);
        }

        public string GetContextString(Interactor activator) => Language.GetString(contextString);

        public void SetOptionsFromInteractor(Interactor activator)
        {
            if (activator) SetOptionsServer(GetGeneratedOptionsFromInteractor(activator).ToArray());
        }

        /// <summary>The interactor's removable, visible items of the allowed tiers: permanent stacks, then temporary ones.</summary>
        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator)
        {
            var options = new List<Option>();
            var inventory = activator.GetComponent<CharacterBody>()?.inventory;
            if (!inventory) return options;
            foreach (var index in inventory.itemAcquisitionOrder)
            {
                var def = ItemCatalog.GetItemDef(index);
                if (!def || !def.canRemove || def.hidden || forceAllowedTiers == null || !forceAllowedTiers.Any(tier => tier && tier.tier == def.tier)) continue;
                var pickup = PickupCatalog.FindPickupIndex(index);
                if (inventory.GetItemCountPermanent(index) > 0) options.Add(new Option { available = true, pickup = new UniquePickup(pickup) });
                if (canUseTemporaryItems && inventory.GetItemCountTemporary(index) > 0)
                    options.Add(new Option { available = true, pickup = new UniquePickup(pickup) { decayValue = 1f } });
            }
            return options;
        }

        public void SetOptionsServer(Option[] newOptions)
        {
            options = newOptions ?? Array.Empty<Option>();
            if (panel) panel.SetPickupOptions(options);
        }

        public void SubmitChoice(int choiceIndex) => HandlePickupSelected(choiceIndex);

        public void HandlePickupSelected(int choiceIndex)
        {
            if (!available || (uint)choiceIndex >= (uint)options.Length || !options[choiceIndex].available) return;
            onPickupSelected?.Invoke(options[choiceIndex].pickup.pickupIndex.value);
        }

        public void SetAvailable(bool newAvailable)
        {
            available = newAvailable;
            if (!available && prompt) prompt.ClearParticipant();
        }

        private void OpenPanel()
        {
            if (!panelPrefab) return;
            panel = Instantiate(panelPrefab).GetComponent<PickupPickerPanel>();
            panel.pickerController = this;
            panel.SetPickupOptions(options);
        }

        private void ClosePanel()
        {
            if (panel) Destroy(panel.gameObject);
            panel = null;
        }
    }

    public enum CostTypeIndex { None, Money, WhiteItem, GreenItem, RedItem, BossItem }

    /// <summary>Something bought with money or with an item of a tier.</summary>
    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        public CostTypeIndex costType;
        public int cost;
        public string contextToken;
        public bool available = true;
        public event Action<Interactor> onPurchase;
        public int Networkcost { get => cost; set => cost = value; }

        private static readonly Dictionary<CostTypeIndex, ItemTier> ItemCosts = new()
        {
            [CostTypeIndex.WhiteItem] = ItemTier.Tier1, [CostTypeIndex.GreenItem] = ItemTier.Tier2,
            [CostTypeIndex.RedItem] = ItemTier.Tier3, [CostTypeIndex.BossItem] = ItemTier.Boss
        };

        private ItemIndex Payment(Inventory inventory) => ItemCosts.TryGetValue(costType, out var tier)
            ? inventory.itemAcquisitionOrder.OrderByDescending(index => ItemCatalog.GetItemDef(index).ContainsTag(ItemTag.Scrap))
                .FirstOrDefault(index => ItemCatalog.GetItemDef(index) is ItemDef def && def.tier == tier && def.canRemove && inventory.GetItemCountPermanent(index) > 0, ItemIndex.None)
            : ItemIndex.None;

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            var master = activator.GetComponent<CharacterBody>()?.master;
            return costType switch
            {
                CostTypeIndex.None => true,
                CostTypeIndex.Money => master && master.money >= cost,
                _ => master && Payment(master.inventory) != ItemIndex.None
            };
        }

        public Interactability GetInteractability(Interactor activator) =>
            !available ? Interactability.Disabled : CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;

        public void OnInteractionBegin(Interactor activator)
        {
            if (!CanBeAffordedByInteractor(activator)) return;
            var master = activator.GetComponent<CharacterBody>().master;
            if (costType == CostTypeIndex.Money) master.money -= (uint)cost;
            else if (costType != CostTypeIndex.None) master.inventory.RemoveItemPermanent(Payment(master.inventory), 1);
            onPurchase?.Invoke(activator);
        }

        public string GetContextString(Interactor activator) => string.Format(Language.GetString(contextToken),
            costType == CostTypeIndex.Money ? "$" + cost : Language.GetString("COST_" + costType.ToString().ToUpperInvariant()));
    }

    /// <summary>A printer: it shows one item of its tier and gives it for an item of the same tier.</summary>
    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public ItemTier dropTier;
        [SerializeField] private UniquePickup pickup = new(PickupIndex.none);

        private void Awake() { if (TryGetComponent(out PurchaseInteraction purchase)) purchase.onPurchase += GiveCurrentPickup; }
        private void Start() { if (NetworkServer.active && !pickup.pickupIndex.isValid) GenerateNewPickupServer(); }
        public UniquePickup CurrentPickup() => pickup;

        public void GenerateNewPickupServer()
        {
            var items = ItemCatalog.itemDefs.Where(def => def.tier == dropTier && !def.hidden && !def.ContainsTag(ItemTag.Scrap)
                && (!def.requiredExpansion || Run.instance && Run.instance.IsExpansionEnabled(def.requiredExpansion))).ToArray();
            if (items.Length == 0) return;
            var item = items[(int)(Run.instance.treasureRng.nextNormalizedFloat * items.Length) % items.Length];
            pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex));
        }

        private void GiveCurrentPickup(Interactor activator)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // The bought item goes straight into the buyer's permanent stacks here, while RoR2's
            // printer launches it as a droplet that the buyer must pick up.
            if (def != null) activator.GetComponent<CharacterBody>().inventory.GiveItemPermanent(def.itemIndex, 1);
        }
    }

    /// <summary>A chest: once bought it drops a random white item and stays open.</summary>
    public class ChestBehavior : NetworkBehaviour
    {
        private void Awake() => GetComponent<PurchaseInteraction>().onPurchase += Open;

        private void Open(Interactor activator)
        {
            GetComponent<PurchaseInteraction>().available = false;
            // Every purchase gives a random white item from the whole catalog here, while RoR2's
            // chests roll from a drop table that can also give higher tiers.
            var items = ItemCatalog.itemDefs.Where(def => def.tier == ItemTier.Tier1 && !def.hidden && !def.ContainsTag(ItemTag.Scrap)).ToArray();
            var item = items[(int)(Run.instance.treasureRng.nextNormalizedFloat * items.Length) % items.Length];
            PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex)), transform.position, Vector3.up * 20f, false);
        }
    }

    /// <summary>A broken drone: once bought it becomes an allied drone of the buyer.</summary>
    public class SummonMasterBehavior : NetworkBehaviour
    {
        public GameObject masterPrefab;

        private void Awake() => GetComponent<PurchaseInteraction>().onPurchase += Summon;

        private void Summon(Interactor activator)
        {
            new MasterSummon { masterPrefab = masterPrefab, position = transform.position, rotation = Quaternion.identity, summonerBodyObject = activator.gameObject }.Perform();
            Destroy(gameObject);
        }
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public HighlightColor highlightColor;
        public Color CustomColor;
    }

    /// <summary>An item lying on the ground.</summary>
    public class GenericPickupController : NetworkBehaviour
    {
        public UniquePickup pickup;
    }

    /// <summary>Shows a pickup on the ground: the item's model with its tier's particles around it.</summary>
    public class PickupDisplay : MonoBehaviour
    {
        public MeshRenderer modelRenderer;
        public ParticleSystemRenderer particleRenderer;
        private void Start()
        {
            var pickup = GetComponentInParent<GenericPickupController>();
            if (pickup && modelRenderer) modelRenderer.gameObject.name = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex)?.internalName ?? "Model";
        }
    }

    /// <summary>A pack of gold dropped by a killed monster.</summary>
    public class MoneyPickup : MonoBehaviour
    {
        /// <summary>
        /// No gold is ever given in this stub, while RoR2's money pack pays its gold to a player
        /// who touches it.
        /// </summary>
        private void Start() { }
    }

    public static class PickupDropletController
    {
        /// <summary>The droplet lands at once: a pickup lies on the ground where it was dropped.</summary>
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool isTemporary)
        {
            // The velocity is ignored and the pickup appears at the position at once. In RoR2 the
            // droplet flies with that velocity and makes the pickup where it lands.
            var instance = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/GenericPickup"), position, Quaternion.identity);
            instance.GetComponent<GenericPickupController>().pickup = pickup;
            NetworkServer.Spawn(instance);
        }
    }

    public struct EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
        public float scale;
    }

    /// <summary>A spawned effect; it removes itself when its duration is over.</summary>
    public class EffectComponent : MonoBehaviour
    {
        public float duration = 2f;
        public EffectData effectData;
        private float age;
        private void Start() { if (effectData.scale > 0f) transform.localScale = Vector3.one * effectData.scale; }
        private void FixedUpdate() { if ((age += Time.fixedDeltaTime) >= duration) Destroy(gameObject); }
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit flag is ignored and the effect is only instantiated locally. In RoR2, a
        /// server call with transmit set also sends the effect to the clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            var instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            if (instance.TryGetComponent(out EffectComponent effect)) effect.effectData = effectData;
        }

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation, scale = 1f }, transmit);

        /// <summary>The host has no speakers; a sound effect is not played.</summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit) { }
    }

    public static class LegacyResourcesAPI
    {
        internal static readonly Dictionary<string, UnityEngine.Object> Resources = new();
        /// <summary>
        /// Only assets put into the Resources dictionary are found here. Any other path, or an
        /// asset of another type, gives null, while RoR2's loader reads the game's packaged
        /// resources.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => Resources.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public static class Util
    {
        /// <summary>
        /// Only the server's object table is searched here. RoR2 looks in the client scene instead
        /// when no server is active.
        /// </summary>
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.FindLocalObject(networkInstanceId);
    }
}
