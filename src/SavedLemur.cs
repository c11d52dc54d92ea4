/*
 * Mutable saved state for one pet: identity, lifetime counters, applied item counts, its original
 * contribution, and contribution and aspect lists that start empty.
 */
using System.Collections.Generic;

namespace MelraBex;

public sealed class SavedLemur {
    public string PetId;
    public string OwnerId;
    public bool LifeObserved;
    public double AliveSeconds;
    public int StagesSurvived;
    public Dictionary<string, int> AppliedItems;
    public int SpentOriginal;
    public bool Retired;
    public EggContribution Original;
    public string NativeAspect;
    public List<EggContribution> Contributions = new();
    public List<string> Aspects = new();
}
