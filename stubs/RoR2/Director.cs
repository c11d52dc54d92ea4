// Stand-in for RoR2's stage population and navigation: director, cards, spawn cards, random numbers, scenes, node graphs, teleports.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Xoroshiro128+, seeded through SplitMix64.</summary>
    public class Xoroshiro128Plus
    {
        private ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong state)
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
                s1 = (b << 37) | (b >> 27);
                return result;
            }
        }

        /// <summary>A float in [0, 1).</summary>
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / 16777216f);
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)Math.Max(1, maxExclusive - minInclusive));
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        private readonly List<ChoiceInfo> choices;
        public WeightedSelection(int capacity = 8) => choices = new List<ChoiceInfo>(capacity);
        public int Count => choices.Count;
        public float totalWeight => choices.Sum(choice => choice.weight);
        public void AddChoice(T value, float weight) => choices.Add(new ChoiceInfo { value = value, weight = weight });
        public ChoiceInfo GetChoice(int index) => choices[index];

        /// <summary>Picks the choice in whose share of the total weight the normalized value falls.</summary>
        public T Evaluate(float normalizedIndex)
        {
            float target = normalizedIndex * totalWeight;
            foreach (var choice in choices)
            {
                if (target < choice.weight) return choice.value;
                target -= choice.weight;
            }
            return choices[^1].value;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
        }

        public GameObject prefab;
        public int directorCreditCost;
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public bool skipSpawnWhenDevotionArtifactEnabled;
        public int maxSpawnsPerStage = -1;
        public float prismaticTrialSpawnChance = 1f;

        public void Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest, ref SpawnResult result)
        {
            var instance = Instantiate(prefab, position, rotation);
            NetworkServer.Spawn(instance);
            result.success = true;
            result.spawnedInstance = instance;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;
        public SpawnCard GetSpawnCard() => spawnCard;
        /// <summary>
        /// Availability here only needs a spawn card with a prefab, while the game's DirectorCard
        /// also checks requirements such as a minimum number of completed stages and unlockables.
        /// </summary>
        public bool IsAvailable() => spawnCard && spawnCard.prefab;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = Array.Empty<Category>();

        public int AddCategory(string name, float selectionWeight)
        {
            categories = categories.Append(new Category { name = name, selectionWeight = selectionWeight, cards = Array.Empty<DirectorCard>() }).ToArray();
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card)
        {
            categories[categoryIndex].cards = categories[categoryIndex].cards.Append(card).ToArray();
            return categories[categoryIndex].cards.Length - 1;
        }

        /// <summary>Each category's weight is shared among its cards in proportion to their own weights.</summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            var selection = new WeightedSelection<DirectorCard>();
            foreach (var category in categories)
            {
                float sum = category.cards.Sum(card => card.selectionWeight);
                if (sum <= 0) continue;
                foreach (var card in category.cards) selection.AddChoice(card, category.selectionWeight / sum * card.selectionWeight);
            }
            return selection;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, Random }
        public PlacementMode placementMode;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public Xoroshiro128Plus rng;
        /// <summary>
        /// The placement rule passed in is dropped here, while the game's DirectorSpawnRequest
        /// keeps it for DirectorCore to place the spawn.
        /// </summary>
        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;
        private void Awake() => instance = this;

        /// <summary>Places the card at a random ground node of the stage.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            // Only interactable cards spawn here, and the placement rule and node graphs are
            // ignored, while the game's DirectorCore also spawns character cards and places them
            // at a node chosen through the placement rule.
            if (directorSpawnRequest.spawnCard is not InteractableSpawnCard card || !card.prefab) return null;
            var rng = directorSpawnRequest.rng;
            // Each of x and z is drawn from 81 values from -40 to 40, times 4 m, so spawns land on
            // a grid within ±160 m at height zero. For example, draws of 5 and -40 give (20, 0,
            // -160).
            var position = new Vector3(rng.RangeInt(-40, 41) * 4f, 0f, rng.RangeInt(-40, 41) * 4f);
            var result = new SpawnCard.SpawnResult();
            card.Spawn(position, Quaternion.identity, directorSpawnRequest, ref result);
            return result.success ? result.spawnedInstance : null;
        }
    }

    /// <summary>Spends the stage's interactable credit on cards drawn by weight.</summary>
    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;
        public int interactableCredit;
        public float onPopulateCreditMultiplier = 1f;
        public DirectorCard lumerianEgg;
        public DirectorCardCategorySelection interactableSelection;
        public Xoroshiro128Plus rng;

        /// <summary>
        /// Only interactables are placed here. The game's SceneDirector also spends credit on
        /// monsters and places the stage's teleporter.
        /// </summary>
        public void PopulateScene()
        {
            bool devotion = RunArtifactManager.instance.IsArtifactEnabled(CU8Content.Artifacts.Devotion);
            var selection = Instantiate(interactableSelection);
            selection.categories = selection.categories.Select(c => new DirectorCardCategorySelection.Category { name = c.name, selectionWeight = c.selectionWeight, cards = c.cards.ToArray() }).ToArray();
            if (devotion && lumerianEgg != null) selection.AddCard(selection.AddCategory("Devotion", 1f), lumerianEgg);
            onGenerateInteractableCardSelection?.Invoke(this, selection);
            var weighted = selection.GenerateDirectorCardWeightedSelection();
            var spawns = new Dictionary<DirectorCard, int>();
            int credit = (int)(interactableCredit * onPopulateCreditMultiplier);
            while (credit > 0)
            {
                var affordable = new WeightedSelection<DirectorCard>();
                for (int i = 0; i < weighted.Count; i++)
                {
                    var choice = weighted.GetChoice(i);
                    var card = (InteractableSpawnCard)choice.value.GetSpawnCard();
                    spawns.TryGetValue(choice.value, out int count);
                    if (choice.weight > 0 && choice.value.IsAvailable() && choice.value.cost <= credit && !(devotion && card.skipSpawnWhenDevotionArtifactEnabled)
                        && (card.maxSpawnsPerStage < 0 || count < card.maxSpawnsPerStage))
                        affordable.AddChoice(choice.value, choice.weight);
                }
                if (affordable.Count == 0) break;
                var chosen = affordable.Evaluate(rng.nextNormalizedFloat);
                credit -= Math.Max(1, chosen.cost);
                var spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(chosen.spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng));
                if (!spawned) continue;
                spawns[chosen] = spawns.TryGetValue(chosen, out int before) ? before + 1 : 1;
                onSpawnInteractableServer?.Invoke(this, spawned, chosen);
                if (spawned.TryGetComponent(out PurchaseInteraction purchase) && purchase.costType == CostTypeIndex.Money)
                    purchase.Networkcost = Run.instance.GetDifficultyScaledCost(purchase.cost);
            }
        }
    }

    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledScene }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
        public SceneType sceneType = SceneType.Stage;
        public bool suppressNpcEntry, preventStageAdvanceCounter;
        /// <summary>The stage's interactable credit; a negative value means the stage has no director.</summary>
        public int interactableCredit = 220;
        public bool hasAirNodes = true;
        /// <summary>Only the players' bodies come in; their minions stay without a body.</summary>
        public bool playersOnly;
    }

    public static class SceneCatalog
    {
        internal static SceneDef[] sceneDefs = Array.Empty<SceneDef>();
        internal static SceneDef currentSceneDef;
        public static SceneDef GetSceneDefForCurrentScene() => currentSceneDef;
        public static SceneDef FindSceneDef(string name) => sceneDefs.FirstOrDefault(def => def.cachedName == name);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public Navigation.NodeGraph groundNodes, airNodes;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public Navigation.NodeGraph GetNodeGraph(Navigation.MapNodeGroup.GraphType nodeGraphType) => nodeGraphType switch
        {
            Navigation.MapNodeGroup.GraphType.Ground => groundNodes,
            Navigation.MapNodeGroup.GraphType.Air => airNodes,
            _ => null
        };
    }

    [Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public static class TeleportHelper
    {
        public struct TeleportBodyArgs
        {
            public CharacterBody body;
            public Vector3 targetPosition;
            public Quaternion targetRotation;
            public bool forceOutOfVehicle, teleportMinions;
        }

        /// <summary>
        /// Only the transform is set here, and forceOutOfVehicle and teleportMinions are ignored,
        /// while the game's TeleportHelper acts on those flags.
        /// </summary>
        public static void TeleportBody(TeleportBodyArgs args)
        {
            args.body.transform.position = args.targetPosition;
            args.body.transform.rotation = args.targetRotation;
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8 }

    public class MapNodeGroup : UnityEngine.MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
    }

    /// <summary>Nodes on a square grid at a fixed height, every few meters across the stage.</summary>
    public class NodeGraph : UnityEngine.ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) => this.nodeIndex = nodeIndex;
        }

        private const int Half = 512;
        public float spacing = 4f, height;

        private int Cell(float coordinate) => (int)MathF.Round(coordinate / spacing);

        public List<NodeIndex> FindNodesInRangeWithFlagConditions(UnityEngine.Vector3 position, float minRange, float maxRange, HullMask hullMask,
            NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            var nodes = new List<NodeIndex>();
            // Any required flag gives an empty list here, and hullMask, forbiddenFlags and
            // preventOverhead are never read. The game's NodeGraph filters its baked nodes by all
            // of them instead of making up grid cells.
            if (requiredFlags != NodeFlags.None) return nodes;
            int reach = (int)MathF.Ceiling(maxRange / spacing);
            for (int x = Cell(position.x) - reach; x <= Cell(position.x) + reach; x++)
                for (int z = Cell(position.z) - reach; z <= Cell(position.z) + reach; z++)
                {
                    if (Math.Abs(x) >= Half || Math.Abs(z) >= Half) continue;
                    // Cell (x, z) is indexed as (x + 512) * 1024 + z + 512. For example, cell (1,
                    // 2) is 513 * 1024 + 514 = 525826, and GetNodePosition reverses this back to
                    // cell (1, 2).
                    var node = new NodeIndex((x + Half) * 2 * Half + z + Half);
                    GetNodePosition(node, out var at);
                    float distance = (at - position).magnitude;
                    if (distance >= minRange && distance <= maxRange) nodes.Add(node);
                }
            return nodes;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out UnityEngine.Vector3 position)
        {
            int x = nodeIndex.nodeIndex / (2 * Half) - Half, z = nodeIndex.nodeIndex % (2 * Half) - Half;
            position = new UnityEngine.Vector3(x * spacing, height, z * spacing);
            return nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < 4 * Half * Half;
        }
    }
}
