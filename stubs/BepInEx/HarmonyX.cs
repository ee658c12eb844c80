// Stand-in for the two HarmonyX members of HarmonyLib.Harmony that Lib.Harmony lacks, done through Lib.Harmony:
// PatchAll(Type) patches one annotated class, UnpatchSelf() removes every patch made under this instance's id.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
