/*
 * Scales the sound of devoted lemurians by the configured volume, as a per-listener output bus
 * volume on the body and on every sound emitter under its model. A Harmony postfix on
 * CharacterBody.Start attaches the component. LateUpdate then reapplies the gain every 0.2 seconds
 * of unscaled time and resets the emitters of a replaced model to full volume.
 */
using HarmonyLib;
using RoR2;
using System;
using UnityEngine;

namespace MelraBex
{
    internal sealed class LemurAudio : MonoBehaviour
    {
        private CharacterBody body;
        private Transform model;
        private AkGameObj[] modelEmitters = Array.Empty<AkGameObj>();
        private float nextRefresh;
        private bool changedVolume;

        private void LateUpdate()
        {
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.2f;
            // A body that is not, or is no longer, devoted is treated as 100, so an earlier
            // reduction gets undone.
            int volume = Followers.IsDevoted(body) ? Plugin.LemurVolume.Value : 100;
            // At 100 with nothing to undo, no work is done. changedVolume makes sure a single pass
            // still restores gain 1 after the volume returns to 100.
            if (volume == 100 && !changedVolume) return;
            if (!AkSoundEngine.IsInitialized()) return;
            var current = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (current != model)
            {
                foreach (var emitter in modelEmitters)
                    if (emitter) SetVolume(emitter.gameObject, 1f);
                model = current;
                modelEmitters = model ? model.GetComponentsInChildren<AkGameObj>(true) : Array.Empty<AkGameObj>();
            }
            // For example, a setting of 40 gives a gain of 0.4.
            float gain = volume / 100f;
            SetVolume(gameObject, gain);
            foreach (var emitter in modelEmitters)
                if (emitter && emitter.gameObject != gameObject) SetVolume(emitter.gameObject, gain);
            changedVolume = volume != 100;
        }

        private static void SetVolume(GameObject emitter, float gain)
        {
            // Skips emitters that the sound engine has not registered, and sets the volume only
            // toward listeners that are themselves registered.
            if (!AkSoundEngine.IsGameObjectRegistered(emitter)) return;
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
                if (listener && AkSoundEngine.IsGameObjectRegistered(listener.gameObject))
                    AkSoundEngine.SetGameObjectOutputBusVolume(emitter, listener.gameObject, gain);
        }

        [HarmonyPatch(typeof(CharacterBody), "Start")]
        private static class AttachToLemur
        {
            private static void Postfix(CharacterBody __instance)
            {
                // Attaches to bodies whose object name has the devoted prefix, to alternate
                // companion bodies, or to bodies that Followers already reports as devoted.
                if (!__instance.gameObject.name.StartsWith("DevotedLemurian", StringComparison.Ordinal) && !Companions.IsAlternateBody(__instance.gameObject) && !Followers.IsDevoted(__instance)) return;
                __instance.gameObject.AddComponent<LemurAudio>().body = __instance;
            }
        }
    }
}
