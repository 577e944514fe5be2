using BepInEx.Logging;
using Obstacles;
using Player;
using UnityEngine;

namespace EvenMoreCards;

// A vertical muzzle you drive up. The tube gets a trigger zone along its bore that hands the car the Mega Boost modifier, and its mesh is swapped for the bundle's launcher with pulsing mouths at both ends.
internal static class Launcher
{
    internal static ObstacleDescription MegaBoost;
    // From the centreline to the inner lip of the bore.
    private const float BoreRadius = 1.64f;
    private static readonly int PrimaryColor = Shader.PropertyToID("_PlayerPrimaryColor");
    private static readonly int SecondaryColor = Shader.PropertyToID("_PlayerSecondaryColor");
    private static Material _tyre;
    private static Material _glow;

    public static void Build(Obstacle tube)
    {
        // The tube's long axis is the largest extent of its mesh bounds.
        MeshFilter filter = tube.GetComponent<MeshFilter>();
        Bounds bounds = filter.sharedMesh.bounds;
        Vector3 size = bounds.size;
        // Ties go to the earlier axis: x before y before z. A size of (2, 8, 2) picks up.
        Vector3 axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;

        // The trigger box runs the length of the bore, its local up turned onto the tube's long axis.
        GameObject zone = new GameObject("EvenMoreCards_LaunchZone") { layer = tube.gameObject.layer };
        zone.transform.SetParent(tube.transform, false);
        zone.transform.localPosition = bounds.center;
        zone.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis);
        BoxCollider trigger = zone.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // This is the side of a square whose half-diagonal equals the bore radius: 1.64 × 1.414 ≈
        // 2.32. Its corners just reach the inner lip.
        float flat = BoreRadius * Mathf.Sqrt(2);
        // Rotating the size into the zone's frame puts the long extent on y. Abs is needed because
        // the rotation can flip its sign.
        trigger.size = new Vector3(flat, Mathf.Abs((Quaternion.Inverse(zone.transform.localRotation) * size).y), flat);
        LaunchZone launch = zone.AddComponent<LaunchZone>();
        Plugin.Log.LogInfo($"Launcher: tube mesh bounds centre {bounds.center} size {size}, axis {axis}.");

        // The boost's modifier asset is borrowed from the Mega Boost pickup's applier.
        CarModifier modifier = MegaBoost?.prefab != null ? MegaBoost.prefab.GetComponentInChildren<CarModifierApplier>(true)?.modifierToApply : null;
        if (modifier != null)
        {
            zone.AddComponent<CarModifierApplier>().modifierToApply = modifier;
        }
        else
        {
            Plugin.Log.LogWarning("Launcher: Mega Boost effect not found; tube only launches, no boost.");
        }

        // This runs after the zone is in place, so the tube still launches if the reskin bails out
        // early.
        Reskin(tube, launch);
    }

    // The printed material keeps the body with its secondary colour set to the primary; a copy with the primary set to the secondary colours the rings. A dark tyre and an orange glow sit between them.
    private static void Reskin(Obstacle tube, LaunchZone launch)
    {
        Mesh mesh = Bundle.Get<Mesh>("Launcher");
        if (mesh == null)
        {
            return; // no bundle mesh: the stock tube stays
        }
        // The two materials are shared by every tube and built once. If Lit returns null, _tyre
        // stays null and the next Build tries again.
        if (_tyre == null)
        {
            _tyre = Urp.Lit(new Color(0.03f, 0.03f, 0.03f), smoothness: 0.2f, metallic: 0f);
            _glow = Urp.Unlit(new Color(1f, 0.45f, 0f));
            if (_tyre == null)
            {
                return; // no URP shaders to be had - the stock tube shows instead
            }
        }

        tube.GetComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = tube.GetComponent<MeshRenderer>();
        Material printed = renderer.sharedMaterial;
        // The copy is taken before printed is changed, so neon still holds the original secondary
        // colour when it reads it below.
        Material neon = new Material(printed);
        printed.SetColor(SecondaryColor, printed.GetColor(PrimaryColor));
        neon.SetColor(PrimaryColor, neon.GetColor(SecondaryColor));
        // Slots 0 to 3 are body, tyre, glow and rings, in that order.
        renderer.materials = new[] { printed, _tyre, _glow, neon };
        // Either entry is null when its mesh is absent from the bundle; LaunchZone skips null
        // entries.
        launch.Muzzles = new[] { Muzzle(tube, "LauncherMuzzleBottom", printed, neon), Muzzle(tube, "LauncherMuzzleTop", printed, neon) };
    }

    // A mouth mesh from the bundle, parented under the tube with the body and ring materials.
    private static MuzzlePulse Muzzle(Obstacle tube, string name, Material body, Material rings)
    {
        Mesh mesh = Bundle.Get<Mesh>(name);
        if (mesh == null)
        {
            return null;
        }
        GameObject pulse = new GameObject("EvenMoreCards_" + name) { layer = tube.gameObject.layer };
        pulse.transform.SetParent(tube.transform, false);
        pulse.AddComponent<MeshFilter>().sharedMesh = mesh;
        pulse.AddComponent<MeshRenderer>().materials = new[] { body, rings };
        return pulse.AddComponent<MuzzlePulse>();
    }
}

// Swells the mouth's waist for half a second, then switches itself off.
internal class MuzzlePulse : MonoBehaviour
{
    private const float Duration = 0.5f;  // seconds
    private const float Swell = 0.2f;     // a fifth wider about the long axis at the middle
    /// <summary>
    /// Until Pulse is called, the first Update sees k of at least 1, resets the scale and disables
    /// itself.
    /// </summary>
    private float _start = -1f;

    public void Pulse() { _start = Time.time; enabled = true; }

    private void Update()
    {
        float k = (Time.time - _start) / Duration;
        if (k >= 1f)
        {
            transform.localScale = Vector3.one;
            enabled = false;
            return;
        }
        // The sine peaks at k = 0.5, so the widest point is s = 1.2 at 0.25 s. It returns to 1 at
        // the end.
        float s = 1f + Swell * Mathf.Sin(k * Mathf.PI);
        transform.localScale = new Vector3(s, 1f, s);
    }
}
