// Stand-in for the CommonShit library's compatibility names: the internal names of restricted items.
namespace CommonShit.Compat
{
    public static class Names
    {
        /// <summary>The game's own Shattering Justice; a modded Hallowed item shares its display name only.</summary>
        public const string ShatteringJustice = "ArmorReductionOnHit";
        public const string AqueductAegis = "AqueductAegis";
    }
}
