using HarmonyLib;
using Player;
using UnityEngine;

namespace EvenMoreCards;

/// <summary>
/// "RC": for one round, every car is scaled down and slowed to the configured RC values.
/// </summary>
internal static class RcMode
{
    private static readonly OneRound Round = new();

    /// <summary>
    /// Arms the round.
    /// </summary>
    public static void Play() => Round.Arm();

    /// <summary>
    /// Runs after the car's modifiers are recomputed, so RC applies on top each time. For example,
    /// RcSpeed 0.5 halves both maxSpeed and speed.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")]
    [HarmonyPostfix]
    private static void Shrink(SphereCarController __instance)
    {
        if (!Round.Active)
        {
            return;
        }

        __instance.AddScale(Vector3.one * Plugin.RcScale.Value, CarModifier.ModifierValueType.Multiplicative);
        __instance.maxSpeed *= Plugin.RcSpeed.Value;
        __instance.speed *= Plugin.RcSpeed.Value;
    }
}
