/*
 * Adds an extra companion page to the end-of-run report panel, after the per-player pages. Harmony
 * patches attach a ReportPage to the panel whenever its display data is set and intercept page
 * changes from the player carousel. Choosing the slot after the last player fills the panel's stat
 * strips, portrait and item display from the LemurRunReport held by RunStatistics. While no report
 * exists for the shown run, Update keeps asking the server for it, and the ReportAvailable event
 * triggers a redraw once it arrives. The selected flag tells the patches whether the panel
 * currently shows the companion page or a player.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MelraBex
{
    sealed class ReportPage : MonoBehaviour
    {
        /// <summary>
        /// These delegates are bound by name through reflection to the panel's strip allocators and
        /// player setter, so the page reuses the panel's own layout code. The int is the number of
        /// strips wanted, or the player index for RestorePlayer.
        /// </summary>
        static readonly Action<GameEndReportPanelController, int> AllocateStats = AccessTools.MethodDelegate<Action<GameEndReportPanelController, int>>(AccessTools.Method(typeof(GameEndReportPanelController), "AllocateStatStrips"));
        static readonly Action<GameEndReportPanelController, int> AllocateUnlocks = AccessTools.MethodDelegate<Action<GameEndReportPanelController, int>>(AccessTools.Method(typeof(GameEndReportPanelController), "AllocateUnlockStrips"));
        static readonly Action<GameEndReportPanelController, RunReport.PlayerInfo, int> RestorePlayer = AccessTools.MethodDelegate<Action<GameEndReportPanelController, RunReport.PlayerInfo, int>>(AccessTools.Method(typeof(GameEndReportPanelController), "SetPlayerInfo"));
        /// <summary>
        /// Reads the panel's statStrips list, which AllocateStats has just sized.
        /// </summary>
        static readonly AccessTools.FieldRef<GameEndReportPanelController, System.Collections.Generic.List<GameObject>> StatStrips = AccessTools.FieldRefAccess<GameEndReportPanelController, System.Collections.Generic.List<GameObject>>("statStrips");
        GameEndReportPanelController panel;
        LemurRunReport report;
        /// <summary>
        /// True while the companion page is shown instead of a player; the patches and
        /// RefreshReport branch on it.
        /// </summary>
        bool selected;
        /// <summary>
        /// The run whose report Update is polling for; a change of run resets the attempt count and
        /// the timer.
        /// </summary>
        Guid requesting;
        /// <summary>
        /// Counts sent requests for the requesting run, capped at 3 in Update. nextRequest is the
        /// unscaled time before which no new request goes out.
        /// </summary>
        int attempts;
        float nextRequest;

        [HarmonyPatch(typeof(GameEndReportPanelController), nameof(GameEndReportPanelController.SetDisplayData))]
        static class Attach
        {
            static void Prefix(GameEndReportPanelController __instance, GameEndReportPanelController.DisplayData newDisplayData)
            {
                var page = __instance.GetComponent<ReportPage>();
                // Leaves early when the data is unchanged, so setting the same data again keeps
                // the companion page open.
                if (page == null || !page.selected || __instance.displayData.Equals(newDisplayData))
                    return;
                page.selected = false;
                // ShowNavigation parents the selection marker to a carousel button, so it is moved
                // back under the navigation controller before the panel redraws for other data.
                __instance.selectedPlayerEffectRoot.SetParent(__instance.playerNavigationController.transform, false);
            }

            static void Postfix(GameEndReportPanelController __instance)
            {
                // Panels without a run report get no page.
                if (__instance.displayData.runReport == null)
                    return;
                var page = __instance.GetComponent<ReportPage>();
                if (page == null)
                    page = __instance.gameObject.AddComponent<ReportPage>();
                page.panel = __instance;
                // RefreshReport draws only once RunStatistics holds this run's report; until then
                // Update polls for it.
                page.RefreshReport();
            }
        }
        [HarmonyPatch(typeof(GameEndReportPanelController), "OnPlayerNavigationControllerPageChangeSubmitted")]
        static class SelectTab
        {
            /// <summary>
            /// Returning false skips the panel's own page-change handler, so SelectPage decides
            /// whether it runs.
            /// </summary>
            static bool Prefix(GameEndReportPanelController __instance, int newPage)
            {
                var page = __instance.GetComponent<ReportPage>();
                return page == null || page.SelectPage(newPage);
            }
        }

        /// <summary>
        /// Polls only while the report is missing: each run gets at most three sent requests two
        /// seconds apart. A refused Request retries after 0.25 seconds without using an attempt.
        /// For example, a client sends at t, t+2 and t+4, then stops.
        /// </summary>
        void Update()
        {
            var report = panel ? panel.displayData.runReport : null;
            if (report == null || RunStatistics.TryGet(report, out _))
                return;
            if (requesting != report.runGuid)
            {
                requesting = report.runGuid;
                attempts = 0;
                nextRequest = 0f;
            }
            if (attempts >= 3 || Time.unscaledTime < nextRequest)
                return;
            // CountRequest is evaluated only when Request returns true, so only requests actually
            // sent use up an attempt.
            nextRequest = Time.unscaledTime + (RunStatistics.Request(requesting) ? CountRequest() : 0.25f);
        }

        float CountRequest()
        {
            attempts++;
            return 2f;
        }

        /// <summary>
        /// Rebuilds the carousel with one page per player plus one; for example, three players give
        /// four buttons with the companion at index 3. It then dresses that last button and moves
        /// the selection marker onto the chosen one.
        /// </summary>
        void ShowNavigation(int selectedPage)
        {
            var nav = panel.playerNavigationController;
            var count = panel.displayData.runReport.playerInfoCount;
            nav.gameObject.SetActive(true);
            nav.SetDisplayData(new CarouselNavigationController.DisplayData(count + 1, selectedPage));
            ReadOnlyCollection<MPButton> buttons = nav.buttonAllocator.elements;
            var button = buttons[count];
            button.GetComponentInChildren<RawImage>().texture = TeamInventoryRow.Portrait(report.Portrait);
            button.GetComponent<TooltipProvider>().SetContent(TooltipProvider.GetPlayerNameTooltipContent(Settings.Text("Companions", "Питомцы")));
            RectTransform marker = panel.selectedPlayerEffectRoot;
            marker.SetParent(buttons[selectedPage].transform, false);
            // Turning the marker off and on again re-runs its enable handling under the new
            // parent.
            marker.gameObject.SetActive(false);
            marker.gameObject.SetActive(true);
            // Zero offsets and unit scale make the marker fill the new button, whatever its
            // previous parent's layout.
            marker.offsetMin = marker.offsetMax = Vector2.zero;
            marker.localScale = Vector3.one;
        }

        /// <summary>
        /// Returns whether the panel's own handler should still run. The companion index has no
        /// player behind it, so it is drawn here. Picking the player already in the display data
        /// while the companion page is up is also redrawn here, through SetPlayerInfo, so the
        /// player's view returns without new display data. Every other choice falls through to the
        /// panel.
        /// </summary>
        bool SelectPage(int index)
        {
            var display = panel.displayData;
            // A null report means RunStatistics has no data for this run yet, so the panel keeps
            // its normal behavior.
            if (report == null || display.runReport == null)
                return true;
            if (index == display.runReport.playerInfoCount)
            {
                selected = true;
                ShowStats();
                ShowNavigation(index);
                return false;
            }
            if (!selected || index != display.playerIndex)
                return true;
            selected = false;
            RestorePlayer(panel, display.runReport.GetPlayerInfoSafe(index), index);
            ShowNavigation(index);
            return false;
        }

        void ShowStats()
        {
            var stats = report.Stats;
            var companion = Companions.IsAlternateBody(report.Portrait);
            // Each row holds two label texts for Settings.Text and a value; the array order is the
            // display order.
            var rows = new[]
            {
                ("Damage dealt", "Нанесено урона", stats.DamageDealt), ("Damage taken", "Получено урона", stats.DamageTaken),
                ("Biggest hit", "Самый сильный удар", stats.HighestHit), ("Hits landed", "Попадания", stats.Hits),
                ("Enemies killed", "Врагов убито", stats.Kills), ("Elites killed", "Элиток убито", stats.EliteKills), ("Bosses killed", "Боссов убито", stats.BossKills), ("Offerings", "Подношения", stats.Offerings), ("Hatched", "Вылупилось", stats.Hatched), ("Aspects earned", "Получено аспектов", stats.AspectsEarned),
                ("Most alive at once", "Максимум живых одновременно", stats.PeakAlive), ("Deaths", "Погибло", stats.Deaths), ("Survivors", "Выжило к концу", report.Survivors),
                ("Average time alive (sec.)", "Среднее время жизни (сек.)", stats.AverageLifeSeconds), ("Most stages survived by one pet", "Рекорд выживания (этапы)", stats.MostStagesSurvived), ("Item stacks lost on death", "Стаков потеряно при гибели", stats.ItemsLostOnDeath)
            };
            // Sizing the strips to rows.Length makes the list read next hold a strip for every row
            // index used below.
            AllocateStats(panel, rows.Length);
            var strips = StatStrips(panel);
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                var strip = strips[i].transform;
                // N0 gives group separators and no decimals, so a double of 12345.6 shows as
                // 12,346 under a culture that uses commas.
                strip.Find("StatNameLabel").GetComponent<TMPro.TextMeshProUGUI>().text = string.Format(
                    Language.GetString("STAT_NAME_VALUE_FORMAT"), Settings.Text(row.Item1, row.Item2), row.Item3.ToString("N0"));
                // The point column is blanked because these rows carry no score.
                strip.Find("PointValueLabel").GetComponent<TMPro.TextMeshProUGUI>().text = "";
            }
            // Zero unlock strips clears any player unlocks from this page.
            AllocateUnlocks(panel, 0);
            panel.playerBodyPortraitImage.texture = TeamInventoryRow.Portrait(report.Portrait);
            panel.playerBodyLabel.text = Companions.TeamName(companion);
            panel.playerUsernameLabel.text = "";
            panel.totalPointsLabel.text = "";
            panel.finalMessageLabel.SetText("");
            panel.killerPanelObject?.SetActive(false);
            // Items is indexed by ItemIndex, so only indices with a positive count are listed, and
            // the full count array is passed alongside them.
            var items = ItemCatalog.allItems.Where(index => report.Items[(int)index] > 0).ToArray();
            if (panel.itemInventoryDisplay)
            {
                panel.itemInventoryDisplay.SetItems(items, items.Length, report.Items);
                panel.itemInventoryDisplay.UpdateDisplay();
            }
        }

        void OnEnable()
        {
            // Subscribing before refreshing means a report that arrives later still triggers a
            // redraw. OnDisable removes the handler from the static event.
            RunStatistics.ReportAvailable += OnReportAvailable;
            RefreshReport();
        }

        void OnDisable() => RunStatistics.ReportAvailable -= OnReportAvailable;

        void OnReportAvailable(Guid runId)
        {
            // Only the run currently displayed matters; reports for other runs are ignored.
            if (panel && panel.displayData.runReport?.runGuid == runId)
                RefreshReport();
        }

        /// <summary>
        /// TryGet writes straight into the report field, so on a miss the field becomes null and
        /// SelectPage falls back to the panel. The carousel is shown on the companion index while
        /// selected, otherwise on the panel's current player.
        /// </summary>
        void RefreshReport()
        {
            if (!panel)
                return;
            var current = panel.displayData.runReport;
            if (current == null || !RunStatistics.TryGet(current, out report))
                return;
            if (selected)
                ShowStats();
            ShowNavigation(selected ? current.playerInfoCount : panel.displayData.playerIndex);
        }
    }
}
