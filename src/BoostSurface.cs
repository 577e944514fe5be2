/*
 * Makes a blue-tinted copy of asphalt and, in a Harmony postfix on the car's modifier pass, raises
 * the limits of any grounded car standing on that exact copy. Nothing is boosted until Make has
 * stored the surface.
 */
using HarmonyLib;
using Player;
using UnityEngine;

namespace EvenMoreCards;

// Nitro: driving over it raises the car's top speed and pushes it along.
internal static class BoostSurface
{
    private static World.Surface _surface;

    public static World.Surface Make(World.Surface asphalt)
    {
        _surface = Cards.CopySurface(asphalt, "EvenMoreCards_Boost");
        var material = _surface.effects.material;
        var blue = new Color(0.3f, 0.8f, 1f);
        foreach (var property in new[] { "_BaseColor", "_Color" })
            if (material.HasProperty(property))
                material.SetColor(property, material.GetColor(property) * blue);
        Plugin.Log.LogInfo($"Boost surface shader '{material.shader.name}', " +
                           $"tinted: {material.HasProperty("_BaseColor") || material.HasProperty("_Color")}.");
        return _surface;
    }

    [HarmonyPatch(typeof(SphereCarController), nameof(SphereCarController.ApplyModifiers))]
    [HarmonyPostfix]
    private static void Boost(SphereCarController __instance)
    {
        if (_surface == null || __instance.CurrentSurface != _surface || !__instance.OnGround) return;
        var boost = Plugin.BoostMultiplier.Value;
        __instance.maxSpeed *= boost;
        // With boost 1.5, maxSpeed 20 becomes 30; current speed is scaled only while accelerating,
        // and the flat push applies only below the raised cap.
        if (__instance.Acceleration > 0f) __instance.speed *= boost;
        if (__instance.CarSpeedRaw < __instance.maxSpeed)
            __instance.AddSpeed(Plugin.BoostPush.Value, CarModifier.ModifierValueType.Flat);
    }
}
