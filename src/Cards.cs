/*
 * Defines this mod's cards as a list of Card entries, each wiring one or more callbacks (Apply,
 * ApplyToOwner, MakeSurface, Decorate, RandomFrom) to helpers here or in other static classes. The
 * pea helpers find peas by the pea card's id, then delete peas, spawn them, or scatter them from a
 * resized scatter obstacle; a Harmony postfix then raises the positions produced by any scatter of
 * peas. The surface helpers clone asphalt into a new Surface with its own material and
 * collections, which the invisible and honey roads then alter. Drunk hooks camera rendering and
 * can reverse steering for one round, and HoneyRoad patches modifier application to stick grounded
 * cars to its surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Obstacles;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using World;

namespace EvenMoreCards;

// Card definitions and bookkeeping helpers. Everything a card lists here
// becomes both its on-world object and its picker/settings entry.
internal static class Cards
{
    // ---------- bookkeeping ----------

    private const string PeaId = "bed8133d-50d9-43f9-a313-d5331e2727a6"; // card id "PEA!"

    // pea cluster: the circle the peas scatter over and its markers are cut
    // to this size; each scattered pea is raised by the lift
    private const float PeaClusterSize = 0.5f;
    /// <summary>
    /// Example: a scattered position at height 1.0 ends up at 1.35.
    /// </summary>
    private const float PeaLift = 0.35f;

    // removes every pea on the map
    private static void RemoveAllPeas()
    {
        // Null obstacles and null descriptions are skipped before the id is compared in its string
        // form. The list is built first so that Delete gets a fixed set and the logged count
        // matches what was deleted.
        var peas = ObstacleManager.AllObstacles.Where(o => o != null && o.description != null &&
                                          o.description.id.ToString() == PeaId).ToList();
        ObstacleManager.Delete(peas);
        Plugin.Log.LogInfo($"Remove All Peas: {peas.Count} pea(s).");
    }

    /// <summary>
    /// Decorate callback for the cluster card, whose carrier is a land-mine scatter. If the pea
    /// card or the scatter component is missing, it only logs and returns, so the carrier keeps its
    /// own scatter target and nothing is resized.
    /// </summary>
    private static void ScatterPeas(Obstacle cluster)
    {
        var pea = ObstacleManager.GetDescriptionById(PeaId);
        if (pea != null && cluster is ObstacleScatter scatter)
            scatter.obstacleToScatter = pea;
        else
        {
            Plugin.Log.LogWarning("Pea Cluster: pea card or scatter part missing; scattering mines instead.");
            return;
        }

        // Example: a scatter radius of 4 becomes 2.
        scatter.scatterRadius *= PeaClusterSize;
        ScaleFlat(cluster.transform.Find("Cylinder"), PeaClusterSize);     // base disc
        ScaleFlat(cluster.transform.Find("ScatterArrow"), PeaClusterSize); // marker arrows
        // The child arrow gets the inverse factor (1 / 0.5 = 2), so its own X/Z size stays as
        // before (0.5 × 2 = 1). Only its parent's layout shrinks.
        ScaleFlat(cluster.transform.Find("ScatterArrow/Arrow"), 1 / PeaClusterSize);
        // the road decal projector is shrunk in its width and length
        var decal = cluster.transform.Find("Decal")
            ?.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == "DecalProjector");
        var size = decal?.GetType().GetProperty("size");
        if (size != null)
        {
            var s = (Vector3)size.GetValue(decal);
            // Width and length are halved, and z, the projector's depth, is left as it is.
            size.SetValue(decal, new Vector3(s.x * PeaClusterSize, s.y * PeaClusterSize, s.z));
        }
    }

    // thin disc shapes (base, arrows): flatten in X/Z but keep the height
    private static void ScaleFlat(Transform t, float factor)
    {
        // A missing child is ignored, so prefabs without one of these parts still work. Example:
        // scale (2, 0.1, 2) with factor 0.5 gives (1, 0.1, 1).
        if (t == null) return;
        var s = t.localScale;
        t.localScale = new Vector3(s.x * factor, s.y, s.z * factor);
    }

    // cluster peas: raise each scattered position by the lift
    [HarmonyPatch(typeof(ObstacleScatter), nameof(ObstacleScatter.GetScatterPositions))]
    [HarmonyPostfix]
    private static void LiftScatteredPeas(ObstacleScatter __instance,
        List<(Vector3 position, Quaternion rotation, bool inactive)> __result)
    {
        // The postfix runs for every scatter, but only a scatter of peas is changed.
        if (__instance.obstacleToScatter == null ||
            __instance.obstacleToScatter.id.ToString() != PeaId) return;
        for (var i = 0; i < __result.Count; i++)
        {
            // Tuple elements are values, so each one is rebuilt and written back into the returned
            // list that the caller reads.
            var (pos, rot, inactive) = __result[i];
            __result[i] = (pos + Vector3.up * PeaLift, rot, inactive);
        }
    }

    /// <summary>
    /// ApplyToOwner callback. Only the server does the conversion; on clients it returns at once.
    /// </summary>
    private static void TurnEverythingIntoPeas(PlayerData player)
    {
        if (!Unity.Netcode.NetworkManager.Singleton.IsServer) return;
        var pea = ObstacleManager.GetDescriptionById(PeaId);
        if (pea == null)
        {
            Plugin.Log.LogWarning("Peas Everywhere: pea card not in this game's catalog.");
            return;
        }

        // Only placed objects count, and characters, Extra-type items and existing peas are left
        // alone, so peas are never replaced by new peas.
        var objects = ObstacleManager.AllObstacles.Where(o => o != null && o.description != null &&
                                             o.state == Obstacle.ObstacleState.Placed &&
                                             o.description.type != ObstacleType.Character &&
                                             o.description.type != ObstacleType.Extra &&
                                             o.description.id.ToString() != PeaId).ToList();
        foreach (var o in objects)
        {
            // Each pea spawns at the object's center marker if it has one, otherwise at its root,
            // with no rotation. It belongs to the object's owner, or to the player of the card
            // when the object has none.
            var pos = o.center != null ? o.center.position : o.transform.position;
            pea.Spawn(o.playerInfos != null ? o.playerInfos : player, pos, Quaternion.identity, true, -1);
        }
        // Deletion comes after every spawn, and the logged count is the number of replaced
        // objects.
        ObstacleManager.Delete(objects);
        Plugin.Log.LogInfo($"Peas Everywhere: {objects.Count} object(s) turned into peas.");
    }

    // an asphalt clone that draws nothing but still drives and skids as asphalt
    private static Surface MakeInvisible(Surface asphalt)
    {
        // Every standard URP pass name, plus each pass the material's shader reports, is disabled,
        // which covers shadows and depth as well as colour. Because the material is the clone's
        // own copy, the real asphalt keeps drawing normally.
        var invisible = CopySurface(asphalt, "EvenMoreCards_Invisible");
        var mat = invisible.effects.material; // private copy from CopySurface
        var shaderPasses = new[] { "UniversalForward", "UniversalForwardOnly", "UniversalGBuffer",
            "SRPDefaultUnlit", "ShadowCaster", "DepthOnly", "DepthNormals", "DepthNormalsOnly",
            "MotionVectors", "Meta", "Universal2D" };
        foreach (var pass in shaderPasses.Concat(Enumerable.Range(0, mat.passCount).Select(mat.GetPassName)))
            mat.SetShaderPassEnabled(pass, false);
        return invisible;
    }

    /// <summary>
    /// Fields are copied by Plugin.CopyFields. The modifier list, the ignore set, the effects
    /// object and the material are then replaced with new instances built from the asphalt's, so
    /// editing any of them on the clone leaves the asphalt unchanged. Example: material "Road" with
    /// name "X" becomes "Road X".
    /// </summary>
    internal static Surface CopySurface(Surface asphalt, string name)
    {
        var s = ScriptableObject.CreateInstance<Surface>();
        Plugin.CopyFields(asphalt, s);
        s.name = name;
        s.inGameCarModifiers = new List<CarModifier>(asphalt.inGameCarModifiers);
        s.carModifiersToIgnore = new HashSet<CarModifier>(asphalt.carModifiersToIgnore);
        s.effects = new Surface.SurfaceEffects();
        Plugin.CopyFields(asphalt.effects, s.effects);
        s.effects.material = new Material(asphalt.effects.material)
            { name = asphalt.effects.material.name + " " + name };
        return s;
    }

    // ---------- the cards ----------

    public static readonly List<Card> All = new()
    {
        new Card {
            // Cards without Rarity keep Card's default. The two random cards have no callback,
            // only a RandomFrom filter that splits the catalog on ObstacleType.Extra: Random Item
            // draws from non-Extra entries and Random Modifier from Extra ones.
            Id = "3f6b2c1e-8d4a-4f7b-9c2e-5a1d0e7b4c90", Name = "Remove All Peas",
            Text = "Removes every pea from the map",
            Rarity = ObstacleDescription.ObstacleRarity.Special,
            Background = "RemoveAllPeas.png", Apply = RemoveAllPeas,
        },
        new Card {
            Id = "9a4e7d21-6c3b-4e8f-b1a5-2d7c9e0f3b46", Name = "Invisible",
            Text = "Makes a section of road invisible",
            Background = "Blank.png", MakeSurface = MakeInvisible,
        },
        new Card {
            Id = "c7e15a3d-2b9f-4d06-8e4a-91f3b5d2a7c8", Name = "Launcher",
            Text = "A boosted tube that launches cars out the other end",
            Art = "Launcher.png", CarrierPrefab = "ToiletPaperRoll",
            Decorate = Launcher.Build,
        },
        new Card {
            Id = "5d8b3f60-a2e4-4c19-9f7d-3e6a1b0c8d52", Name = "Bumper",
            Text = "A pinball pop bumper that knocks cars away",
            Rarity = ObstacleDescription.ObstacleRarity.Rare,
            Art = "Bumper.png", CarrierPrefab = "DonutObstacle", Decorate = Bumper.Build,
        },
        new Card {
            Id = "3e9c7a51-8b2d-4f60-a1d4-6c0f2b8e5d97", Name = "Buzzsaw",
            Text = "A spinning, sliding saw blade. Touch it and you're out",
            StyleFrom = "LaserObstacle",
            Art = "Buzzsaw.png", Giant = true,
            CarrierPrefab = "DonutObstacle", Decorate = Buzzsaw.Build,
        },
        new Card {
            Id = "e2a9c4b7-1f5d-4a3e-8b60-7c9d2f4e1a35", Name = "Drunk",
            Text = "Next round, everyone's screen goes wavy and steering is reversed",
            Rarity = ObstacleDescription.ObstacleRarity.Uncommon,
            Art = "Drunk.png",
            Apply = Drunk.Play,
        },
        new Card {
            Id = "4b7f2e9a-6d1c-4e85-a3b0-8f5c2d7e9b14", Name = "Train Horn",
            Text = "Next round, your horn stalls every other car and bounces them up. Every 10s",
            Rarity = ObstacleDescription.ObstacleRarity.Rare,
            Background = "TrainHorn.png",
            ApplyToOwner = TrainHorn.Give,
        },
        new Card {
            Id = "8c1d5e7f-3a2b-4f69-b0e4-6d9a2c5f1e83", Name = "Boost Surface",
            Text = "A section of road that boosts cars along it",
            Background = "BoostSurface.png", MakeSurface = BoostSurface.Make,
        },
        new Card {
            Id = "b5d2e8f1-7c4a-4e93-9a06-1f3c8d5b7e24", Name = "Honey Road",
            Text = "A section of road covered in honey. Sticky going, no jumping",
            Background = "HoneyRoad.png", MakeSurface = HoneyRoad.Make,
        },
        new Card {
            Id = "a6f3d9b2-7e1c-4b58-9d24-0c8e5f7a3b61", Name = "Peas Everywhere",
            Text = "Turns every object on the map into a pea",
            Rarity = ObstacleDescription.ObstacleRarity.Rare,
            Background = "PeasEverywhere.png",
            ApplyToOwner = TurnEverythingIntoPeas,
        },
        new Card {
            Id = "d3b8e1a4-5c7f-4e92-8a16-2f4b9c0d7e58", Name = "RC Mode",
            Text = "Next round, every car is tiny and four times as fast",
            Rarity = ObstacleDescription.ObstacleRarity.Rare,
            Background = "RcMode.png",
            Apply = RcMode.Play,
        },
        new Card {
            Id = "f1c7a2e9-4d6b-4a83-b5e0-9e2d6c8b3f17", Name = "Pea Cluster",
            Text = "Scatters a cluster of peas",
            StyleFrom = "ObstacleScatterNails",
            Art = "PeaCluster.png", CarrierPrefab = "ObstacleScatterLandMines",
            Decorate = ScatterPeas,
        },
        new Card {
            Id = "b9e4c6d1-2f8a-4c37-a5b9-7d1e3f6a0c24", Name = "Low Gravity",
            Text = "Next round, everyone has low gravity",
            Rarity = ObstacleDescription.ObstacleRarity.Uncommon,
            Apply = LowGravity.Play,
        },
        new Card {
            Id = "7a2e5f9c-0b4d-4e16-8c3a-5f9b1d7e2a40", Name = "-10%",
            Text = "Every car is 10% smaller for the rest of the game. Stacks",
            Rarity = ObstacleDescription.ObstacleRarity.Uncommon,
            Art = "Shrink.png",
            Apply = Shrink.Play,
        },
        new Card {
            Id = "2c8f4a6e-9b1d-4e73-a5c0-6d3e8f1b7a92", Name = "Random Item",
            Text = "Turns into a random item when you pick it",
            Rarity = ObstacleDescription.ObstacleRarity.Common,
            Art = "RandomItem.png", CarrierPrefab = "DonutObstacle",
            RandomFrom = d => d.type != ObstacleType.Extra,
        },
        new Card {
            Id = "e4b1d7a3-5f2c-4b86-9e0a-1c7f3d5a8b26", Name = "Random Modifier",
            Text = "Turns into a random modifier when you pick it",
            Rarity = ObstacleDescription.ObstacleRarity.Common,
            Background = "RandomModifier.png",
            RandomFrom = d => d.type == ObstacleType.Extra,
        },
        new Card {
            Id = "5d1e8b3f-a7c2-4f96-b04e-9c3a6f2d8e71", Name = "No Brakes",
            Text = "Next round, nobody can brake or reverse",
            Rarity = ObstacleDescription.ObstacleRarity.Uncommon,
            Background = "NoBrakes.png",
            Apply = NoBrakes.Play,
        },
    };
}

// For one round: every game camera sways and zooms, and steering can be reversed.
internal static class Drunk
{
    /// <summary>
    /// The sway grows linearly over this time. Example: 1 s into the round with strength 1, ramp =
    /// 0.5.
    /// </summary>
    private const float RampSeconds = 2f;

    private static readonly OneRound Round = new();
    /// <summary>
    /// Holds each camera's real rotation and field of view between Wobble and Restore of the same
    /// render.
    /// </summary>
    private static readonly Dictionary<Camera, (Quaternion rotation, float fov)> Saved = new();

    public static void Play()
    {
        Round.Arm(); // a repeat pick during the round plays as the next one
        // Removing before adding keeps each handler subscribed once, however often the card is
        // played.
        RenderPipelineManager.beginCameraRendering -= Wobble;
        RenderPipelineManager.beginCameraRendering += Wobble;
        RenderPipelineManager.endCameraRendering -= Restore;
        RenderPipelineManager.endCameraRendering += Restore;
    }

    // Sways the camera just for this render; Restore puts it back afterwards.
    private static void Wobble(ScriptableRenderContext context, Camera cam)
    {
        if (!Round.Active || cam.cameraType != CameraType.Game) return;
        // The values are saved before they change, so Restore returns them exactly and the sway
        // never builds up across frames.
        Saved[cam] = (cam.transform.rotation, cam.fieldOfView);
        var t = Time.time - Round.StartTime;
        var ramp = Mathf.Clamp01(t / RampSeconds) * Plugin.DrunkStrength.Value;
        // Two sines at unrelated frequencies give an irregular motion. Peaks before ramp: roll
        // 16°, yaw 6.5°, pitch 3.5°, field of view ±14°.
        var roll = (Mathf.Sin(t * 0.9f) * 12f + Mathf.Sin(t * 2.6f) * 4f) * ramp; // z roll, degrees
        var yaw = (Mathf.Sin(t * 0.6f + 1f) * 5f + Mathf.Sin(t * 1.9f) * 1.5f) * ramp;
        var pitch = Mathf.Sin(t * 1.3f + 2f) * 3.5f * ramp;
        // Multiplying on the right applies the sway in the camera's own local axes.
        cam.transform.rotation *= Quaternion.Euler(pitch, yaw, roll);
        cam.fieldOfView += (Mathf.Sin(t * 1.7f) * 9f + Mathf.Sin(t * 0.4f) * 5f) * ramp;
    }

    private static void Restore(ScriptableRenderContext context, Camera cam)
    {
        // Only cameras changed by Wobble are restored. The entry is removed before the
        // destroyed-camera check so that it doesn't linger.
        if (!Saved.TryGetValue(cam, out var old)) return;
        Saved.Remove(cam);
        if (cam == null) return;
        cam.transform.rotation = old.rotation;
        cam.fieldOfView = old.fov;
    }

    // SetSteer has overloads: the postfix goes on the one that doesn't take a float.
    public static void PatchSteering(Harmony harmony)
    {
        // First throws if no matching overload exists, so patching stops with an error.
        var setSteer = AccessTools.GetDeclaredMethods(typeof(SphereCarController))
            .First(m => m.Name == nameof(SphereCarController.SetSteer) &&
                        m.GetParameters()[0].ParameterType != typeof(float));
        harmony.Patch(setSteer, postfix: new HarmonyMethod(typeof(Drunk), nameof(ReverseSteer)));
    }

    /// <summary>
    /// Runs after the original call and negates the current steer value, but only during the active
    /// round and when the config option is on.
    /// </summary>
    private static void ReverseSteer(SphereCarController __instance)
    {
        if (Round.Active && Plugin.DrunkReverseSteer.Value)
            __instance.SetSteer(-__instance.Steer);
    }
}

// A road surface that looks like honey and sticks cars to it.
internal static class HoneyRoad
{
    /// <summary>
    /// Read only by Resolve.
    /// </summary>
    internal static ObstacleDescription Honey; // honey item's card, discovered at init
    /// <summary>
    /// The most recently made honey surface. Stick does nothing until Make has run, and matches
    /// cars against it by reference.
    /// </summary>
    private static Surface _surface;
    private static CarModifier _sticky;
    /// <summary>
    /// Set even when the lookup fails, so Resolve runs at most once.
    /// </summary>
    private static bool _resolved;

    public static Surface Make(Surface asphalt)
    {
        // If the game's Mud surface is found, the clone's material is replaced with a
        // honey-coloured copy of Mud's. Otherwise the asphalt copy is only tinted.
        _surface = Cards.CopySurface(asphalt, "EvenMoreCards_Honey");
        // base the look on the game's Mud surface; without it, tint the asphalt copy amber
        var mud = SurfaceManager.instance?.surfaces
            ?.FirstOrDefault(x => x?.effects?.material != null && x.effects.material.name == "Mud");
        var mat = _surface.effects.material; // private copy from CopySurface
        if (mud == null)
        {
            Plugin.Log.LogWarning("Honey Road: Mud road not found; using a plain amber tint.");
            foreach (var prop in new[] { "_BaseColor", "_Color" })
                if (mat.HasProperty(prop)) mat.SetColor(prop, mat.GetColor(prop) * new Color(1f, 0.68f, 0.12f));
            return _surface;
        }
        // Copying Mud's material leaves the real Mud road unchanged, and the name from CopySurface
        // is kept.
        mat = new Material(mud.effects.material) { name = mat.name };
        mat.SetColor("_Color", new Color(1f, 0.84f, 0.22f));
        mat.SetColor("_ColorSecondary", new Color(0.92f, 0.66f, 0.12f));
        mat.SetColor("_RampTint", new Color(0.85f, 0.62f, 0.18f));
        mat.SetColor("_SpecularTint", new Color(1f, 0.97f, 0.8f));
        mat.SetColor("_TrailsColor", new Color(1f, 0.92f, 0.5f));
        mat.SetFloat("_Smoothness", 0.9f);
        mat.SetFloat("_Sliminess", 1f);
        mat.SetFloat("_Metalness", 0.6f);
        mat.SetFloat("_Dustiness", 0f);
        mat.SetFloat("_Mossy", 0f);
        mat.SetFloat("_PebblesIntensity", 0.3f);
        mat.SetFloat("_GlitterIntensity", 0f);
        mat.SetFloat("_RimBrightness", 1.6f);
        _surface.effects.material = mat;
        _surface.effects.lightColor = new Color(1f, 0.95f, 0.6f);
        _surface.effects.mainColor = new Color(1f, 0.84f, 0.22f);
        _surface.effects.darkColor = new Color(0.85f, 0.6f, 0.12f);
        _surface.skidMarkColor = new Color32(200, 145, 30, 255);
        return _surface;
    }

    /// <summary>
    /// Runs after every ApplyModifiers call and checks whether this car is on the honey surface and
    /// grounded.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), nameof(SphereCarController.ApplyModifiers))]
    [HarmonyPostfix]
    private static void Stick(SphereCarController __instance)
    {
        if (_surface == null) return;
        if (!_resolved) Resolve();
        var onIt = __instance.CurrentSurface == _surface && __instance.OnGround;
        if (onIt) __instance.DisableJumpFromModifier(true);
        if (_sticky == null) // honey item missing: fixed half-speed instead
        {
            // Example: maxSpeed 20 becomes 10 on that call.
            if (onIt) { __instance.maxSpeed *= 0.5f; __instance.speed *= 0.5f; }
            return;
        }
        // While the car is on honey, the honey item's modifier is registered with the surface as
        // its source. Off the surface it is unregistered only when it has no time limit, and a
        // timed one is left to run its duration.
        if (onIt) _sticky.Register(__instance, _surface);
        else if (_sticky.hasInfiniteDuration) __instance.UnregisterModifiers(_surface);
    }

    // Looks up the honey item's car modifier once.
    private static void Resolve()
    {
        _resolved = true;
        // The search includes inactive children (true).
        _sticky = Honey != null && Honey.prefab != null
            ? Honey.prefab.GetComponentInChildren<CarModifierApplier>(true)?.modifierToApply
            : null;
        if (_sticky == null)
            Plugin.Log.LogWarning("Honey Road: honey item's modifier not found; using a plain half-speed slowdown.");
        else Plugin.Log.LogInfo(
            $"Honey Road: using honey modifier '{_sticky.name}' ({(_sticky.hasInfiniteDuration ? "no time limit" : _sticky.durationSeconds + " s")}).");
    }
}
