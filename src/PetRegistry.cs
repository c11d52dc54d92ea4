/*
 * Maps each player-team lemurian master to its devotion controller and tracks which of those
 * masters have a living body. Register gives the pet and its contributions a pet id and, when the
 * owner has a network user, an owner id. SetAlive adds time to AliveSeconds through the pet's
 * LifeClock, using the run stopwatch. Server-side Harmony hooks on body start and body destruction
 * call SetAlive.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex
{
    internal static class PetRegistry
    {
        private static readonly Dictionary<CharacterMaster, DevotedLemurianController> Pets = new Dictionary<CharacterMaster, DevotedLemurianController>();
        private static readonly HashSet<CharacterMaster> Living = new HashSet<CharacterMaster>();
        internal static int LivingCount => Living.Count;
        /// <summary>
        /// Leaves out entries whose controller or master has been destroyed or has left the player
        /// team.
        /// </summary>
        internal static IEnumerable<DevotedLemurianController> All => Pets.Values.Where(Owns);
        internal static bool Owns(DevotedLemurianController pet) => pet && Owns(pet.GetComponent<CharacterMaster>());
        internal static bool Owns(CharacterMaster master) => master && master.teamIndex == TeamIndex.Player && Pets.ContainsKey(master);
        internal static bool Register(DevotedLemurianController pet, CharacterMaster master)
        {
            // Rejects non-player masters and masters that are already registered, so a pet keeps
            // its first controller.
            if (!master || master.teamIndex != TeamIndex.Player || Pets.ContainsKey(master)) return false;
            var owner = master.minionOwnership.ownerMaster;
            var user = owner ? owner.playerCharacterMasterController?.networkUser : null;
            var data = LemurProgress.For(pet).Data;
            // Copies the pet and owner ids onto each contribution, so that contributions can be
            // matched back to their pet.
            void Mark(EggContribution egg) { egg.PetId = data.PetId; egg.OwnerId = data.OwnerId; }
            data.PetId = PetRules.Identity(data.PetId);
            // Without a network user for the owner, any saved OwnerId is kept.
            if (user) data.OwnerId = ProgressSave.Key(ProperSave.Data.UserIDData.Create(user.id));
            if (data.Original != null) Mark(data.Original);
            foreach (var egg in data.Contributions) Mark(egg);
            Pets.Add(master, pet);
            SetAlive(master, master.GetBody()?.healthComponent.alive == true);
            return true;
        }
        internal static PetState State(CharacterMaster master)
        {
            // An unregistered master reports as Retired.
            if (!Pets.TryGetValue(master, out var pet)) return PetState.Retired;
            return PetRules.State(LemurProgress.For(pet).Retired, master.GetBody()?.healthComponent.alive == true,
                NetworkServer.active && master.IsExtraLifePendingServer());
        }
        internal static double RunTime => Run.instance ? Run.instance.GetRunStopwatch() : 0;

        internal static void SetAlive(CharacterMaster master, bool alive)
        {
            if (!Pets.TryGetValue(master, out var pet)) return;
            var progress = LemurProgress.For(pet);
            // A retired or non-player pet is always recorded as dead.
            alive &= !progress.Retired && master.teamIndex == TeamIndex.Player;
            // The clock returns time only when a life ends; for example, alive at 100 s and dead
            // at 160 s adds 60 seconds.
            progress.Data.AliveSeconds += progress.Life.SetAlive(alive, RunTime);
            // The peak count is not updated while ProperSave is loading.
            if (alive) { Living.Add(master); progress.Data.LifeObserved = true; if (!ProperSave.Loading.IsLoading) RunStatistics.ObservePeak(); }
            else Living.Remove(master);
        }
        internal static void Remove(CharacterMaster master) { Living.Remove(master); Pets.Remove(master); }
        internal static void Reset() { Living.Clear(); Pets.Clear(); }

        [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.OnBodyStart))]
        private static class StartedBody
        {
            private static void Postfix(CharacterMaster __instance, CharacterBody body)
            { if (NetworkServer.active) SetAlive(__instance, body.healthComponent.alive); }
        }

        [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.OnBodyDestroyed))]
        private static class LostBody
        {
            /// <summary>
            /// Only the master's current body counts, so destroying an old body after a new one has
            /// started does not mark the pet dead.
            /// </summary>
            private static void Prefix(CharacterMaster __instance, CharacterBody characterBody)
            { if (NetworkServer.active && __instance.GetBody() == characterBody) SetAlive(__instance, false); }
        }
    }
}
