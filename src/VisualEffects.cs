using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace MelraBex;

/// <summary>
/// Hides ground clutter on this machine while "Hide ground clutter" is on: a pickup's particles,
/// money packs and coin effects stop rendering, while item models stay visible. Switching the
/// setting off renders them again.
/// </summary>
internal sealed class VisualEffects : MonoBehaviour
{
    private readonly List<Renderer> hiddenRenderers = new();
    private bool hidden, particlesOnly;

    /// <summary>
    /// An object's name without the "(Clone)" suffix that Instantiate adds, so an instance compares
    /// equal to its prefab's name.
    /// </summary>
    internal static string PrefabName(GameObject obj) => obj.name.EndsWith("(Clone)", StringComparison.Ordinal)
        ? obj.name.Substring(0, obj.name.Length - "(Clone)".Length) : obj.name;

    /// <summary>
    /// Acts only when the wanted state changes. Renderers already forced off elsewhere are left
    /// out, so restoring never turns them on.
    /// </summary>
    private void LateUpdate()
    {
        bool hide = Plugin.HideFloorClutter.Value;
        if (hidden == hide) return;
        hidden = hide;
        if (!hide) { Restore(); return; }
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.forceRenderingOff || particlesOnly && renderer is not ParticleSystemRenderer) continue;
            renderer.forceRenderingOff = true;
            hiddenRenderers.Add(renderer);
        }
    }

    private void OnDisable()
    {
        Restore();
        hidden = false;
    }

    private void Restore()
    {
        foreach (var renderer in hiddenRenderers) if (renderer) renderer.forceRenderingOff = false;
        hiddenRenderers.Clear();
    }

    private static void Track(Component clutter, bool particlesOnly)
    {
        if (clutter.GetComponent<VisualEffects>()) return;
        var effects = clutter.gameObject.AddComponent<VisualEffects>();
        effects.particlesOnly = particlesOnly;
        // Applies the setting at once, so new clutter never draws a frame while it is on.
        effects.LateUpdate();
    }

    [HarmonyPatch(typeof(PickupDisplay), "Start")]
    private static class Pickups { private static void Postfix(PickupDisplay __instance) => Track(__instance, true); }

    [HarmonyPatch(typeof(MoneyPickup), "Start")]
    private static class MoneyPacks { private static void Postfix(MoneyPickup __instance) => Track(__instance, false); }

    [HarmonyPatch(typeof(EffectComponent), "Start")]
    private static class Coins
    {
        private static void Postfix(EffectComponent __instance)
        {
            if (PrefabName(__instance.gameObject) == "CoinEmitter") Track(__instance, false);
        }
    }
}
