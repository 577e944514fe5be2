/*
 * Builds coloured materials on the Universal Render Pipeline's Lit and Unlit shaders, found by
 * name among all loaded shaders and cached in two static fields. Each builder returns null while
 * either shader is missing.
 */
using System.Linq;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using UnityEngine;
using UnityEngine.Rendering;

using Game;
using Player;
using Unity.Netcode;

namespace EvenMoreCards;

// Materials on the render pipeline's own Lit and Unlit shaders, found among the loaded
// shaders. Without them (a warning is logged) there is no material: null comes back.
internal static class Urp
{
    private static Shader _lit;
    private static Shader _unlit;

    public static Material Lit(Color color, float smoothness = 0.5f, float metallic = 0f)
    {
        if (!Find()) return null;
        var material = new Material(_lit);
        // _BaseColor, _Smoothness and _Metallic are the property names the URP Lit shader reads.
        material.SetColor("_BaseColor", color);
        material.SetFloat("_Smoothness", smoothness);
        material.SetFloat("_Metallic", metallic);
        return material;
    }

    public static Material Unlit(Color color)
    {
        if (!Find()) return null;
        var material = new Material(_unlit);
        material.SetColor("_BaseColor", color);
        return material;
    }

    private static bool Find()
    {
        // Once both are cached no search runs; a failed search is repeated on every later call,
        // logging the warning each time.
        if (_lit != null && _unlit != null) return true;

        var shaders = Resources.FindObjectsOfTypeAll<Shader>();
        _lit   = shaders.FirstOrDefault(s => s.name == "Universal Render Pipeline/Lit");
        _unlit = shaders.FirstOrDefault(s => s.name == "Universal Render Pipeline/Unlit");
        if (_lit == null || _unlit == null)
            Plugin.Log.LogWarning("URP shaders not found; custom models keep their carrier's look.");
        return _lit != null && _unlit != null;
    }
}
