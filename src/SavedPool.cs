/*
 * Plain data holder for a saved shared pool: item counts and saved lemurs, each keyed by string,
 * plus species, statistics, a format number and timer state.
 */
using HarmonyLib;
using ProperSave;
using RoR2;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace MelraBex
{
    public sealed class SavedPool
    {
        /// <summary>
        /// Starts true, so a freshly built instance reports a pool unless a loader sets it false.
        /// </summary>
        public bool HadPool = true;
        public long GrowthSequence;
        public int Format;
        public float EgocentrismRemaining;
        public List<EggContribution> Retired;
        public CompanionSpecies Species;
        public Dictionary<string, int> Items = new Dictionary<string, int>();
        public Dictionary<string, List<SavedLemur>> Lemurs = new Dictionary<string, List<SavedLemur>>();
        public Dictionary<string, bool> LynxOrder;
        public LemurRunStatistics Statistics;
    }
}
