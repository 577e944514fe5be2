// Stand-in for HarmonyX's two members that Lib.Harmony lacks: Harmony.CreateAndPatchAll(Type) and
// harmony.PatchAll(Type). Both hand on to the real Lib.Harmony's class processor.
using System;

namespace HarmonyLib;

public static class HarmonyXMembers
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
        {
            var harmony = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
            harmony.PatchAll(type);
            return harmony;
        }
    }

    extension(Harmony harmony)
    {
        public void PatchAll(Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
