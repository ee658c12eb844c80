// Stand-in for the core mod's ZENRIRIXCore.Modules.Objectives.MoonAssignments: the moon a contract assigns,
// looked up by the game's level id. No contract module runs beside this replacement, so no moon is assigned.
namespace ZENRIRIXCore.Modules.Objectives
{
    public sealed class MoonAssignment
    {
        public string DisplayName { get; }
    }

    public static class MoonAssignments
    {
        public static bool TryGetByLevelId(int levelId, out MoonAssignment assignment)
        {
            assignment = null;
            return false;
        }
    }
}
