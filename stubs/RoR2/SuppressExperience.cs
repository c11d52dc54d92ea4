// Stand-in for the host's experience switch: while it is set, no team gains experience.
namespace RoR2
{
    public static class SuppressExperience
    {
        public static bool suppressExperience;
    }
}
