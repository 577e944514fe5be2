using HarmonyLib;
using Player;
using UnityEngine;
using World;

namespace EvenMoreCards;

// Low gravity for one round: every gravity query is scaled by the configured factor, and a jump gets the gravity divided back so its push stays normal.
internal static class LowGravity
{
    private static readonly OneRound Round = new OneRound();

    public static void Play() => Round.Arm();

    [HarmonyPatch(typeof(GravityShapesManager), nameof(GravityShapesManager.GetGravityAtPoint), typeof(Vector3))]
    [HarmonyPostfix]
    private static void Lower(ref Vector3 __result)
    {
        if (Round.Active)
        {
            // With a scale of 0.5, a gravity of (0, -9.81, 0) becomes (0, -4.905, 0).
            __result *= Plugin.GravityScale.Value;
        }
    }

    /// <summary>
    /// The overload with the out parameter is a separate query path, so it is scaled too.
    /// </summary>
    [HarmonyPatch(typeof(GravityShapesManager), nameof(GravityShapesManager.GetGravityAtPoint), new[] { typeof(Vector3), typeof(Vector3) }, new[] { ArgumentType.Normal, ArgumentType.Out })]
    [HarmonyPostfix]
    private static void LowerWithUp(ref Vector3 __result)
    {
        if (Round.Active)
        {
            __result *= Plugin.GravityScale.Value;
        }
    }

    // The jump is handed the scaled gravity; dividing by the scale gives it the unscaled figure back.
    [HarmonyPatch(typeof(SphereCarController), "PerformJump", typeof(Vector3), typeof(Vector3))]
    [HarmonyPrefix]
    private static void NormalJumpSpeed(ref Vector3 gravity)
    {
        // A scale of 0 skips the division; the jump then gets the unscaled-to-zero gravity as
        // handed in.
        if (Round.Active && Plugin.GravityScale.Value > 0f)
        {
            gravity /= Plugin.GravityScale.Value;
        }
    }
}

// No brakes, one round: reverse is held at zero before every fixed frame while the card is active.
internal static class NoBrakes
{
    private static readonly OneRound Round = new OneRound();

    public static void Play() => Round.Arm();

    [HarmonyPatch(typeof(SphereCarController), "FixedUpdate")]
    [HarmonyPrefix]
    private static void CutBrakes(SphereCarController __instance)
    {
        if (Round.Active)
        {
            // The prefix runs before every physics step, so any reverse input set since the last
            // step is overwritten before FixedUpdate uses it.
            __instance.SetReverse(0f);
        }
    }
}
