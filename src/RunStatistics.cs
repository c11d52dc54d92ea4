/*
 * Collects companion statistics on the server during a run and turns them into a per-run report
 * shown at the end. Game events update the shared Current counters. When the game-over controller
 * receives its run report, the host snapshots Current, adds pets still alive, stores the result
 * under the run's guid and broadcasts it. Clients store a broadcast only for their current run,
 * and can also ask the server for a report by guid, accepting only the reply to their latest
 * request. Publish raises ReportAvailable once per stored run, and run start clears all stored
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine.Networking;

namespace MelraBex
{
    /// <summary>
    /// Counters for one run; the field order used by Write and Read is the wire format, and the two
    /// must stay in step.
    /// </summary>
    public sealed class LemurRunStatistics
    {
        public double DamageDealt, DamageTaken, HighestHit;
        public int Hits, Kills, EliteKills, BossKills, Hatched, Deaths;
        public int Offerings, AspectsEarned, BossGroups, PeakAlive;
        public double PetLifeSeconds;
        public int PetLifeSamples, MostStagesSurvived;
        public int ItemsLostOnDeath;

        internal void Write(NetworkWriter writer)
        {
            writer.Write(DamageDealt);
            writer.Write(DamageTaken);
            writer.Write(HighestHit);
            // Ten ints go out as packed unsigned values in this order, and Read takes them back in
            // the same order. Adding a field means editing both methods and the message schema
            // byte.
            foreach (var value in new[] { Hits, Kills, EliteKills, BossKills, Hatched, Deaths, Offerings, AspectsEarned, BossGroups, PeakAlive })
                writer.WritePackedUInt32((uint)value);
            writer.Write(PetLifeSeconds);
            writer.WritePackedUInt32((uint)PetLifeSamples);
            writer.WritePackedUInt32((uint)MostStagesSurvived);
            writer.WritePackedUInt32((uint)ItemsLostOnDeath);
        }

        internal static LemurRunStatistics Read(NetworkReader reader) => new()
        {
            DamageDealt = reader.ReadDouble(), DamageTaken = reader.ReadDouble(), HighestHit = reader.ReadDouble(),
            Hits = (int)reader.ReadPackedUInt32(), Kills = (int)reader.ReadPackedUInt32(), EliteKills = (int)reader.ReadPackedUInt32(), BossKills = (int)reader.ReadPackedUInt32(), Hatched = (int)reader.ReadPackedUInt32(), Deaths = (int)reader.ReadPackedUInt32(),
            Offerings = (int)reader.ReadPackedUInt32(), AspectsEarned = (int)reader.ReadPackedUInt32(), BossGroups = (int)reader.ReadPackedUInt32(), PeakAlive = (int)reader.ReadPackedUInt32(),
            PetLifeSeconds = reader.ReadDouble(), PetLifeSamples = (int)reader.ReadPackedUInt32(), MostStagesSurvived = (int)reader.ReadPackedUInt32(), ItemsLostOnDeath = (int)reader.ReadPackedUInt32()
        };

        /// <summary>
        /// For example, 300 seconds over 4 samples gives 75; with no samples it returns 0 instead
        /// of dividing by zero.
        /// </summary>
        internal double AverageLifeSeconds => PetLifeSamples <= 0 ? 0.0 : PetLifeSeconds / PetLifeSamples;

        /// <summary>
        /// Pets whose life was never observed add nothing. extraSeconds lets the caller add time a
        /// still-living pet has built up on top of AliveSeconds, and each call counts as one
        /// sample.
        /// </summary>
        internal void AddPetLife(SavedLemur pet, double extraSeconds = 0.0)
        {
            if (!pet.LifeObserved)
                return;
            PetLifeSeconds += pet.AliveSeconds + extraSeconds;
            PetLifeSamples++;
            MostStagesSurvived = Math.Max(MostStagesSurvived, pet.StagesSurvived);
        }

        /// <summary>
        /// Every field is a value type, so the shallow MemberwiseClone yields an independent copy
        /// that the capture can extend without touching Current.
        /// </summary>
        internal LemurRunStatistics Snapshot() => (LemurRunStatistics)MemberwiseClone();
    }

    /// <summary>
    /// Report stored per run. Items holds permanent stack counts indexed by ItemIndex, with one
    /// entry per catalog item, and Portrait is the body whose portrait is shown.
    /// </summary>
    internal sealed class LemurRunReport
    {
        internal LemurRunStatistics Stats;
        internal int Survivors;
        internal BodyIndex Portrait;
        internal int[] Items;
    }

    internal static class RunStatistics
    {
        /// <summary>
        /// Keyed by run guid; Publish only adds, so the first report for a run stays.
        /// </summary>
        readonly static Dictionary<Guid, LemurRunReport> Reports = new();
        internal static LemurRunStatistics Current = new();
        /// <summary>
        /// The guid of the latest request this client sent; replies for any other run are dropped.
        /// </summary>
        static Guid requestedRun;
        internal static event Action<Guid> ReportAvailable;

        internal static void Install()
        {
            NetworkingAPI.RegisterMessageType<ReportMessage>();
            NetworkingAPI.RegisterRequestTypes<ReportRequest, ReportReply>();
            // Clearing on run start drops reports from earlier runs and forgets any pending
            // request.
            Run.onRunStartGlobal += _ => { Reports.Clear(); requestedRun = Guid.Empty; };
            GlobalEventManager.onServerDamageDealt += OnDamage;
            GlobalEventManager.onCharacterDeathServer += OnDeath;
            BossGroup.onBossGroupDefeatedServer += OnBoss;
            Stage.onServerStageComplete += OnStageComplete;
        }

        internal static void Reset() => Current = new LemurRunStatistics();

        [HarmonyPatch(typeof(GameOverController), nameof(GameOverController.SetRunReport))]
        static class Capture
        {
            static void Postfix(RunReport newRunReport)
            {
                // Runs on the host only and once per run. It is skipped when the plugin is
                // inactive, there is no shared pool and nothing hatched.
                if (!NetworkServer.active || newRunReport == null || Reports.ContainsKey(newRunReport.runGuid) || (!Plugin.Active && !SharedInventory.Pool && Current.Hatched == 0))
                    return;
                // Only visible items are counted; hidden ones stay at zero and are therefore not
                // sent.
                var itemCounts = new int[ItemCatalog.itemCount];
                if (SharedInventory.Pool)
                {
                    foreach (var index in ItemCatalog.allItems)
                    {
                        var item = ItemCatalog.GetItemDef(index);
                        if (item && !item.hidden)
                            itemCounts[(int)index] = SharedInventory.Pool.GetItemCountPermanent(index);
                    }
                }
                // Working on a copy keeps the time of pets still alive out of Current.
                var summary = Current.Snapshot();
                foreach (var pet in SharedInventory.Minions)
                {
                    if (!SharedInventory.Owns(pet))
                        continue;
                    var progress = LemurProgress.For(pet);
                    // Each owned, non-retired pet adds one more sample: its stored life plus the
                    // time elapsed up to the current run time.
                    if (!progress.Retired)
                        summary.AddPetLife(progress.Data, progress.Life.Elapsed(PetRegistry.RunTime));
                }
                var report = new LemurRunReport { Stats = summary, Survivors = LivingCount(), Items = itemCounts, Portrait = Companions.PortraitIndex() };
                // Publish stores the report on the host first, then the message carries it to
                // clients.
                Publish(newRunReport.runGuid, report);
                new ReportMessage { RunId = newRunReport.runGuid, Data = report }.Send(NetworkDestination.Clients);
            }
        }

        private sealed class ReportMessage : INetMessage
        {
            /// <summary>
            /// A version byte written first; a reader that sees a different value discards the
            /// message.
            /// </summary>
            const byte Schema = 2;
            internal Guid RunId;
            internal LemurRunReport Data;

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(Schema);
                writer.WriteGuid(ref RunId);
                Data.Stats.Write(writer);
                writer.WriteBodyIndex(Data.Portrait);
                writer.WritePackedUInt32((uint)Data.Survivors);
                // Items are sent sparse: the number of positive entries, then an index and stack
                // pair for each. For example, Items {0,3,0,1} sends 2, then 1,3 and 3,1.
                writer.WritePackedUInt32((uint)Data.Items.Count(count => count > 0));
                for (var i = 0; i < Data.Items.Length; i++)
                    if (Data.Items[i] > 0) { writer.WritePackedUInt32((uint)i); writer.WritePackedUInt32((uint)Data.Items[i]); }
            }

            public void Deserialize(NetworkReader reader)
            {
                // Data starts null, so every early return below leaves a message that OnReceived
                // and OnReplyReceived ignore.
                Data = null;
                if (reader.ReadByte() != Schema)
                    return;
                RunId = reader.ReadGuid();
                var data = new LemurRunReport { Stats = LemurRunStatistics.Read(reader), Portrait = reader.ReadBodyIndex(), Survivors = (int)reader.ReadPackedUInt32() };
                var count = reader.ReadPackedUInt32();
                // A count or index outside the local item catalog, or stacks too large for an int,
                // rejects the whole message.
                if (count > ItemCatalog.itemCount)
                    return;
                data.Items = new int[ItemCatalog.itemCount];
                for (uint i = 0; i < count; i++)
                {
                    var index = reader.ReadPackedUInt32();
                    var stacks = reader.ReadPackedUInt32();
                    if (index >= data.Items.Length || stacks > int.MaxValue)
                        return;
                    data.Items[(int)index] = (int)stacks;
                }
                Data = data;
            }

            public void OnReceived()
            {
                // Only pure clients accept a broadcast, and only for the run they are in now; the
                // host already published it in Capture.
                if (!NetworkServer.active && Run.instance && RunId == Run.instance.GetUniqueId() && Data != null)
                    Publish(RunId, Data);
            }
        }

        private sealed class ReportRequest : INetRequest<ReportRequest, ReportReply>
        {
            internal Guid RunId;
            public void Serialize(NetworkWriter writer) => writer.WriteGuid(ref RunId);
            public void Deserialize(NetworkReader reader) => RunId = reader.ReadGuid();
            /// <summary>
            /// Server side: a reply with no message means the run is unknown or this peer is not
            /// the server.
            /// </summary>
            public ReportReply OnRequestReceived() => new()
            {
                Message = NetworkServer.active && Reports.TryGetValue(RunId, out var report) ? new ReportMessage { RunId = RunId, Data = report } : null
            };
        }

        private sealed class ReportReply : INetRequestReply<ReportRequest, ReportReply>
        {
            internal ReportMessage Message;
            public void Serialize(NetworkWriter writer)
            {
                // A presence flag precedes the optional message, so Deserialize knows whether one
                // follows.
                writer.Write(Message != null);
                Message?.Serialize(writer);
            }

            public void Deserialize(NetworkReader reader)
            {
                Message = null;
                if (!reader.ReadBoolean())
                    return;
                Message = new ReportMessage();
                Message.Deserialize(reader);
            }

            public void OnReplyReceived()
            {
                // Empty replies, and replies for a run other than the latest request, are dropped.
                if (!NetworkServer.active && Message?.Data != null && Message.RunId == requestedRun)
                    Publish(Message.RunId, Message.Data);
            }
        }
        internal static bool TryGet(RunReport report, out LemurRunReport data) => Reports.TryGetValue(report.runGuid, out data);

        /// <summary>
        /// Returns false without sending on a server or host, without a ready client connection, or
        /// for an empty guid. ReportPage then retries sooner without counting an attempt.
        /// </summary>
        internal static bool Request(Guid runId)
        {
            if (NetworkServer.active || !NetworkClient.active || ClientScene.readyConnection == null || runId == Guid.Empty)
                return false;
            requestedRun = runId;
            new ReportRequest { RunId = runId }.Send<ReportRequest, ReportReply>(NetworkDestination.Server);
            return true;
        }

        internal static void RecordHatch(DevotedLemurianController minion)
        {
            // Nothing is counted while ProperSave is loading, or for minions the shared inventory
            // does not own.
            if (!NetworkServer.active || ProperSave.Loading.IsLoading || !SharedInventory.Owns(minion))
                return;
            // Marking the life as observed makes AddPetLife include this pet later.
            LemurProgress.For(minion).Data.LifeObserved = true;
            // Each hatch also counts as one offering.
            Current.Hatched++;
            Current.Offerings++;
            Current.PeakAlive = Math.Max(Current.PeakAlive, LivingCount());
        }

        internal static void ObservePeak() => Current.PeakAlive = Math.Max(Current.PeakAlive, PetRegistry.LivingCount);

        static void OnStageComplete(Stage stage)
        {
            // Only scenes that advance the stage counter and are of type Stage or UntitledScene
            // count. Stages completing during a ProperSave load are skipped.
            if (!stage.sceneDef || stage.sceneDef.preventStageAdvanceCounter || (stage.sceneDef.sceneType != SceneType.Stage && stage.sceneDef.sceneType != SceneType.UntitledScene) || ProperSave.Loading.IsLoading)
                return;
            foreach (var pet in SharedInventory.Minions)
            {
                // Each owned pet alive at stage end and not retired gains one survived stage. It
                // is also marked observed, which lets AddPetLife feed MostStagesSurvived.
                if (SharedInventory.Owns(pet) && pet.LemurianBody?.healthComponent.alive == true)
                {
                    var progress = LemurProgress.For(pet);
                    if (!progress.Retired)
                    {
                        progress.Data.LifeObserved = true;
                        progress.Data.StagesSurvived++;
                    }
                }
            }
        }

        internal static void RecordPetLife(SavedLemur pet) => Current.AddPetLife(pet, 0.0);

        /// <summary>
        /// Sums permanent counts of visible items in acquisition order, leaving hidden items out.
        /// </summary>
        internal static int CountVisibleStacks(Inventory pool)
        {
            var total = 0;
            foreach (var index in pool.itemAcquisitionOrder)
            {
                var item = ItemCatalog.GetItemDef(index);
                if (item && !item.hidden)
                    total += pool.GetItemCountPermanent(index);
            }
            return total;
        }

        private static int LivingCount() => PetRegistry.LivingCount;

        static void OnDamage(DamageReport report)
        {
            if (!Run.instance || report.damageDealt <= 0f)
                return;
            // Damage taken is capped at the victim's combined health before the hit; for example,
            // a 500 hit on a pet with 120 health adds 120.
            if (Followers.IsDevoted(report.victimBody))
                Current.DamageTaken += Math.Min(report.damageDealt, report.combinedHealthBeforeDamage);
            // Friendly fire and attacks from non-devoted bodies stop here, after any damage taken
            // has been recorded.
            if (report.attackerTeamIndex == report.victimTeamIndex || !Followers.IsDevoted(report.attackerBody))
                return;
            Current.Hits++;
            Current.DamageDealt += Math.Min(report.damageDealt, report.combinedHealthBeforeDamage);
            // HighestHit uses the uncapped value, so a pet's 500 hit on a target with 120 health
            // adds 120 to DamageDealt but can set HighestHit to 500.
            Current.HighestHit = Math.Max(Current.HighestHit, report.damageDealt);
        }

        static void OnDeath(DamageReport report)
        {
            if (!Run.instance)
                return;
            // Pet deaths are counted before the attacker check, so a pet killed by anyone still
            // counts.
            if (Followers.IsDevoted(report.victimBody))
                Current.Deaths++;
            if (report.attackerTeamIndex == report.victimTeamIndex || !Followers.IsDevoted(report.attackerBody))
                return;
            Current.Kills++;
            if (report.victimIsElite)
                Current.EliteKills++;
            // A victim that is both a boss and a champion counts once.
            if (report.victimIsBoss || report.victimIsChampion)
                Current.BossKills++;
        }

        static void OnBoss(BossGroup _)
        {
            // Boss groups are counted only when at least one pet is alive.
            if (Run.instance && LivingCount() > 0)
                Current.BossGroups++;
        }

        static void Publish(Guid runId, LemurRunReport data)
        {
            // Ignoring duplicates keeps ReportAvailable to one call per run, for example when both
            // a broadcast and a request reply arrive.
            if (Reports.ContainsKey(runId))
                return;
            Reports.Add(runId, data);
            ReportAvailable?.Invoke(runId);
        }
    }
}
