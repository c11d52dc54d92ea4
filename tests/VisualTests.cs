/*
 * Checks the Visual effects settings in a live session: hiding allied item effects, scaling
 * companion sound volume and hiding ground clutter left by kills, then restoring each one.
 * Commands go through the shared host, and results are read from renderer visibility, Wwise output
 * bus volumes and the text of the show command. HideAndRestore covers the restore edge cases for
 * any holder whose hiding is done by a Behaviour T.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static MelraBex.Tests.Host;

namespace MelraBex.Tests;

public class VisualTests
{
    /// <summary>
    /// The value is formatted with its default ToString, so true is sent as True.
    /// </summary>
    private static string Set(string key, object value) => $"set \"Visual effects\" \"{key}\" {value}";
    private static Renderer Aura(string who) => Body(who).GetComponentInChildren<NetworkedBodyAttachment>().GetComponentInChildren<Renderer>();

    /// <summary>Every output bus volume from WHO's emitters to each default listener.</summary>
    private static float[] Volumes(string who) => Body(who).GetComponentsInChildren<AkGameObj>(true).SelectMany(emitter =>
        AkAudioListener.DefaultListeners.ListenerList.Select(listener => AkSoundEngine.GetGameObjectOutputBusVolume(emitter.gameObject, listener.gameObject))).ToArray();

    [Fact]
    public void AlliedAurasGroundClutterAndCompanionVolumeFollowTheirSettings()
    {
        // pet1 hatches from egg1, and both it and p1 get an Icicle, so the player's own effect
        // serves as the control that must stay visible.
        Run("run 1 seed=7", "give p1 Syringe", "use p1 egg1", "choose p1 0", "give pet1 Icicle", "give p1 Icicle", "spawn e1 LemurianBody");
        Assert.True(Aura("pet1").isVisible);
        Then(Set("Hide allied item effects", true));
        // Only the allied pet's effect hides; the player's own effect stays visible.
        Assert.Equal((false, true), (Aura("pet1").isVisible, Aura("p1").isVisible));
        Then(Set("Hide allied item effects", false));
        Assert.True(Aura("pet1").isVisible);

        // A second listener makes each emitter report one volume per listener, so the setting must
        // reach every listener and not only the first.
        var listener = new GameObject("Second listener", typeof(AkAudioListener));
        // tick 1 lets the change apply before it is read; 30 becomes 0.3 on every emitter–listener
        // pair.
        Then(Set("Lemurian volume", 30), "tick 1");
        Assert.Equal(new[] { 0.3f, 0.3f, 0.3f, 0.3f }, Volumes("pet1"));
        // The player's emitters stay at full volume.
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Volumes("p1"));
        Then(Set("Lemurian volume", 100), "tick 1");
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Volumes("pet1"));
        // Removed again so the extra listener does not outlive this check.
        Object.Destroy(listener);

        // With items after death set to RemoveContribution, killing e1 and pet1 leaves money and
        // item pickups, and show reports which parts are hidden.
        string shown = Then("set Items \"Items after death\" RemoveContribution", Set("Hide ground clutter", true), "kill e1 p1", "kill pet1", "show");
        Assert.Contains("(mdlMoneyPack hidden, MoneyPackGlow hidden)", shown);
        Assert.Contains("Effect: CoinEmitter (CoinEmitter hidden)", shown);
        // A dropped item stays shown while its particles are hidden.
        Assert.Contains("(ItemIndex.ScrapWhite shown, PickupParticles hidden)", shown);
        // Turning the setting off restores every hidden part.
        Assert.DoesNotContain("hidden", Then(Set("Hide ground clutter", false), "show"));
    }

    /// <summary>Hides and restores HOLDER's renderers through SETTING: one forced off elsewhere, one destroyed meanwhile.</summary>
    private static void HideAndRestore<T>(Component holder, string setting) where T : Behaviour
    {
        // The holder's own renderer, plus two added children: one already forced off by other
        // code, and one destroyed while hidden.
        var own = holder.GetComponentInChildren<Renderer>();
        Renderer Child(string name)
        {
            var child = new GameObject(name, typeof(MeshRenderer));
            child.transform.SetParent(holder.transform, false);
            return child.GetComponent<Renderer>();
        }
        Renderer elsewhere = Child("Elsewhere"), doomed = Child("Doomed");
        // Forced off before hiding, so restoring must leave it off.
        elsewhere.forceRenderingOff = true;
        Then(Set(setting, true));
        Assert.False(own.isVisible || doomed.isVisible);
        Object.Destroy(doomed.gameObject);
        // Carries out the pending destroy so doomed is really gone before restoring.
        Engine.FlushDestroyed();
        Then(Set(setting, false));
        // Restore turns back on only what it hid and what still exists: elsewhere stays off, and
        // doomed is left as it was.
        Assert.Equal((true, true, true), (own.isVisible, elsewhere.forceRenderingOff, doomed.forceRenderingOff));
        Then(Set(setting, true));
        // Disabling the hiding behaviour while the setting is on also restores the holder's
        // renderers.
        holder.GetComponent<T>().enabled = false;
        Assert.Equal((true, true), (own.isVisible, elsewhere.forceRenderingOff));
    }

    [Fact]
    public void RestoringLeavesRenderersForcedOffElsewhereAndSkipsDestroyedOnes()
    {
        // Killing e1 leaves a money pickup for the ground clutter case.
        Run("run 1 seed=7", "give p1 Syringe", "use p1 egg1", "choose p1 0", "spawn e1 LemurianBody", "kill e1 p1");
        var inventory = Master("pet1").inventory;
        // The fire elite equipment gives pet1 a fire aura, and tick 0.02 lets it appear.
        inventory.SetEquipmentIndex(EquipmentCatalog.FindEquipmentIndex("EliteFireEquipment"), inventory.activeEquipmentLocation);
        Then("tick 0.02");
        HideAndRestore<AuraVisibility>(Body("pet1").GetComponentInChildren<FireAuraController>(), "Hide allied item effects");
        HideAndRestore<VisualEffects>(Object.FindObjectOfType<MoneyPickup>(), "Hide ground clutter");
        // Restoring around a destroyed renderer logs no engine errors.
        Assert.Empty(Engine.Errors);
    }
}
