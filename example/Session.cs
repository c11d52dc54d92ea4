/*
 * Drives the plug-in from text commands and captures everything printed to Console as the reply.
 * The constructor loads the plug-in and the game content once. Execute splits each line into words
 * and Dispatch routes the first word to a command method. Commands act through the game's own APIs
 * and usually end with Frame, which advances the engine one frame and calls Announce to name newly
 * appeared masters and report named objects that vanished. The objects, names and counters
 * dictionaries map short host names such as p1, pet2 or chest3 to game objects and back; starting
 * a run or loading a save clears all three.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.ClayBoss;
using EntityStates.VoidInfestor;
using ProperSave;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.Components.Panel;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelraBex.Example;

/// <summary>
/// Plays the host's part: loads the plug-in as BepInEx does, runs the game's content loading and
/// frames, and turns each command line into a player's or the game's action. The plug-in loads
/// once a process, so there is one session.
/// </summary>
public sealed class Session
{
    /// <summary>
    /// Created by the first Start call and kept for the rest of the process, so later calls get the
    /// same session.
    /// </summary>
    private static Session instance;
    /// <summary>
    /// Host name to object; entries whose object Unity has destroyed are pruned by Announce and
    /// EnterStage.
    /// </summary>
    private readonly Dictionary<string, GameObject> objects = new();
    /// <summary>
    /// The last number used per kind: after chest1 and chest2 the count for chest is 2, so Name
    /// makes the next chest chest3.
    /// </summary>
    private readonly Dictionary<string, int> counters = new();
    /// <summary>
    /// The reverse of objects, so an object keeps one name; it is only ever emptied as a whole, and
    /// EnterStage relies on this by counting its entries before a stage load.
    /// </summary>
    private readonly Dictionary<GameObject, string> names = new();
    /// <summary>
    /// Replaced by every Execute call; it collects the Console output of the running command.
    /// </summary>
    private StringWriter output;
    /// <summary>
    /// Kept between scoreboard commands and destroyed whenever a run is destroyed.
    /// </summary>
    private GameObject scoreboard;

    /// <summary>The one session of this process; the first call loads the plug-in.</summary>
    public static Session Start() => instance ??= new Session();

    private Session()
    {
        // A manager object that survives scene loads and hosts the Plugin component, so the
        // plug-in lives for the whole process.
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        // A camera object with an audio listener component, also kept across scene loads.
        var camera = new GameObject("Main Camera", typeof(AkAudioListener));
        Object.DontDestroyOnLoad(camera);
        // Content must be loaded before the catalogs that the commands and the hooks below look
        // things up in.
        RoR2Application.LoadContent();
        // Every interactable the scene director spawns is named at once by its kind, so stage
        // listings and the use command can refer to it as chest1, printer2 and so on.
        SceneDirector.onSpawnInteractableServer += (_, spawned, _) => Name(spawned, Kind(spawned));
        // The scoreboard instance is kept across scene loads, so it is destroyed along with its
        // run and Scoreboard builds a new one for the next run.
        Run.onRunDestroyGlobal += _ => Object.Destroy(scoreboard);
        // Prints each content pack's networked prefabs with their network asset ids once at
        // start-up.
        foreach (var pack in ContentManager.allLoadedContentPacks)
            Console.WriteLine($"Content pack {pack.identifier} registered networked prefabs: " + string.Join(", ",
                pack.networkedObjectPrefabs.Select(prefab => $"{prefab.name} (asset id {prefab.GetComponent<NetworkIdentity>().assetId})")));
        Console.WriteLine("Network mod list: " + string.Join(", ", RoR2.NetworkModCompatibilityHelper.networkModList));
    }

    /// <summary>Runs one command line and returns what it printed.</summary>
    public string Execute(string line)
    {
        // A fresh writer for every call, so the returned text holds only this command's output.
        output = new StringWriter();
        // The previous writer is kept here and restored in finally, even when the command throws.
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            // Example: set "My Section" key 3 # note gives set, My Section, key and 3.
            var words = Split(line);
            // An empty or comment-only line gives no words and prints nothing; the command word is
            // matched ignoring case, but its arguments keep their case.
            if (words.Count > 0) Dispatch(words[0].ToLowerInvariant(), words.Skip(1).ToArray());
        }
        catch (CommandException mistake) { Console.WriteLine(mistake.Message); }
        catch (Exception fault) { Engine.Report(fault); Console.WriteLine($"The command failed: {fault.Message}"); }
        finally { Console.SetOut(console); }
        // Holds either the command's output or its error message, because both were written to the
        // captured Console.
        return output.ToString();
    }

    /// <summary>
    /// Marks a mistake in the command line itself; Execute prints only its message, while any other
    /// exception is also passed to Engine.Report.
    /// </summary>
    private sealed class CommandException(string message) : Exception(message);

    /// <summary>
    /// Splits on whitespace outside double quotes and stops at a # outside quotes. Quote marks only
    /// group and are dropped; the any flag records that a word has begun, so a pair of empty quotes
    /// still yields an empty word.
    /// </summary>
    private static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (c == '#' && !quoted) break;
            else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
            else { word.Append(c); any = true; }
        }
        // Keeps the last word when the line ends without trailing whitespace.
        if (any) words.Add(word.ToString());
        return words;
    }

    /// <summary>
    /// Every case checks its argument count with Need before it parses or looks anything up, so a
    /// wrong count is always the first error reported.
    /// </summary>
    private void Dispatch(string command, string[] args)
    {
        switch (command)
        {
            case "run": StartRun(args); break;
            // Without a scene argument NextStage receives null and leaves the choice of the next
            // stage to the run.
            case "stage": Need(0, 1, args); NextStage(args.FirstOrDefault()); break;
            case "spawn": Need(2, 4, args); Spawn(args); break;
            case "give": Need(2, 4, args); Give(Body(args[0]), args[1], args.Skip(2).ToArray()); break;
            case "use": Need(2, 2, args); Use(args[0], args[1]); break;
            case "choose": Need(2, 2, args); Choose(args[0], Int(args[1])); break;
            // One frame after the defeat, so that masters appearing as a result are named and
            // announced.
            case "boss": RunGoing(); BossGroup.DefeatTeleporterBoss(); Console.WriteLine("The teleporter boss group is defeated."); Frame(); break;
            case "hit": Need(3, 4, args); Hit(args); break;
            case "kill": Need(1, 2, args); Kill(args[0], args.Length > 1 ? args[1] : null); break;
            // A second word must be voiddeath; anything else is an error rather than being treated
            // as a plain suicide.
            case "suicide": Need(1, 2, args); Suicide(args[0], args.Length > 1 && (Is(args[1], "voiddeath") ? true : throw new CommandException($"Unknown kind of suicide {args[1]}."))); break;
            case "infest": Need(1, 1, args); Infest(args[0]); break;
            case "skill": Need(1, 1, args); Skill(args[0]); break;
            case "bump": Need(2, 2, args); Bump(args[0], args[1]); break;
            case "move": Need(4, 4, args); Move(args); break;
            // Runs the engine for the given number of seconds, then announces the masters that
            // appeared and the named objects that vanished meanwhile.
            case "tick": Need(1, 1, args); RunGoing(); Engine.RunFor(Float(args[0])); Announce(); break;
            case "set": Need(3, 3, args); Set(args[0], args[1], args[2]); break;
            case "menu": Menu(); break;
            case "language": Need(1, 1, args); SetLanguage(args[0]); break;
            case "show": Show(); break;
            case "scoreboard": Scoreboard(); break;
            // Writes the running run to the given path through SaveFile.
            case "save": Need(1, 1, args); RunGoing(); SaveFile.Save(args[0]); Console.WriteLine($"Saved the run to {args[0]}."); break;
            case "load": Need(1, 1, args); Load(args[0]); break;
            case "end": RunGoing(); End(); break;
            default: throw new CommandException($"There is no command {command}.");
        }
    }

    /// <summary>
    /// The message follows the range: Need(1, 1) says "1 argument", Need(2, 2) says "2 arguments"
    /// and Need(2, 4) says "2 to 4 arguments".
    /// </summary>
    private static void Need(int min, int max, string[] args)
    {
        if (args.Length < min || args.Length > max) throw new CommandException($"This command takes {(min == max ? min + (min == 1 ? " argument" : " arguments") : min + " to " + max + " arguments")}.");
    }

    private static bool Is(string text, string value) => string.Equals(text, value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses with the invariant culture, so the accepted format doesn't depend on the machine's
    /// settings.
    /// </summary>
    private static int Int(string text) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw new CommandException($"{text} is not a whole number.");

    /// <summary>
    /// Invariant culture as well, so 0.5 is always written with a dot.
    /// </summary>
    private static float Float(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new CommandException($"{text} is not a number.");

    /// <summary>
    /// Unity's truth test on Run.instance also treats a destroyed run as no run.
    /// </summary>
    private static void RunGoing()
    {
        if (!Run.instance) throw new CommandException("No run is going.");
    }

    // Names --------------------------------------------------------------------------------------

    /// <summary>The object's name without the "(Clone)" of an instance.</summary>
    private static string Plain(GameObject obj) => obj.name.Replace("(Clone)", "");

    /// <summary>
    /// Matches the instance name without "(Clone)": the two MelraBex names come first, then the
    /// game's prefixes, and anything else is of kind object.
    /// </summary>
    private static string Kind(GameObject spawned)
    {
        string name = Plain(spawned);
        return name == "MelraBexBossEgg" ? "golden" : name.StartsWith("MelraBexFlock") ? "flock" : name == "LemurianEgg" ? "egg"
            : name.StartsWith("Duplicator") ? "printer" : name.StartsWith("Chest") ? "chest" : name.StartsWith("Drone") ? "drone" : "object";
    }

    /// <summary>
    /// An object that already has a name keeps it, and naming it again uses up no number. A new
    /// name is the kind followed by its next count, so the third egg becomes egg3.
    /// </summary>
    private string Name(GameObject obj, string kind)
    {
        if (names.TryGetValue(obj, out var known)) return known;
        counters[kind] = counters.GetValueOrDefault(kind) + 1;
        string name = kind + counters[kind];
        objects[name] = obj;
        names[obj] = name;
        return name;
    }

    /// <summary>
    /// A null or destroyed object gives "nothing"; a live object that was never named gives its
    /// instance name without "(Clone)".
    /// </summary>
    private string NameOf(GameObject obj) => obj && names.TryGetValue(obj, out var name) ? name : obj ? obj.name.Replace("(Clone)", "") : "nothing";
    private string NameOf(CharacterMaster master) => master ? NameOf(master.gameObject) : "nobody";
    /// <summary>
    /// Goes through the body's master, so a body is shown by its master's host name.
    /// </summary>
    private string NameOf(CharacterBody body) => body ? NameOf(body.master) : "nobody";

    /// <summary>Names masters that appeared: companions pet1.. in order, other monsters and allies m1...</summary>
    private List<CharacterMaster> NameNewMasters()
    {
        // Collects only the masters named in this call, other than players, for Announce to
        // report.
        var fresh = new List<CharacterMaster>();
        // Ordering by network id makes the numbering follow the order in which masters were
        // created.
        foreach (var master in Object.FindObjectsOfType<CharacterMaster>().OrderBy(m => m.netId.Value))
        {
            if (names.ContainsKey(master.gameObject)) continue;
            // Players are named p1, p2 and so on but not returned, so Announce never reports them
            // as appearing.
            if (master.playerCharacterMasterController) { Name(master.gameObject, "p"); continue; }
            // Only a devoted lemurian on the player team is named pet; a devoted lemurian on
            // another team, like any other master, is named m.
            Name(master.gameObject, master.GetComponent<DevotedLemurianController>() && master.teamIndex == TeamIndex.Player ? "pet" : "m");
            fresh.Add(master);
        }
        return fresh;
    }

    private void Announce()
    {
        foreach (var master in NameNewMasters())
        {
            // A master may have no body yet; then its own object name is shown instead.
            var body = master.GetBody();
            string what = body ? $"{body.GetDisplayName()} ({Plain(body.gameObject)})" : Plain(master.gameObject);
            Console.WriteLine(master.GetComponent<DevotedLemurianController>() && master.teamIndex == TeamIndex.Player
                ? $"{NameOf(master)} hatches: {what}, owner {NameOf(master.minionOwnership.ownerMaster)}."
                : $"{NameOf(master)} appears: {what}, team {master.teamIndex}.");
        }
        // Entries whose object Unity has destroyed; the array copy lets the loop remove them from
        // the dictionary it reads.
        foreach (var pair in objects.Where(pair => !pair.Value).ToArray())
        {
            objects.Remove(pair.Key);
            // Players' names are dropped without a message, while any other name is reported as
            // gone.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pair.Key, "^p[0-9]+$")) Console.WriteLine($"{pair.Key} is gone.");
        }
    }

    private void Frame()
    {
        // Every command that changes the game advances by this one frame, so its effects show up
        // before the reply is returned.
        Engine.RunFrame();
        Announce();
    }

    /// <summary>The object the host knows by this name, such as p1, pet2 or egg3.</summary>
    public GameObject this[string name] => objects.TryGetValue(name, out var obj) && obj ? obj : null;

    /// <summary>
    /// Unknown names and names whose object has been destroyed both give the same error.
    /// </summary>
    private GameObject Find(string name) => objects.TryGetValue(name, out var obj) && obj ? obj : throw new CommandException($"There is no {name}.");

    /// <summary>
    /// Any named object that carries a CharacterMaster counts as a character.
    /// </summary>
    private CharacterMaster Master(string name) => Find(name).GetComponent<CharacterMaster>() ?? throw new CommandException($"{name} is not a character.");

    /// <summary>
    /// Requires a run, a body and a living health component, so a dead character whose master still
    /// exists gives the error.
    /// </summary>
    private CharacterBody Body(string name)
    {
        RunGoing();
        var body = Master(name).GetBody();
        return body && body.healthComponent.alive ? body : throw new CommandException($"{name} has no living body.");
    }

    /// <summary>
    /// Tries the catalog's internal name first, then any item whose internal name or display name
    /// in the current language matches ignoring case.
    /// </summary>
    private static ItemDef FindItem(string name) =>
        ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name)) ?? ItemCatalog.allItems.Select(ItemCatalog.GetItemDef)
            .FirstOrDefault(def => Is(def.name, name) || Is(RoR2.Language.GetString(def.nameToken), name)) ?? throw new CommandException($"There is no item {name}.");

    /// <summary>
    /// Items without a definition, such as ItemIndex.None, are shown as nothing.
    /// </summary>
    private static string ItemName(ItemIndex index) => ItemCatalog.GetItemDef(index)?.name ?? "nothing";

    // Commands -----------------------------------------------------------------------------------

    private void StartRun(string[] args)
    {
        // The player count must come first; every later word is an option.
        if (args.Length < 1) throw new CommandException("run takes the number of players first.");
        int players = Int(args[0]);
        if (players < 1 || players > 4) throw new CommandException("A run has 1 to 4 players.");
        ulong seed = 1;
        bool devotion = true;
        var expansions = new List<ExpansionDef>();
        foreach (var arg in args.Skip(1))
        {
            // Options are key=value; the key is lower-cased while the value keeps its case, and a
            // word without = becomes a key with an empty value, which reaches the error. Example:
            // seed=42 sets the seed to 42.
            var (key, value) = arg.Split('=', 2) is { Length: 2 } pair ? (pair[0].ToLowerInvariant(), pair[1]) : (arg, "");
            switch (key)
            {
                case "seed": seed = ulong.TryParse(value, out var s) ? s : throw new CommandException($"{value} is not a seed."); break;
                // on gives true and off gives false; any other value throws.
                case "artifact": devotion = Is(value, "on") || (Is(value, "off") ? false : throw new CommandException("artifact is on or off.")); break;
                case "dlc":
                    // A comma-separated list whose names are upper-cased before lookup; repeated
                    // dlc options keep adding to the list.
                    foreach (var dlc in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        expansions.Add(ExpansionCatalog.FindByName(dlc.ToUpperInvariant()) ?? throw new CommandException($"There is no expansion {dlc}."));
                    break;
                default: throw new CommandException($"Unknown run option {arg}.");
            }
        }
        // An ongoing run is ended and every name is forgotten, so numbering starts again at p1 and
        // pet1.
        if (Run.instance) Run.instance.EndRun();
        objects.Clear();
        names.Clear();
        counters.Clear();
        var run = Run.Begin(players, seed, devotion, expansions);
        // Names the player masters before the stage loads, so players get p1 and up ahead of any
        // monster.
        NameNewMasters();
        Console.WriteLine($"Run started: {players} player(s), seed {seed}, Devotion {(devotion ? "on" : "off")}, expansions: {(expansions.Count == 0 ? "none" : string.Join(",", expansions.Select(e => e.name)))}.");
        // Stage loading goes through EnterStage so that the objects spawned by the first stage are
        // listed.
        EnterStage(() => run.LoadStage(run.NextStageScene()));
    }

    private void NextStage(string scene)
    {
        RunGoing();
        // A named scene must exist; null passes through unchanged.
        var next = scene == null ? null : SceneCatalog.FindSceneDef(scene) ?? throw new CommandException($"There is no scene {scene}.");
        EnterStage(() => Run.instance.AdvanceStage(next));
    }

    private void EnterStage(Action load)
    {
        // Every name added from here on comes from the stage load, such as the interactables named
        // by the spawn hook.
        int before = names.Count;
        load();
        Engine.RunFrame();
        // Names of objects destroyed by the scene change are dropped before the listing.
        foreach (var left in objects.Where(pair => !pair.Value).ToArray()) objects.Remove(left.Key);
        var stage = SceneCatalog.GetSceneDefForCurrentScene();
        // Masters are left out here because Announce reports them separately.
        var spawned = names.Skip(before).Where(pair => pair.Key && !pair.Key.GetComponent<CharacterMaster>()).ToList();
        Console.WriteLine($"Stage {Run.instance.stageClearCount + 1}: {stage.cachedName} ({RoR2.Language.GetString(stage.nameToken)}). Spawned: "
            + (spawned.Count == 0 ? "nothing" : string.Join(", ", spawned.Select(pair => pair.Value + Describe(pair.Key)))) + ".");
        Announce();
    }

    private static string Describe(GameObject obj)
    {
        // Only objects with a shop terminal describe an item; any other object adds nothing.
        var shop = obj.GetComponent<ShopTerminalBehavior>();
        var item = shop ? PickupCatalog.GetPickupDef(shop.CurrentPickup().pickupIndex) : null;
        // Example: a shop terminal selling an item gives " (" plus the item's internal name plus
        // ")".
        return item != null ? $" ({ItemName(item.itemIndex)})" : "";
    }

    private void Spawn(string[] args)
    {
        RunGoing();
        string name = args[0];
        // Rejects names already in use and names shaped like automatic ones, such as m7, so a
        // chosen name can never clash with one Name hands out later.
        if (objects.ContainsKey(name) || System.Text.RegularExpressions.Regex.IsMatch(name, "^(p|pet|m|egg|golden|flock|printer|chest|drone)[0-9]+$"))
            throw new CommandException($"The name {name} is taken.");
        var body = BodyCatalog.FindBodyPrefab(args[1]) ?? throw new CommandException($"There is no body {args[1]}.");
        // The master name is the body name with its last four characters replaced by Master, so
        // LemurianBody gives LemurianMaster.
        var prefab = MasterCatalog.FindMasterPrefab(args[1].Substring(0, args[1].Length - 4) + "Master") ?? throw new CommandException($"{args[1]} has no monster master.");
        EquipmentIndex elite = EquipmentIndex.None;
        bool boss = false;
        foreach (var option in args.Skip(2))
        {
            // The text after elite= must name equipment; that equipment is set on the spawned
            // monster.
            if (option.StartsWith("elite=", StringComparison.OrdinalIgnoreCase))
                elite = EquipmentCatalog.FindEquipmentIndex(option[6..]) is var found && found != EquipmentIndex.None ? found : throw new CommandException($"There is no equipment {option[6..]}.");
            else if (Is(option, "boss")) boss = true;
            else throw new CommandException($"Unknown spawn option {option}.");
        }
        // The first player that has a body; the monster appears 5 units away from it along x and
        // z, or near the origin when no player has one.
        var near = PlayerCharacterMasterController.instances.Select(p => p.master.GetBody()).FirstOrDefault(b => b);
        var master = new MasterSummon
        {
            masterPrefab = prefab, position = (near ? near.corePosition : Vector3.zero) + new Vector3(5f, 0f, 5f), rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Monster
        }.Perform();
        // Set after the summon, so the flag applies to the monster from the next frame on.
        master.isBoss = boss;
        master.inventory.SetEquipmentIndex(elite, master.inventory.activeEquipmentLocation);
        // Named directly instead of through NameNewMasters, so the chosen name sticks and the next
        // frame doesn't announce it again.
        objects[name] = master.gameObject;
        names[master.gameObject] = name;
        Console.WriteLine($"{name} spawns: {master.GetBody().GetDisplayName()} ({args[1]}){(elite != EquipmentIndex.None ? ", elite" : "")}{(boss ? ", boss" : "")}.");
        Frame();
    }

    /// <summary>Gives permanent stacks, or temporary ones when the last word is "temporary".</summary>
    private void Give(CharacterBody body, string itemName, string[] options)
    {
        var item = FindItem(itemName);
        // temporary is only recognised as the last option; a count may come before it.
        bool temporary = options.Length > 0 && Is(options[^1], "temporary");
        // Example: 3 temporary and temporary are accepted, while 3 foo fails because without
        // temporary only one option is allowed.
        if (options.Length > (temporary ? 2 : 1)) throw new CommandException($"Unknown give option {options[^1]}.");
        // The count is the first option when there is one besides temporary, and 1 otherwise.
        int count = options.Length > (temporary ? 1 : 0) ? Int(options[0]) : 1;
        if (count < 1) throw new CommandException("The count is at least 1.");
        if (temporary) body.inventory.GiveItemTemporary(item.itemIndex, count);
        else body.inventory.GiveItemPermanent(item.itemIndex, count);
        Console.WriteLine($"{NameOf(body)} picks up {count} {(temporary ? "temporary " : "")}{item.name} ({RoR2.Language.GetString(item.nameToken)}).");
        Frame();
    }

    private void Use(string player, string target)
    {
        var body = Body(player);
        if (!body.isPlayerControlled) throw new CommandException($"{player} is not a player.");
        var obj = Find(target);
        var interactor = body.GetComponent<Interactor>();
        // The player is moved next to the object, one unit along x, before its interactability is
        // asked for.
        body.transform.position = obj.transform.position + new Vector3(1f, 0f, 0f);
        var interactables = obj.GetComponents<IInteractable>();
        if (interactables.Length == 0) throw new CommandException($"{target} can't be used.");
        // The first non-empty prompt text among the object's interactable components is quoted in
        // the reply.
        string context = interactables.Select(i => i.GetContextString(interactor)).FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? "";
        var states = interactables.Select(i => i.GetInteractability(interactor)).ToArray();
        // Usable when any interactable component is available; otherwise ConditionsNotMet is
        // reported as busy or unaffordable and every other state as disabled.
        if (!states.Contains(Interactability.Available))
        {
            Console.WriteLine($"{player} can't use {target} \"{context}\": " + (states.Contains(Interactability.ConditionsNotMet) ? "busy or unaffordable." : "disabled."));
            return;
        }
        Console.WriteLine($"{player} uses {target}: \"{context}\".");
        interactor.AttemptInteraction(obj);
        // Lists the picker this interaction opened on the object, if it opened one, before the
        // frame runs.
        PrintPicker(body.master, obj);
        Frame();
    }

    /// <summary>The picker the master has open, on the given object if one is named.</summary>
    private static PickupPickerController OpenPicker(CharacterMaster master, GameObject on = null) => Object.FindObjectsOfType<PickupPickerController>()
        .FirstOrDefault(picker => picker.panel && (!on || picker.gameObject == on) && picker.GetComponent<NetworkUIPromptController>().currentParticipantMaster == master);

    /// <summary>
    /// Buttons and options share their index, so the number printed for each button is the one to
    /// pass to choose.
    /// </summary>
    private void PrintPicker(CharacterMaster master, GameObject on = null)
    {
        var picker = OpenPicker(master, on);
        // Prints nothing when the master has no picker open.
        if (!picker) return;
        var buttons = picker.panel.buttons;
        var interactor = master.GetBody().GetComponent<Interactor>();
        string context = picker.GetComponents<IInteractable>().Select(i => i.GetContextString(interactor)).FirstOrDefault(text => !string.IsNullOrEmpty(text));
        Console.WriteLine($"{NameOf(master)}'s picker on {NameOf(picker.gameObject)} \"{context}\": {buttons.Count} option(s).");
        for (int i = 0; i < buttons.Count; i++)
        {
            var label = buttons[i].transform.Find("Label").GetComponent<TextMeshProUGUI>().text;
            // The MelraBexPoolCount badge is shown in brackets only while it is active.
            var count = buttons[i].transform.Find("MelraBexPoolCount");
            var tooltip = buttons[i].GetComponent<TooltipProvider>();
            var option = picker.options[i];
            // A positive decay value marks the pickup as temporary and wins over the rental flag.
            string kind = option.pickup.decayValue > 0 ? " [temporary]" : option.pickup.isRental ? " [rental]" : "";
            Console.WriteLine($"  {i}. {label}{kind}" + (count && count.gameObject.activeSelf ? $" [{count.GetComponent<TextMeshProUGUI>().text}]" : "")
                + $" — {tooltip.titleText}: {tooltip.bodyText}");
        }
    }

    private void Choose(string player, int index)
    {
        var body = Body(player);
        // Takes whichever picker the player has open, on any object.
        var picker = OpenPicker(body.master) ?? throw new CommandException($"{player} has no picker open.");
        Console.WriteLine($"{player} chooses option {index} on {NameOf(picker.gameObject)}.");
        picker.SubmitChoice(index);
        Frame();
        // The picker is listed again after the frame, since one may still be open or a new one may
        // have opened.
        PrintPicker(body.master);
    }

    private void Hit(string[] args)
    {
        // The word none means the hit has no attacker.
        var attacker = Is(args[0], "none") ? null : Body(args[0]);
        var victim = Body(args[1]);
        float damage = Float(args[2]);
        // Health before the hit, for the before-and-after line in the reply.
        float before = victim.healthComponent.health;
        string kind = args.Length > 3 ? args[3] : "";
        // The orb's arrival handler is called at once, so its generic damage lands without any
        // travel time.
        if (Is(kind, "orb"))
            new DamageOrb { attacker = attacker ? attacker.gameObject : null, damageValue = damage, damageOrbType = DamageOrb.DamageOrbType.Generic, target = victim.mainHurtBox }.OnArrival();
        else if (kind.StartsWith("hazard:", StringComparison.OrdinalIgnoreCase))
        {
            // The text after hazard: names a projectile prefab; the hazard is made at the victim,
            // deals the damage once through its controller and is destroyed.
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/" + kind[7..]) ?? throw new CommandException($"There is no hazard {kind[7..]}.");
            var hazard = Object.Instantiate(prefab, victim.corePosition, Quaternion.identity);
            hazard.GetComponent<ProjectileController>().owner = attacker ? attacker.gameObject : null;
            hazard.GetComponent<ProjectileController>().DealDamage(victim.healthComponent, damage);
            Object.Destroy(hazard);
        }
        else if (kind == "" || Is(kind, "voiddeath"))
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage, attacker = attacker ? attacker.gameObject : null, inflictor = attacker ? attacker.gameObject : null,
                damageType = kind == "" ? DamageType.Generic : DamageType.VoidDeath
            });
        else throw new CommandException($"Unknown kind of hit {kind}.");
        // Health is printed with at most one decimal, so 97.25 shows as 97.3.
        Console.WriteLine($"{args[1]} takes the hit: health {before:0.#} -> {victim.healthComponent.health:0.#}" + (victim.healthComponent.alive ? "." : ", and dies."));
        Frame();
    }

    private void Kill(string victimName, string attackerName)
    {
        var victim = Body(victimName);
        var attacker = attackerName == null ? null : Body(attackerName);
        // Ten times the combined health plus one, with armor bypassed; for 150 combined health
        // that is 1501 damage. The reply still checks whether the victim survived.
        victim.healthComponent.TakeDamage(new DamageInfo
        {
            damage = victim.healthComponent.combinedHealth * 10f + 1f, attacker = attacker ? attacker.gameObject : null,
            inflictor = attacker ? attacker.gameObject : null, damageType = DamageType.BypassArmor
        });
        Console.WriteLine(victim.healthComponent.alive ? $"{victimName} survives with {victim.healthComponent.health:0.#} health." : $"{victimName} dies.");
        Frame();
    }

    private void Suicide(string victimName, bool voidDeath)
    {
        var victim = Body(victimName);
        // Neither a killer nor an inflictor is given; the damage type is VoidDeath or Generic
        // according to the second word.
        victim.healthComponent.Suicide(null, null, voidDeath ? DamageType.VoidDeath : DamageType.Generic);
        Console.WriteLine(victim.healthComponent.alive ? $"{victimName} lives on." : $"{victimName} dies.");
        Frame();
    }

    private void Infest(string victimName)
    {
        var victim = Body(victimName);
        // Summons a void infestor on the void team one unit beside the victim.
        var infestor = new MasterSummon
        {
            masterPrefab = MasterCatalog.FindMasterPrefab("VoidInfestorMaster"), position = victim.corePosition + new Vector3(1f, 0f, 0f),
            rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Void
        }.Perform();
        // The infestor's state machine is sent into the Infest state aimed at the victim; the
        // state's infested flag tells after the frame whether it took hold.
        var attack = new Infest { target = victim };
        infestor.GetBody().GetComponent<EntityStateMachine>().SetNextState(attack);
        Frame();
        // Checked after the frame, because the state only runs during the frame.
        Console.WriteLine(attack.infested ? $"{victimName} is infested and joins team {victim.master.teamIndex}." : $"The infestation of {victimName} fails.");
    }

    private void Skill(string who)
    {
        var body = Body(who);
        // UseSpecial returning false means the body has no special skill to use.
        if (!body.UseSpecial()) throw new CommandException($"{who} has no special skill.");
        Console.WriteLine($"{who} uses its special.");
        Frame();
        // When the body's state machine is in the clay boss Recover state, the bodies it tethered
        // are listed.
        if (body.GetComponent<EntityStateMachine>().state is Recover recover)
            Console.WriteLine("Tethered: " + (recover.tetheredBodies.Count == 0 ? "nobody" : string.Join(", ", recover.tetheredBodies.Select(NameOf))) + ".");
        // Each sun owned by this body lists the targets it last burned.
        foreach (var sun in Object.FindObjectsOfType<GrandParentSunController>().Where(s => s.GetComponent<GenericOwnership>().ownerObject == body.gameObject))
            Console.WriteLine("The sun burns: " + (sun.lastTargets.Count == 0 ? "nobody" : string.Join(", ", sun.lastTargets.Select(h => NameOf(h.healthComponent.body)))) + ".");
    }

    private void Bump(string who, string other)
    {
        var body = Body(who);
        var target = Body(other);
        // MoveInto returning true means the body was blocked by the other one.
        Console.WriteLine(body.characterMotor.MoveInto(target) ? $"{who} is blocked by {other}." : $"{who} passes through {other}.");
    }

    private void Move(string[] args)
    {
        var body = Body(args[0]);
        // All three coordinates are parsed before the body moves, so a bad number leaves it where
        // it was.
        body.transform.position = new Vector3(Float(args[1]), Float(args[2]), Float(args[3]));
        Console.WriteLine($"{args[0]} stands at {body.transform.position}.");
        Frame();
    }

    /// <summary>
    /// Every setting the plug-in registered with the options menu under its id.
    /// </summary>
    private static IEnumerable<RiskOfOptions.Options.BaseOption> Options => ModSettingsManager.GetOptions(Plugin.Id);

    private void Set(string section, string key, string value)
    {
        // Category and name must match exactly, including case.
        var option = Options.FirstOrDefault(o => o.Category == section && o.Name == key) ?? throw new CommandException($"There is no setting {section} / {key}.");
        var entry = option.ConfigEntry;
        object parsed;
        // The options menu offers a choice setting only its values' names.
        try { parsed = entry.SettingType.IsEnum && !Enum.GetNames(entry.SettingType).Any(name => Is(name, value)) ? throw new FormatException() : TomlTypeConverter.ConvertToValue(value, entry.SettingType); }
        catch (Exception) { throw new CommandException($"{value} is not a value of {section} / {key}."); }
        // The parsed value is set on the config entry, and the reply reads back its serialized
        // form.
        entry.BoxedValue = parsed;
        Console.WriteLine($"{section} / {key} = {entry.GetSerializedValue()}");
        // The frame lets the game run with the new value before the command returns.
        Frame();
    }

    private void Menu()
    {
        // Reuses an existing options panel or builds a bare one; either way it is kept across
        // scene loads.
        var panel = Object.FindObjectOfType<ModOptionPanelController>() ?? new GameObject("ModOptionsPanel", typeof(RectTransform), typeof(ModOptionPanelController)).GetComponent<ModOptionPanelController>();
        Object.DontDestroyOnLoad(panel.gameObject);
        panel.Open(Plugin.Id);
        // One frame so the opened panel fills its rows before they are read.
        Engine.RunFrame();
        Console.WriteLine(panel.modDescriptionLabel.text);
        foreach (Transform child in panel.optionsContainer)
        {
            // Rows that are switched off are skipped.
            if (!child.gameObject.activeSelf) continue;
            // Rows with a setting print name, value and indented description, with (greyed) when
            // the control can't be used; any other child is printed as a heading.
            if (child.GetComponent<ModSetting>() is ModSetting row)
                Console.WriteLine($"  {row.nameLabel.text}: {row.valueLabel.text}{(row.GetComponent<Selectable>().interactable ? "" : " (greyed)")}\n      {row.descriptionLabel.text.Replace("\n", "\n      ")}");
            else Console.WriteLine("== " + child.GetComponent<TextMeshProUGUI>().text + " ==");
        }
    }

    private static void SetLanguage(string language)
    {
        // SetCurrentLanguage returns false for an unknown language, which is reported as an error.
        if (!RoR2.Language.SetCurrentLanguage(language)) throw new CommandException($"There is no language {language}.");
        Console.WriteLine("Language: " + RoR2.Language.currentLanguageName);
    }

    private void Load(string path)
    {
        // A missing file is reported before anything is read.
        if (!File.Exists(path)) throw new CommandException($"There is no file {path}.");
        // The file is read before the running run ends, so a file that is not a save leaves it going.
        try { if (JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true })?.runData == null) throw new JsonException(); }
        catch (JsonException) { throw new CommandException($"{path} is not a save."); }
        // Only a valid save reaches this point, where the running run ends and all names are
        // forgotten.
        if (Run.instance) Run.instance.EndRun();
        objects.Clear();
        names.Clear();
        counters.Clear();
        // Loading goes through ProperSave's Loading, and the loop below waits while IsLoading
        // stays true.
        Loading.Load(path);
        // Runs at most 100 frames while loading lasts, then carries on whether or not it has
        // finished.
        for (int frame = 0; frame < 100 && Loading.IsLoading; frame++) Engine.RunFrame();
        // The first second of play after the loading screen.
        Engine.RunFor(1f);
        // Names every master of the loaded run, players first in network id order, without
        // announcing them.
        NameNewMasters();
        Console.WriteLine($"Loaded {path}: stage {Run.instance.stageClearCount + 1}, {SceneCatalog.GetSceneDefForCurrentScene().cachedName}.");
        // Reports each devoted companion that came back with the save, its body and its owner.
        foreach (var pet in Companions()) Console.WriteLine($"{NameOf(pet)} is back: {NameOf(pet.GetBody()?.gameObject)}, owner {NameOf(pet.minionOwnership.ownerMaster)}.");
    }

    /// <summary>
    /// Any master with a devoted lemurian controller, in network id order, whatever its team.
    /// </summary>
    private static IEnumerable<CharacterMaster> Companions() => Object.FindObjectsOfType<CharacterMaster>()
        .Where(m => m.GetComponent<DevotedLemurianController>()).OrderBy(m => m.netId.Value);

    // Views --------------------------------------------------------------------------------------

    private static string Items(Inventory inventory) => inventory.itemAcquisitionOrder.Count == 0 ? "none" : string.Join(", ",
        inventory.itemAcquisitionOrder.Select(index => $"{ItemName(index)} ×{inventory.GetItemCountPermanent(index)}"
            + (inventory.GetItemCountTemporary(index) > 0 ? $" (+{inventory.GetItemCountTemporary(index)} temporary)" : "")));

    /// <summary>
    /// Includes inactive renderers; each one is marked shown or hidden by its own visibility.
    /// </summary>
    private static string Rendering(GameObject obj) => string.Join(", ", obj.GetComponentsInChildren<Renderer>(true)
        .Select(r => $"{Plain(r.gameObject)} {(r.isVisible ? "shown" : "hidden")}"));

    private void Show()
    {
        // Unlike other commands, show without a run prints the message instead of failing.
        if (!Run.instance) { Console.WriteLine("No run is going."); return; }
        // Announces first so new masters get names before they are listed.
        Announce();
        var stage = SceneCatalog.GetSceneDefForCurrentScene();
        var team = TeamManager.instance;
        Console.WriteLine($"Stage {Run.instance.stageClearCount + 1}: {stage.cachedName}; player team level {team.GetTeamLevel(TeamIndex.Player)} ({team.GetTeamExperience(TeamIndex.Player)} xp).");
        // The first controller by network id is shown as the pool; any further ones are listed
        // under their summoner.
        var controllers = Object.FindObjectsOfType<DevotionInventoryController>().OrderBy(c => c.netId.Value).ToArray();
        if (controllers.Length > 0)
        {
            Console.WriteLine("Pool: " + Items(controllers[0].GetComponent<Inventory>()));
            foreach (var controller in controllers.Skip(1))
                Console.WriteLine($"  controller of {NameOf(controller.SummonerMaster)}: " + Items(controller.GetComponent<Inventory>()));
        }
        else Console.WriteLine("Pool: none");
        foreach (var master in Companions()) ShowCompanion(master);
        foreach (var player in PlayerCharacterMasterController.instances)
        {
            var body = player.master.GetBody();
            Console.WriteLine($"{NameOf(player.master)}: {(body ? $"{Plain(body.gameObject)} health {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#} at {body.transform.position}" : "no body")}; "
                + $"${player.master.money}; items: {Items(player.master.inventory)}" + (body ? Auras(body) : ""));
        }
        // Every other master, excluding players and devoted companions, with its team and owner.
        foreach (var master in Object.FindObjectsOfType<CharacterMaster>().Where(m => !m.playerCharacterMasterController && !m.GetComponent<DevotedLemurianController>()).OrderBy(m => m.netId.Value))
        {
            var body = master.GetBody();
            Console.WriteLine($"{NameOf(master)}: {(body ? Plain(body.gameObject) + $" health {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#} at {body.transform.position}" : "no body")}, team {master.teamIndex}"
                + (master.minionOwnership.ownerMaster ? $", owner {NameOf(master.minionOwnership.ownerMaster)}" : "") + (body ? Buffs(body) + Auras(body) : ""));
        }
        foreach (var pickup in Object.FindObjectsOfType<GenericPickupController>())
            Console.WriteLine($"Ground: {ItemName(PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None)} at {pickup.transform.position} ({Rendering(pickup.gameObject)})");
        foreach (var money in Object.FindObjectsOfType<MoneyPickup>()) Console.WriteLine($"Ground: money pack at {money.transform.position} ({Rendering(money.gameObject)})");
        foreach (var effect in Object.FindObjectsOfType<EffectComponent>()) Console.WriteLine($"Effect: {Plain(effect.gameObject)} ({Rendering(effect.gameObject)})");
        // Named objects that are interactable, each with its shop item and the main texture of its
        // first renderer's first material.
        var open = objects.Where(pair => pair.Value && pair.Value.GetComponent<IInteractable>() != null).Select(pair => pair.Key + Describe(pair.Value)
            + $" [{pair.Value.GetComponentInChildren<Renderer>(true)?.sharedMaterials.FirstOrDefault()?.GetTexture(Shader.PropertyToID("_MainTex"))?.name}]").ToArray();
        Console.WriteLine("Interactables: " + (open.Length == 0 ? "none" : string.Join(", ", open)));
    }

    private void ShowCompanion(CharacterMaster master)
    {
        var devoted = master.GetComponent<DevotedLemurianController>();
        var body = master.GetBody();
        var ai = master.GetComponent<BaseAI>();
        var text = new StringBuilder($"{NameOf(master)} (owner {NameOf(master.minionOwnership.ownerMaster)}, team {master.teamIndex}): ");
        text.Append(body ? $"{Plain(body.gameObject)} level {devoted.DevotedEvolutionLevel} health {body.healthComponent.health:0.#}/{body.healthComponent.fullHealth:0.#} at {body.transform.position}"
            : $"no body, level {devoted.DevotedEvolutionLevel}" + (master.IsExtraLifePendingServer() ? ", reviving" : ""));
        text.Append($"\n    items: {Items(master.inventory)}\n    equipment: {EquipmentCatalog.GetEquipmentDef(master.inventory.currentEquipmentIndex)?.name ?? "none"}");
        if (body)
        {
            text.Append(Buffs(body)).Append(Auras(body));
            var emitters = body.GetComponentsInChildren<AkGameObj>(true);
            // One volume for every pair of a sound emitter on the body and a default listener.
            text.Append("\n    volume: " + string.Join(", ", emitters.SelectMany(emitter => AkAudioListener.DefaultListeners.ListenerList
                .Select(listener => $"{Plain(emitter.gameObject)}→{listener.name} {AkSoundEngine.GetGameObjectOutputBusVolume(emitter.gameObject, listener.gameObject):0.##}"))));
        }
        // Shows the AI leader's host name, or nobody when the leader has no object, and the names
        // of its skill drivers.
        if (ai) text.Append($"\n    AI leader: {NameOf(ai.leader.gameObject ? ai.leader.gameObject.GetComponent<CharacterBody>() : null)}; drivers: {string.Join(", ", ai.skillDrivers.Where(d => d).Select(d => d.customName))}");
        Console.WriteLine(text);
    }

    private static string Buffs(CharacterBody body)
    {
        // A buff shows a count only with more than one stack, so three stacks print as ×3.
        var buffs = body.ActiveBuffs.Select(b => BuffCatalog.GetBuffDef(b).name + (body.GetBuffCount(b) > 1 ? "×" + body.GetBuffCount(b) : "")).ToArray();
        return "\n    buffs: " + (buffs.Length == 0 ? "none" : string.Join(", ", buffs));
    }

    private static string Auras(CharacterBody body)
    {
        // Body attachments and fire auras, including inactive ones, each listed with its
        // renderers.
        var auras = body.GetComponentsInChildren<NetworkedBodyAttachment>(true).Select(a => a.gameObject)
            .Concat(body.GetComponentsInChildren<FireAuraController>(true).Select(a => a.gameObject)).ToArray();
        return auras.Length == 0 ? "" : "\n    auras: " + string.Join("; ", auras.Select(a => $"{Plain(a)} ({Rendering(a)})"));
    }

    private void Scoreboard()
    {
        RunGoing();
        // Like the game's HUD, the run keeps one scoreboard, shown while the command runs.
        if (!scoreboard)
        {
            // Built once per run and kept across scene loads; the destroy hook in the constructor
            // clears it when the run ends.
            scoreboard = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/UI/ScoreboardPanel"));
            Object.DontDestroyOnLoad(scoreboard);
        }
        scoreboard.SetActive(true);
        // A row switched on during the first frame starts, and counts, in the second.
        Engine.RunFrame();
        Engine.RunFrame();
        // Each active row gives the player's name, class icon, item count and, when shown, money.
        foreach (Transform row in scoreboard.GetComponent<ScoreboardController>().container)
        {
            if (!row.gameObject.activeSelf) continue;
            var strip = row.GetComponent<ScoreboardStrip>();
            Console.WriteLine($"{strip.nameLabel.text}: icon {(strip.classIcon.texture ? strip.classIcon.texture.name : "none")}, items {strip.itemCountText.text}"
                + (strip.moneyText.gameObject.activeSelf ? $", {strip.moneyText.text}" : ""));
        }
        // Hidden again, so it is only active while the command runs.
        scoreboard.SetActive(false);
    }

    private void End()
    {
        // EndRun returns the run report that the end panel displays.
        var report = Run.instance.EndRun();
        // Counters are kept; the next run or load command resets them.
        objects.Clear();
        names.Clear();
        // The panel opens on the first player's page.
        var panel = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/UI/GameEndReportPanel")).GetComponent<GameEndReportPanelController>();
        panel.SetDisplayData(new GameEndReportPanelController.DisplayData { runReport = report, playerIndex = 0 });
        Engine.RunFrame();
        PrintReport(panel);
        // Every other page in turn, then back to the first.
        int pages = panel.playerNavigationController.buttonAllocator.elements.Count;
        // With 3 pages this shows pages 1 and 2, then 3 % 3 = 0 returns to the first; with one
        // page the loop doesn't run.
        for (int page = 1; pages > 1 && page <= pages; page++)
        {
            panel.playerNavigationController.SubmitPageChange(page % pages);
            Engine.RunFrame();
            PrintReport(panel);
        }
        Object.Destroy(panel.gameObject);
        // Destroys the panel at once instead of at the end of the frame.
        Engine.FlushDestroyed();
    }

    private static void PrintReport(GameEndReportPanelController panel)
    {
        var buttons = panel.playerNavigationController.buttonAllocator.elements;
        // The page whose button holds the selected-player effect; when none does, FindIndex gives
        // -1 and the page prints as 0.
        int selected = buttons.ToList().FindIndex(b => panel.selectedPlayerEffectRoot.transform.parent == b.transform);
        Console.WriteLine($"Report page {selected + 1} of {buttons.Count}: {panel.playerBodyLabel.text} {panel.playerUsernameLabel.text} (portrait {(panel.playerBodyPortraitImage.texture ? panel.playerBodyPortraitImage.texture.name : "none")})");
        Console.WriteLine("  pages: " + string.Join(", ", buttons.Select(b => $"{b.GetComponent<TooltipProvider>().titleText} ({(b.GetComponentInChildren<RawImage>().texture ? b.GetComponentInChildren<RawImage>().texture.name : "none")})")));
        foreach (Transform strip in panel.statContentArea)
            Console.WriteLine("  " + strip.Find("StatNameLabel").GetComponent<TextMeshProUGUI>().text);
        // Each item the report shows, with its stack count.
        Console.WriteLine("  items: " + (panel.itemInventoryDisplay.shownItems.Length == 0 ? "none" : string.Join(", ", panel.itemInventoryDisplay.shownItems.Select(i => $"{ItemName(i.item)} ×{i.stacks}"))));
    }
}
