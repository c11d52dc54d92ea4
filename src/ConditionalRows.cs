/*
 * Shows or hides single Risk of Options rows according to a predicate. Register stores a predicate
 * for each option. A Harmony postfix on int slider and int field row creation attaches one
 * ConditionalRows to the row's parent and records row and predicate. Each LateUpdate applies the
 * predicates, drops destroyed rows, and after any change relinks up/down navigation across the
 * visible setting rows so gamepad focus skips hidden ones.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.UI;

namespace MelraBex;

internal sealed class ConditionalRows : MonoBehaviour
{
    /// <summary>
    /// Weakly keyed by option, so entries go away with their option.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BaseOption, BaseOptionConfig.IsDisabledDelegate> Rules = new();
    private readonly Dictionary<GameObject, BaseOptionConfig.IsDisabledDelegate> rows = [];
    /// <summary>
    /// Reused buffer, because rows cannot be modified while it is being enumerated.
    /// </summary>
    private readonly List<GameObject> removed = [];

    [HarmonyPatch]
    private static class AddVisibility
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(IntSliderOption), "CreateOptionGameObject");
            yield return AccessTools.DeclaredMethod(typeof(IntFieldOption), "CreateOptionGameObject");
        }

        private static void Postfix(BaseOption __instance, Transform parent, GameObject __result)
        {
            // Rows without a registered rule get no component and stay as they are.
            if (!Rules.TryGetValue(__instance, out BaseOptionConfig.IsDisabledDelegate? hidden))
            {
                return;
            }
            ConditionalRows visibility = parent.GetComponent<ConditionalRows>();
            if (!visibility)
            {
                visibility = parent.gameObject.AddComponent<ConditionalRows>();
            }
            visibility.rows.Add(__result, hidden);
        }
    }

    internal static BaseOption Register(BaseOption option, BaseOptionConfig.IsDisabledDelegate hidden)
    {
        if (hidden != null)
        {
            // A null rule is skipped; registering the same option twice makes Add throw.
            Rules.Add(option, hidden);
        }
        return option;
    }

    private void LateUpdate()
    {
        bool changed = false;
        foreach (KeyValuePair<GameObject, BaseOptionConfig.IsDisabledDelegate> candidate in rows)
        {
            if (!candidate.Key)
            {
                removed.Add(candidate.Key);
                continue;
            }
            // The delegate returns true when the row should be hidden.
            bool active = !candidate.Value();
            if (candidate.Key.activeSelf != active)
            {
                candidate.Key.SetActive(active);
                changed = true;
            }
        }

        foreach (GameObject row in removed)
        {
            rows.Remove(row);
        }
        removed.Clear();
        if (!changed)
        {
            return;
        }

        Selectable? previous = null;
        // Walks children in hierarchy order, linking each visible setting's Selectable up to the
        // previous one and the previous one down to it; the last row's down link stays null.
        foreach (Transform child in transform)
        {
            if (!child.gameObject.activeSelf || !child.GetComponentInChildren<ModSetting>())
            {
                continue;
            }
            Selectable next = child.GetComponentInChildren<Selectable>();
            if (!next)
            {
                continue;
            }
            Navigation navigation = next.navigation;
            navigation.selectOnUp = previous;
            navigation.selectOnDown = null;
            next.navigation = navigation;
            if (previous)
            {
                navigation = previous.navigation;
                navigation.selectOnDown = next;
                previous.navigation = navigation;
            }
            previous = next;
        }
    }
}
