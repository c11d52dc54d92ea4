/*
 * Checks how companions behave once hatched: following and teleporting to a leader; protection
 * from void deaths, infestation, ground hazards and attacker-less orbs; Gup splitting; and
 * collision with players. It also covers the IsDevoted, IsAlliedMob and IsGroundHazard checks.
 * Hatch builds a command list for Run, giving p1 one Syringe per egg, choosing option 0 at each,
 * then spawning e1; Near, Alive and Collider read the live session.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static MelraBex.Followers;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class FollowerTests
{
    /// <summary>A two-player run: p1 hatches pet1..petN, then the monster e1 spawns.</summary>
    private static string[] Hatch(int pets, params string[] then) => new[] { "run 2 seed=7", $"give p1 Syringe {pets}" }
        .Concat(Enumerable.Range(1, pets).SelectMany(i => new[] { $"use p1 egg{i}", "choose p1 0" })).Append("spawn e1 LemurianBody").Concat(then).ToArray();

    private static bool Near(string who, string other, float meters) => (Body(who).corePosition - Body(other).corePosition).magnitude <= meters;
    /// <summary>
    /// The name must exist in the session and its body must be a live CharacterBody; a missing body
    /// fails the pattern and reads as dead.
    /// </summary>
    private static bool Alive(string who) => Session[who] && Body(who) is CharacterBody body && body.healthComponent.alive;
    private static Collider Collider(string who) => Body(who).GetComponent<Collider>();

    [Fact]
    public void CompanionsTeleportToTheirLeaderAndComeBackOnTheVoidFields()
    {
        Run(Hatch(1, "give p2 Syringe", "use p2 egg2", "choose p2 0", "move p1 500 0 0", "tick 2"));
        Assert.True(Near("pet1", "p1", 20f));
        Assert.Equal(Body("p1").gameObject, Get<BaseAI>("pet1").leader.gameObject);
        var spot = Body("pet1").corePosition;
        // With the threshold at 500, p1 moving to x=300 leaves pet1, still near x=500, about 200 m
        // away, so it stays put.
        Then("set Companions \"Teleport distance\" 500", "move p1 300 0 0", "tick 2");
        Assert.Equal(spot, Body("pet1").corePosition);
        // After p1 dies, p2 at x=-300 leads pet1, about 800 m away and past the 500 m threshold,
        // so pet1 teleports to it.
        Then("move p2 -300 0 0", "kill p1", "tick 2");
        Assert.Equal(Body("p2").gameObject, Get<BaseAI>("pet1").leader.gameObject);
        Assert.True(Near("pet1", "p2", 20f));
        // The arena loads without a frame, so no follower tick has restored them yet.
        RoR2.Run.instance.AdvanceStage(SceneCatalog.FindSceneDef("arena"));
        Assert.False(Body("pet1") || Body("pet2"));
        Then("tick 2");
        Assert.True(Near("pet1", "p1", 3f) && Near("pet2", "p2", 3f));
    }

    [Fact]
    public void ProtectionsSpareCompanionsButNeverPlayers()
    {
        string output = Run(Hatch(4, "hit e1 p2 1000 voiddeath", "hit e1 pet1 1000 voiddeath", "suicide pet1 voiddeath",
            "infest pet1", "hit e1 pet1 100000 hazard:MolotovProjectileDotZone", "hit none pet1 100000 orb", "hit e1 pet2 100000"));
        // A void death hit leaves pet1 untouched at 160 health, while the same hit kills the
        // player p2.
        Assert.Contains("pet1 takes the hit: health 160 -> 160.\npet1 lives on.\n", output);
        // The hazard hit and the attacker-less orb hit of 100000 each stop at 1 health instead of
        // killing; the plain hit on pet2 still kills.
        Assert.Contains("The infestation of pet1 fails.\npet1 takes the hit: health 160 -> 1.\npet1 takes the hit: health 1 -> 1.\n", output);
        Assert.False(Alive("pet2") || Alive("p2"));
        Then("set Companions \"Void death protection\" false", "set Companions \"Infestation protection\" false", "set Companions \"Ground hazard protection\" false");
        Assert.Contains("pet1 is infested and joins team Void.", Then("infest pet1"));
        Then("hit e1 pet3 1000 voiddeath", "hit e1 pet4 100000 hazard:MolotovProjectileDotZone");
        Assert.False(Alive("pet3") || Alive("pet4"));
    }

    [Fact]
    public void OnlyAHostileGupSplits()
    {
        Run("set Companions \"Companion species\" Gup", "run 1 seed=7 dlc=DLC1", "give p1 Syringe", "use p1 egg1", "choose p1 0", "boss", "boss", "boss");
        Assert.Equal("GupBody(Clone)", Body("pet1").name);
        // The companion Gup dies without splitting; only the hostile one splits into two
        // Monster-team Geeps.
        Assert.DoesNotContain("appears", Then("kill pet1"));
        Assert.Contains("m1 appears: Geep (GeepBody), team Monster.\nm2 appears: Geep (GeepBody), team Monster.", Then("spawn e1 GupBody", "kill e1"));
    }

    [Fact]
    public void PlayersPassThroughAlliesAndTheOptionGivesBackOnlyThePairsItIgnored()
    {
        Assert.Contains("p1 passes through pet1.\npet1 passes through p1.\np1 is blocked by e1.\n", Run(Hatch(2, "bump p1 pet1", "bump pet1 p1", "bump p1 e1")));
        Then("set Companions \"Disable ally collision\" false", "tick 1");
        Assert.Equal("p1 is blocked by pet1.\np1 is blocked by e1.\n", Then("bump p1 pet1", "bump p1 e1"));
        Collider player = Collider("p1"), theirs = Collider("pet1"), ours = Collider("pet2");
        // This pair is ignored by hand before the option is turned back on, so turning the option
        // off again must not undo it.
        Physics.IgnoreCollision(player, theirs);
        Then("set Companions \"Disable ally collision\" true", "tick 1");
        Assert.True(Physics.GetIgnoreCollision(player, ours));
        Then("set Companions \"Disable ally collision\" false", "tick 1");
        Assert.Equal((false, true), (Physics.GetIgnoreCollision(player, ours), Physics.GetIgnoreCollision(player, theirs)));
        // Physics keeps ignored pairs in a static set, so the hand-made pair is removed before it
        // reaches later tests.
        Physics.IgnoreCollision(player, theirs, false);
    }

    [Fact]
    public void OnlyRegisteredPlayerTeamCompanionsAreDevotedAndAnyNonPlayerAllyIsAnAlliedMob()
    {
        Run(Hatch(1));
        CharacterBody Summon(string master) =>
            new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab(master), teamIndexOverride = TeamIndex.Player }.Perform().GetBody();
        CharacterBody pet = Body("pet1"), player = Body("p1"), monster = Body("e1"), ally = Summon("LemurianMaster"), stray = Summon("DevotedLemurianMaster");
        // Only the egg-hatched pet is devoted; the summoned Lemurian and the DevotedLemurianMaster
        // summoned without an egg are not, and null gives false.
        Assert.Equal(new[] { true, false, false, false, false, false }, new[] { pet, ally, player, monster, stray, null }.Select(IsDevoted));
        Assert.Equal(new[] { true, true, false, false }, new[] { pet, ally, player, monster }.Select(IsAlliedMob));
        Assert.Equal((true, false), (IsAlliedMob(player, pet), IsAlliedMob(monster, pet)));
        // Off the server the results flip: the unregistered stray counts as devoted and the ally
        // does not; finally restores the server flag for later tests.
        NetworkServer.active = false;
        try { Assert.Equal((true, false), (IsDevoted(stray), IsDevoted(ally))); }
        finally { NetworkServer.active = true; }
    }

    [Fact]
    public void GroundHazardsAreTrailsTheTwoOverlapProjectilesAndListedDotZones()
    {
        Run();
        GameObject Prefab(string name) => LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/" + name);
        GameObject[] made = { Object.Instantiate(Prefab("SporeSpitDotZone")), new("FireTornado", typeof(ProjectileDotZone)), new("GoopPuddle"),
            new("AcidPool", typeof(ProjectileDotZone)) };
        var sources = new[] { Prefab("FireTrail"), Prefab("FireTornado"), Prefab("TankerIgniteDoTProjectile"), Prefab("CommandoGrenadeProjectile"), null };
        // The loaded FireTrail, FireTornado and TankerIgniteDoTProjectile prefabs and a
        // SporeSpitDotZone copy count. A grenade, null, a new object named FireTornado or AcidPool
        // with a ProjectileDotZone, and GoopPuddle without one do not, so the name alone doesn't
        // decide.
        Assert.Equal(new[] { true, true, true, false, false, true, false, false, false }, sources.Concat(made).Select(GroundProtection.IsGroundHazard));
        foreach (var obj in made) Object.Destroy(obj);
    }

    [Fact]
    public void OnlyAnAttackerlessGenericOrbMarksItsTargetAndNestedOrbsRestoreTheMark()
    {
        // pet3 takes an orb hit first and then a plain 100000 hit that kills it, so an orb's mark
        // does not outlast its hit.
        Run(Hatch(4, "hit none pet3 10 orb", "hit none pet3 100000"));
        void Orb(string target, float damage, GameObject attacker = null, DamageOrb.DamageOrbType type = default) =>
            new DamageOrb { target = Body(target).mainHurtBox, damageValue = damage, attacker = attacker, damageOrbType = type }.OnArrival();
        // While an orb's hit lands, its target takes an attacker-less blow; on pet4 a nested orb reaches p1 first.
        void Blow(DamageReport report)
        {
            // Only the 1-damage orb hits trigger the blow; the nested orb deals 2 and the blow
            // itself 100000, so Blow never recurses.
            if (report.damageInfo.damage != 1f) return;
            if (report.victim.body == Body("pet4")) Orb("p1", 2f);
            report.victim.TakeDamage(new DamageInfo { damage = 100000f });
        }
        GlobalEventManager.onServerDamageDealt += Blow;
        // pet1's orb has an attacker and pet2's is a ClayGooOrb, so both die to the blow; only
        // pet4's attacker-less generic orb spares it, even after the nested orb to p1 lands first.
        // The handler is removed in finally so the static event doesn't reach later tests.
        try { Orb("pet1", 1f, Body("e1").gameObject); Orb("pet2", 1f, null, DamageOrb.DamageOrbType.ClayGooOrb); Orb("pet4", 1f); }
        finally { GlobalEventManager.onServerDamageDealt -= Blow; }
        Assert.Equal(new[] { false, false, false, true }, new[] { "pet1", "pet2", "pet3", "pet4" }.Select(Alive));
    }
}
