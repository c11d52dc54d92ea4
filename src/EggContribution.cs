/*
 * Mutable record of one item's stacks, boss count, award time, owner and state flags.
 */
namespace MelraBex;

public sealed class EggContribution {
    public string Item;
    public int Stacks;
    public int Bosses;
    public long LastAward;
    public string PetId;
    public string OwnerId;
    public bool Unassigned;
    public bool Printed;
    public bool Converted;
}
