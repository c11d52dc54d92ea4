using RoR2;
using UnityEngine;

namespace MelraBex;

/// <summary>
/// The Void Fields bring in the players' bodies only. A companion left without its body there gets
/// it back beside its living owner, or beside the nearest living player.
/// </summary>
internal static class VoidFields
{
    internal static bool IsCurrentStage => SceneCatalog.GetSceneDefForCurrentScene() is SceneDef scene && scene && scene.cachedName == "arena";

    /// <summary>
    /// Only a registered companion without a body is restored: retired and reviving ones are left
    /// alone. Returns the new body, or null when none was made.
    /// </summary>
    internal static CharacterBody? RestorePet(DevotedLemurianController minion, CharacterMaster master, CharacterBody[] players)
    {
        if (players.Length == 0 || PetRegistry.State(master) != PetState.WithoutBody) return null;
        CharacterMaster? owner = master.minionOwnership.ownerMaster;
        CharacterBody? target = owner && owner.GetBody() is { healthComponent: { alive: true } } ownerBody ? ownerBody
            : Followers.NearestPlayer(players, master.transform.position);
        return master.Respawn(target!.corePosition + new Vector3(2f, 0f, 2f), Quaternion.identity);
    }
}
