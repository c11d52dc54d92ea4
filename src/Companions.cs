/*
 * Lets the eggs that normally hatch Devoted Lemurians hatch a chosen species instead, and keeps
 * those companions working for the whole run. At run start on the server, the configured species
 * is read once into Current. It is downgraded to Lemurian when its expansion is not enabled or its
 * first body prefab is missing. A Harmony transpiler reroutes the egg's MasterSummon.Perform call
 * through Summon, which adds a pre-spawn callback that swaps the base body and grafts the stock
 * AI's skill drivers onto the devoted master. Other patches send level-2 and level-3 evolutions to
 * species-specific bodies, stop devoted gups from splitting, and carry the health fraction across
 * body replacements through PendingHealth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ExpansionManagement;
using ProperSave.Data;
using UnityEngine;
using UnityEngine.Networking;

namespace MelraBex;

public enum CompanionSpecies
{
    Lemurian,
    Beetle,
    Gup,
    Wisp,
    Vermin,
    Construct,
    Lynx
}

static class Companions
{
    /// <summary>
    /// Read only in OnRunStart, which Configure subscribes after binding this entry, so it is never
    /// read before assignment.
    /// </summary>
    private static ConfigEntry<CompanionSpecies> species = null!;
    /// <summary>
    /// The species in effect for this run; only OnRunStart and Restore change it, so editing the
    /// setting mid-run waits for the next run.
    /// </summary>
    internal static CompanionSpecies Current { get; private set; } = CompanionSpecies.Lemurian;
    /// <summary>
    /// Keyed by owner key: whether that owner's next Lynx hatch uses LynxArcherBody. An owner not
    /// yet present gets Lynx2Body first.
    /// </summary>
    private static readonly Dictionary<string, bool> NextLynxIsArcher = [];

    /// <summary>
    /// Prefab names IsAlternateBody accepts, covering first and evolved forms; DevotedLemurianBody
    /// is absent, so Lemurians never count as alternate.
    /// </summary>
    private static readonly HashSet<string> CompanionBodies =
    [
        "BeetleBody", "BeetleGuardAllyBody",
        "GipBody", "GeepBody", "GupBody",
        "WispBody", "GreaterWispBody",
        "VerminBody", "FlyingVerminBody",
        "MinorConstructOnKillBody",
        "Lynx2Body", "LynxArcherBody",
        "HereticBody"
    ];

    internal static void Configure(ConfigFile config)
    {
        species = Settings.Bind(config, "Companions", "Companion species", CompanionSpecies.Lemurian,
            "Choose what hatches from eggs. Applies to a new run. Vermin, Gup and Construct require DLC1; Lynx requires DLC4.",
            "Выбирает, кто вылупляется из яиц. Со следующего нового забега. Для гупов, паразитов и конструкта нужен DLC1, для рысей DLC4.",
            entry => new ChoiceOption(entry), russianKey: "Вид питомца");
        Run.onRunStartGlobal += OnRunStart;
    }

    private static void OnRunStart(Run run)
    {
        // Only the server picks the species; on clients Current is left as it was.
        if (!NetworkServer.active)
            return;
        // Resets the Lynx alternation so every owner starts a new run with Lynx2Body.
        NextLynxIsArcher.Clear();

        Current = species.Value;
        // Lemurian, Beetle and Wisp need no expansion and map to null.
        string? expansion = Current switch
        {
            CompanionSpecies.Gup or CompanionSpecies.Vermin or CompanionSpecies.Construct => "DLC1",
            CompanionSpecies.Lynx => "DLC4",
            _ => null
        };
        if (expansion != null)
        {
            ExpansionDef? required = ExpansionCatalog.FindByName(expansion);
            // A missing catalog entry fails Unity's implicit bool check and is treated like a
            // disabled expansion.
            if (!required || !run.IsExpansionEnabled(required))
            {
                Plugin.Log($"Companion species {Current} requires {expansion} in the run. Falling back to Lemurians.");
                Current = CompanionSpecies.Lemurian;
            }
        }
        // Second fallback for when the expansion is enabled but the first body prefab is not in
        // BodyCatalog; Lemurian is skipped because it uses the stock summon.
        if (Current != CompanionSpecies.Lemurian && !FindBody(FirstBody(Current)))
        {
            Plugin.Log($"Companion body for {Current} was not found. Falling back to Lemurians.");
            Current = CompanionSpecies.Lemurian;
        }
    }

    /// <summary>
    /// The default arm covers Lemurian, so PortraitIndex still finds a body for it.
    /// </summary>
    private static string FirstBody(CompanionSpecies choice) => choice switch
    {
        CompanionSpecies.Beetle => "BeetleBody",
        CompanionSpecies.Gup => "GipBody",
        CompanionSpecies.Wisp => "WispBody",
        CompanionSpecies.Vermin => "VerminBody",
        CompanionSpecies.Construct => "MinorConstructOnKillBody",
        CompanionSpecies.Lynx => "Lynx2Body",
        _ => "DevotedLemurianBody"
    };

    private static GameObject? FindBody(string name) => BodyCatalog.FindBodyPrefab(name);
    internal static BodyIndex PortraitIndex() => BodyCatalog.FindBodyIndex(FirstBody(Current));
    /// <summary>
    /// False for null or destroyed objects; otherwise true for a listed prefab name or a body
    /// BossEgg reports as a boss.
    /// </summary>
    internal static bool IsAlternateBody(GameObject? body) => body &&
        (CompanionBodies.Contains(VisualEffects.PrefabName(body)) || BossEgg.IsBossBody(body));
    internal static bool IsAlternateBody(BodyIndex index) => IsAlternateBody(BodyCatalog.GetBodyPrefab(index));
    internal static string TeamName(bool alternate)
        => alternate ? Settings.Text("Team Companions", "Питомцы команды")
                     : Settings.Text("Team Lemurians", "Лемуры команды");

    /// <summary>
    /// Follows summoner body, master, player controller and network user, then builds a
    /// ProgressSave key from the user ID; any missing link yields null, so non-player summoners get
    /// no Lynx alternation.
    /// </summary>
    private static string? OwnerKey(GameObject? summoner)
    {
        PlayerCharacterMasterController? player = summoner
            ? summoner.GetComponent<CharacterBody>()?.master?.playerCharacterMasterController
            : null;
        NetworkUser? user = player ? player.networkUser : null;
        return user ? ProgressSave.Key(UserIDData.Create(user.id)) : null;
    }

    /// <summary>
    /// Returns a copy so the saved data does not share the live dictionary.
    /// </summary>
    internal static Dictionary<string, bool> SaveLynxOrder() => new(NextLynxIsArcher);

    /// <summary>
    /// Sets Current directly without the expansion and prefab checks of OnRunStart, and replaces
    /// the whole Lynx map; a null map leaves it empty.
    /// </summary>
    internal static void Restore(CompanionSpecies restored, Dictionary<string, bool>? lynxOrder)
    {
        Current = restored;
        NextLynxIsArcher.Clear();
        if (lynxOrder != null)
            foreach ((string owner, bool archer) in lynxOrder)
                NextLynxIsArcher[owner] = archer;
    }

    // Patched into LemurianEggController below.
    private static CharacterMaster Summon(MasterSummon summon, LemurianEggController egg)
    {
        // The transpiler pushes the egg after the MasterSummon already on the stack, which is why
        // the parameters come in this order.
        CharacterMaster result = SummonConfigured(summon);
        EggOverflow.RecordSpawn(egg, result);
        return result;
    }

    private static CharacterMaster SummonConfigured(MasterSummon summon)
    {
        if (Current == CompanionSpecies.Lemurian)
            return summon.Perform();

        string? owner = Current == CompanionSpecies.Lynx ? OwnerKey(summon.summonerBodyObject) : null;
        // Archer only when the owner is known and the map says so; every other species ignores the
        // map.
        bool archer = owner != null && NextLynxIsArcher.TryGetValue(owner, out bool next) && next;
        GameObject? prefab = FindBody(archer ? "LynxArcherBody" : FirstBody(Current));
        // If the chosen prefab is missing, the stock summon hatches a Lemurian instead.
        if (!prefab)
            return summon.Perform();

        CharacterMaster result = SummonWithBody(summon, prefab);
        // Flips only after a successful summon with an owner, so a failed spawn does not skip a
        // turn: first hatch Lynx2Body sets true, the second uses LynxArcherBody and sets false.
        if (result && owner != null)
            NextLynxIsArcher[owner] = !archer;
        return result;
    }

    internal static CharacterMaster SummonWithBody(MasterSummon summon, GameObject prefab)
    {
        // Runs on the new master before its body spawns, so the body spawns directly as prefab
        // with the grafted drivers.
        summon.preSpawnSetupCallback += master =>
        {
            SetBaseBody(master, prefab);
            master.PushBodyHandlingConfig(null, prefab, true);
            ApplyDrivers(master, prefab);
        };
        return summon.Perform();
    }

    /// <summary>
    /// Swaps a living companion's body while keeping its health fraction; returns false with no
    /// body or a dead one, and true only if the master afterwards has the target body index.
    /// </summary>
    internal static bool ReplaceBody(CharacterMaster master, GameObject prefab)
    {
        CharacterBody? current = master.GetBody();
        if (!current || !current.healthComponent.alive)
            return false;

        ReplacementHealth restore = new()
        {
            Target = prefab.GetComponent<CharacterBody>().bodyIndex,
            Fraction = Mathf.Clamp01(current.healthComponent.healthFraction)
        };
        // ConditionalWeakTable.Add throws on an existing key, so any older entry is removed first.
        PendingHealth.Remove(master);
        PendingHealth.Add(master, restore);

        bool used = false;
        try
        {
            Evolve(master, prefab.name);
            current = master.GetBody();
            used = current && current.bodyIndex == restore.Target;
            return used;
        }
        finally
        {
            // Runs on failure and on exceptions, so a stale fraction cannot be applied to a later
            // body start of the same index.
            if (!used)
                PendingHealth.Remove(master);
        }
    }

    private static void SetBaseBody(CharacterMaster master, GameObject prefab)
        => master.SetBaseBodyHandlingConfig(null, prefab, true);

    internal static void ApplyDrivers(CharacterMaster master, GameObject prefab)
    {
        // Only alternate bodies on masters that have both Devotion and BaseAI get their drivers
        // changed.
        if (!IsAlternateBody(prefab)
            || !master.TryGetComponent(out DevotedLemurianController devotion)
            || !master.TryGetComponent(out BaseAI ai))
            return;

        LemurProgress state = LemurProgress.For(devotion);
        // Drivers are already built for this prefab, so nothing is rebuilt.
        if (state.DriverBodyPrefab == prefab)
            return;

        // Use the stock master AI as the behavior source.
        if (!BodyAIs.TryGetValue(prefab, out BaseAI? native))
        {
            // Takes the first AI master whose bodyPrefab is this prefab; the result, null
            // included, is cached in BodyAIs, so each prefab is looked up once.
            CharacterMaster? stock = MasterCatalog.allAiMasters.FirstOrDefault(
                candidate => candidate && candidate.bodyPrefab == prefab);
            native = stock ? stock.GetComponent<BaseAI>() : null;
            BodyAIs[prefab] = native;
        }
        // Set before the null check, so a prefab with no native AI is not retried for this master.
        state.DriverBodyPrefab = prefab;

        if (!native)
        {
            Plugin.Log($"No native AI found for {prefab.name}. Keeping the Devotion drivers.");
            return;
        }

        AISkillDriver[] stockDrivers = native.GetComponents<AISkillDriver>();
        // Navigation graph and aim tuning are copied even when the stock AI has no drivers.
        ai.desiredSpawnNodeGraphType = native.desiredSpawnNodeGraphType;
        ai.aimVectorDampTime = native.aimVectorDampTime;
        ai.aimVectorMaxSpeed = native.aimVectorMaxSpeed;
        if (stockDrivers.Length == 0)
            return;

        // Cache Devotion's leader-following drivers the first time.
        state.FollowDrivers ??= ai.skillDrivers
            .Where(driver => driver.moveTargetType == AISkillDriver.TargetType.CurrentLeader).ToArray();
        // Destroys drivers grafted for an earlier body, such as BeetleBody before
        // BeetleGuardAllyBody, while the cached follow drivers carry over.
        if (state.CombatDrivers != null)
            foreach (AISkillDriver driver in state.CombatDrivers)
                UnityEngine.Object.Destroy(driver);

        AISkillDriver[] combat = new AISkillDriver[stockDrivers.Length];
        for (int i = 0; i < combat.Length; i++)
        {
            // AddComponent copies nothing. Rebuild every AI-relevant field.
            combat[i] = master.gameObject.AddComponent<AISkillDriver>();
            foreach (FieldInfo field in DriverFields)
                field.SetValue(combat[i], field.GetValue(stockDrivers[i]));
        }
        // Preserve any native pairing.
        for (int i = 0; i < combat.Length; i++)
        {
            // DriverFields leaves this field out, which would point at the stock prefab's driver;
            // it is remapped by index instead, so stock 2 overriding to stock 4 becomes combat[2]
            // to combat[4]. A null or outside target gives -1 and stays unset.
            int next = Array.IndexOf(stockDrivers, stockDrivers[i].nextHighPriorityOverride);
            if (next >= 0)
                combat[i].nextHighPriorityOverride = combat[next];
        }

        state.CombatDrivers = combat;
        // In array order: enemy-targeted combat drivers, then Devotion's leader-following drivers,
        // then the remaining stock drivers.
        ai.ReplaceSkillDrivers(combat.Where(driver => driver.moveTargetType == AISkillDriver.TargetType.CurrentEnemy)
            .Concat(state.FollowDrivers!).Concat(combat.Where(
                driver => driver.moveTargetType != AISkillDriver.TargetType.CurrentEnemy))
            .ToArray());
    }

    /// <summary>
    /// Does nothing if the body prefab is missing; drivers and base body are set before
    /// TransformBody spawns the new body.
    /// </summary>
    private static void Evolve(CharacterMaster master, string nextBody)
    {
        GameObject? body = FindBody(nextBody);
        if (!body)
            return;

        ApplyDrivers(master, body);
        SetBaseBody(master, body);
        master.TransformBody(nextBody, false);
    }

    [HarmonyPatch(typeof(LemurianEggController), nameof(LemurianEggController.SummonLemurian),
        new Type[] { typeof(PickupIndex) })]
    private static class ConfiguredHatch
    {
        // Needs exactly one Perform call, because Single fails otherwise. The call becomes a
        // static call to Summon, with ldarg.0 inserted so the egg is passed; the call's labels
        // move to the load so jumps still push the egg first.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo perform = AccessTools.Method(typeof(MasterSummon), nameof(MasterSummon.Perform))!;
            MethodInfo configured = AccessTools.Method(typeof(Companions), nameof(Summon))!;

            List<CodeInstruction> code = [.. instructions];
            CodeInstruction call = code.Single(instruction => instruction.Calls(perform));
            CodeInstruction load = new(OpCodes.Ldarg_0);
            load.labels.AddRange(call.labels);
            call.labels.Clear();
            code.Insert(code.IndexOf(call), load);
            call.opcode = OpCodes.Call;
            call.operand = configured;

            // Only the operand changes, so FinishHatch receives the same single argument Destroy
            // would have.
            MethodInfo destroy = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new Type[] { typeof(UnityEngine.Object) })!;
            code.Single(instruction => instruction.Calls(destroy))
                .operand = AccessTools.Method(typeof(EggOverflow), nameof(EggOverflow.FinishHatch));
            return code;
        }
    }

    [HarmonyPatch(typeof(DevotionInventoryController), nameof(DevotionInventoryController.EvolveDevotedLumerian))]
    private static class VariantEvolution
    {
        /// <summary>
        /// Returning true lets the stock evolution run, as it does for Lemurians and for alternate
        /// bodies at any level but 2.
        /// </summary>
        private static bool Prefix(DevotedLemurianController devotedLemurianController)
        {
            CharacterMaster master = devotedLemurianController.GetComponent<CharacterMaster>();
            var body = master.bodyPrefab;
            if (!IsAlternateBody(body))
                return true;

            int level = devotedLemurianController.DevotedEvolutionLevel;
            // This runs before the level-2 check. Since the level is not 2, the stock level-3
            // evolution still runs after the swap to GupBody.
            if (level == 3 && body.name == "GeepBody")
                Evolve(master, "GupBody");
            // At level 2 the stock evolution is always skipped; species with no listed case, such
            // as Construct or Lynx, keep their body but still lose their active equipment.
            if (level != 2)
                return true;

            // The active slot location is passed by ref so that exactly this slot is cleared.
            EquipmentLocation location = master.inventory.activeEquipmentLocation;
            master.inventory.SetEquipmentIndex(EquipmentIndex.None, ref location);
            switch (body.name)
            {
                case "BeetleBody": Evolve(master, "BeetleGuardAllyBody"); break;
                case "GipBody": Evolve(master, "GeepBody"); break;
                case "WispBody": Evolve(master, "GreaterWispBody"); break;
                case "VerminBody": Evolve(master, "FlyingVerminBody"); break;
            }
            return false;
        }
    }

    /// <summary>
    /// A devoted gup or geep spawns no split bodies on death.
    /// </summary>
    [HarmonyPatch(typeof(EntityStates.Gup.BaseSplitDeath), "OnEnter")]
    private static class NoUntrackedSplits { private static void Prefix(EntityStates.Gup.BaseSplitDeath __instance)
    { if (Followers.IsDevoted(__instance.outer.GetComponent<CharacterBody>())) __instance.spawnCount = 0; } }

    /// <summary>
    /// Target body index plus a health fraction clamped to 0..1.
    /// </summary>
    private sealed class ReplacementHealth
    {
        internal BodyIndex Target;
        internal float Fraction;
    }

    [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.OnBodyStart))]
    private static class PreserveReplacementHealth
    {
        private static void Postfix(CharacterMaster __instance, CharacterBody body)
        {
            // Applies only on the server, and only when the starting body matches the pending
            // target; other body starts leave the entry in place.
            if (!NetworkServer.active
                || !PendingHealth.TryGetValue(__instance, out ReplacementHealth restore)
                || restore.Target != body.bodyIndex)
                return;

            PendingHealth.Remove(__instance);
            HealthComponent health = body.healthComponent;
            // Floored at 1 so a tiny fraction never spawns the new body dead.
            health.Networkhealth = Mathf.Clamp(health.fullHealth * restore.Fraction, 1f, health.fullHealth);
        }
    }

    /// <summary>
    /// Weakly keyed by master, so entries vanish along with their master.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterMaster, ReplacementHealth> PendingHealth = new();
    private static readonly Dictionary<GameObject, BaseAI?> BodyAIs = [];

    /// <summary>
    /// Every public instance field except nextHighPriorityOverride, which ApplyDrivers remaps.
    /// </summary>
    private static readonly FieldInfo[] DriverFields = typeof(AISkillDriver).GetFields(
            BindingFlags.Instance | BindingFlags.Public)
        .Where(field => field.Name != nameof(AISkillDriver.nextHighPriorityOverride)).ToArray();
}
