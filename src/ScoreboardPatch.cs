/*
 * Adds an extra row to the game's scoreboard that shows the shared item pool of the team's
 * companions. A Harmony postfix on ScoreboardController.Rebuild attaches one TeamInventoryRow per
 * scoreboard, which clones the strip prefab into the scoreboard container and hides its money,
 * avatar, equipment and key-item parts. Update runs at most every 0.2 seconds of unscaled time,
 * reads SharedInventory.DisplayPool, picks a minion master with a live body as the strip's master,
 * and subscribes the strip's item display to the pool. A transpiler on UpdateItemCountText lets
 * the cloned strip draw its item count from the pool even when it has no master.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelraBex
{
    internal sealed class TeamInventoryRow : MonoBehaviour
    {
        /// <summary>
        /// These field references read and write private ScoreboardStrip fields: Update writes
        /// master, Subscribe writes inventory, and InvalidateCount writes previousItemCount.
        /// </summary>
        private static readonly AccessTools.FieldRef<ScoreboardStrip, Inventory>
            StripInventory = AccessTools.FieldRefAccess<ScoreboardStrip, Inventory>("inventory");
        private static readonly AccessTools.FieldRef<ScoreboardStrip, CharacterMaster>
            StripMaster = AccessTools.FieldRefAccess<ScoreboardStrip, CharacterMaster>("master");
        private static readonly AccessTools.FieldRef<ScoreboardStrip, int>
            PreviousCount = AccessTools.FieldRefAccess<ScoreboardStrip, int>("previousItemCount");
        private ScoreboardStrip strip;
        private CharacterMaster representative;
        private float nextRefresh;
        private Inventory subscribed;
        /// <summary>
        /// Holds the last body index seen, so the name and portrait stay put while no
        /// representative has a body; it is reset to None only when there is no pool and no run.
        /// </summary>
        private BodyIndex portraitIndex = BodyIndex.None;

        internal void Initialize(ScoreboardController scoreboard)
        {
            var strip = Object.Instantiate(scoreboard.stripPrefab, scoreboard.container);
            strip.name = "MelraBexInventory";
            this.strip = strip.GetComponent<ScoreboardStrip>();
            this.strip.SetMaster(null);
            this.strip.moneyText.gameObject.SetActive(false);
            this.strip.classIcon.gameObject.SetActive(true);
            this.strip.userAvatar.gameObject.SetActive(false);
            this.strip.equipmentIcon.gameObject.SetActive(false);
            this.strip.keyItemIcon.gameObject.SetActive(false);
            this.strip.itemCountText.gameObject.SetActive(true);
            // Running Update at once fills the row before the next frame; nextRefresh is still 0,
            // so the throttle lets this call through.
            Update();
        }

        [HarmonyPatch(typeof(ScoreboardStrip), "UpdateItemCountText")]
        private static class SharedPoolCount
        {
            /// <summary>
            /// Finds the first place where the method loads the master field and passes it to
            /// UnityEngine.Object's implicit bool conversion. The field load becomes a call to
            /// HasCountSource, which takes the strip instance already on the stack, and the
            /// conversion becomes a Nop, so the branch tests HasCountSource's result instead.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                var masterField = AccessTools.Field(typeof(ScoreboardStrip), "master");
                var isObject = AccessTools.Method(typeof(Object), "op_Implicit");
                var hasCountSource = AccessTools.Method(typeof(SharedPoolCount), nameof(HasCountSource));
                var matcher = new CodeMatcher(instructions);
                matcher.MatchStartForward(
                        new CodeMatch(instruction => instruction.LoadsField(masterField)),
                        new CodeMatch(instruction => instruction.Calls(isObject))
                    );
                if (matcher.IsInvalid)
                {
                    // When the pattern is not found, the method runs unchanged and the cloned row
                    // keeps the base count behaviour.
                    return instructions;
                }

                matcher
                    .SetInstructionAndAdvance(new CodeInstruction(OpCodes.Call, hasCountSource))
                    .SetInstruction(new CodeInstruction(OpCodes.Nop));
                return matcher.InstructionEnumeration();
            }

            /// <summary>
            /// Any strip with a master passes as before; only the strip named in Initialize also
            /// passes when just an inventory is set.
            /// </summary>
            private static bool HasCountSource(ScoreboardStrip self)
            {
                return StripMaster(self) || self.gameObject.name == "MelraBexInventory" && StripInventory(self);
            }
        }

        private void Update()
        {
            if (!strip || Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + 0.2f;
            var inventory = SharedInventory.DisplayPool();
            // Unity's bool conversion hides the row whenever there is no pool.
            strip.gameObject.SetActive(inventory);
            if (!inventory)
            {
                Subscribe(null);
                if (!Run.instance)
                {
                    portraitIndex = BodyIndex.None;
                }
                return;
            }

            // Uses the first minion whose CharacterMaster exists and has a body; a change writes
            // the strip's master field and forces a recount.
            var liveRepresentative = SharedInventory.Minions
                .Select(minion => minion.GetComponent<CharacterMaster>())
                .FirstOrDefault(candidate => candidate && candidate.GetBody());
            if (representative != liveRepresentative)
            {
                representative = liveRepresentative;
                StripMaster(strip) = representative;
                InvalidateCount();
            }

            var body = representative ? representative.GetBody() : null;
            if (body)
            {
                portraitIndex = body.bodyIndex;
            }
            // The team name is chosen by whether the remembered body index counts as the alternate
            // body.
            strip.nameLabel.text = Companions.TeamName(Companions.IsAlternateBody(portraitIndex));
            strip.classIcon.texture = Portrait(portraitIndex);
            Subscribe(inventory);
        }

        /// <summary>
        /// Moves the change handler from the old inventory to the new one, points the strip's
        /// inventory field and item display at it, then forces a recount. Passing null detaches
        /// everything; passing the current inventory does nothing.
        /// </summary>
        private void Subscribe(Inventory inventory)
        {
            if (inventory == subscribed)
            {
                return;
            }
            if (subscribed)
            {
                subscribed.onInventoryChanged -= InvalidateCount;
            }

            subscribed = inventory;
            StripInventory(strip) = inventory;
            strip.itemInventoryDisplay.SetSubscribedInventory(inventory);
            if (inventory)
            {
                inventory.onInventoryChanged += InvalidateCount;
            }
            InvalidateCount();
        }

        private void InvalidateCount()
        {
            // Stores int.MaxValue, which no real item count equals, in previousItemCount so the
            // cached count no longer matches.
            PreviousCount(strip) = int.MaxValue;
        }

        private void OnEnable()
        {
            // Resetting the throttle makes the first Update after re-enabling refresh at once.
            nextRefresh = 0f;
        }

        private void OnDisable()
        {
            // Detaches from the pool while the row is inactive; the guard covers a strip that is
            // already destroyed.
            if (strip)
            {
                Subscribe(null);
            }
        }

        private void OnDestroy()
        {
            if (strip)
            {
                // The cloned strip lives in the scoreboard container, not under this component, so
                // it is removed here explicitly.
                Object.Destroy(strip.gameObject);
            }
        }

        internal static Texture Portrait(BodyIndex index)
        {
            // Falls back to the named Lemurian body prefabs when the lookup for the index returns
            // null, and returns null when none of them is found.
            var bodyPrefab = BodyCatalog.GetBodyPrefab(index) ??
                BodyCatalog.FindBodyPrefab("DevotedLemurianBody") ??
                BodyCatalog.FindBodyPrefab("LemurianBody");
            if (!bodyPrefab)
            {
                return null;
            }
            return bodyPrefab.GetComponent<CharacterBody>().portraitIcon;
        }
    }

    [HarmonyPatch(typeof(ScoreboardController), "Rebuild")]
    internal static class ScoreboardPatch
    {
        /// <summary>
        /// Runs after every rebuild; the component check keeps a single team row per scoreboard.
        /// </summary>
        private static void Postfix(ScoreboardController __instance)
        {
            if (!__instance.GetComponent<TeamInventoryRow>())
            {
                __instance.gameObject.AddComponent<TeamInventoryRow>().Initialize(__instance);
            }
        }
    }
}
