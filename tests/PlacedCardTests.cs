/*
 * Checks the cards that players place on the track: surface pads, the launcher tube, the bumper,
 * the buzzsaw and the pea scatter, plus the pure BuzzsawMath helpers. A test plays the card with
 * Play.Round, finds the placed obstacle with Play.Placed, then drives the effect directly, by
 * moving a car, sending OnTriggerEnter or OnTriggerExit with SendMessage, and stepping time with
 * EngineLoop.Frame. Statics and config values that a test changes, such as HoneyRoad.Honey, its
 * resolved flag, CannonVolume and the obstacle catalog, are put back in finally blocks.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Game;
using HarmonyLib;
using Obstacles;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace EvenMoreCards.Tests;

public class PlacedCardTests
{
    [Fact]
    public void Invisible_SwapsToTheInvisibleSurface_WhichDrivesAsAsphalt()
    {
        Play.NewGame();
        Play.Round("Invisible");
        var pad = Play.Placed<ObstacleSurfaceSwap>();
        Assert.Equal(Play.Card("Invisible").SurfaceAsset, pad.surfaceToSwapTo);
        // On the invisible surface every car drives with asphalt's stats: maxSpeed 25 and speed
        // 6.6.
        Assert.All(GameManager.Players.Select(p => p.controller), car =>
            Assert.Equal((pad.surfaceToSwapTo, 25f, 6.6f), (car.CurrentSurface, car.maxSpeed, car.speed)));
    }

    [Fact]
    public void Launcher_BoostsAndBooms_AndFiresCarsOutOfTheTube()
    {
        Play.NewGame();
        var (boosted, launched) = (0f, 0f);
        var log = Play.Round("Launcher", frame =>
        {
            // Car 1 is sampled at frame 50, after it has gone through the tube.
            if (frame == 50) (boosted, launched) = (Play.Car(1).maxSpeed, Play.Car(1).sphereRigidbody.velocity.y);
        });
        var tube = Play.Placed<Obstacle>();
        var zone = tube.transform.Find("EvenMoreCards_LaunchZone");
        var box = zone.GetComponent<BoxCollider>();
        // The zone points straight up whatever the tube's rotation.
        Assert.Equal(Vector3.up, zone.up);
        // x and z are rounded to hundredths because they come from scaled floats, while the height
        // of 4 is exact.
        Assert.Equal((2.32f, 4f, 2.32f), (System.MathF.Round(box.size.x * 100f) / 100f, box.size.y, System.MathF.Round(box.size.z * 100f) / 100f));
        Assert.Equal(Launcher.MegaBoost.prefab.GetComponent<CarModifierApplier>().modifierToApply, zone.GetComponent<CarModifierApplier>().modifierToApply);
        // Only one Boom plays in the whole round, although cars can pass through the zone more
        // than once.
        Assert.Single(Regex.Matches(log, @"Sound: Boom \(volume 1\.00"));
        // The tube renders the carrier root and the two muzzle parts, in that order.
        Assert.Equal(new[] { "ToiletPaperRoll(Clone)", "EvenMoreCards_LauncherMuzzleBottom", "EvenMoreCards_LauncherMuzzleTop" }, tube.MeshRenderers.Select(r => r.name));
        Assert.Equal(("Launcher", 4), (tube.GetComponent<MeshFilter>().sharedMesh.name, tube.GetComponent<MeshRenderer>().sharedMaterials.Length));
        Assert.Equal(25f * 1.5f, boosted, 3);
        // The launch is LaunchSpeed 45 plus 15, minus one fixed step of gravity because it is
        // sampled a frame later.
        Assert.Equal(45f + 15f - 9.81f * Time.fixedDeltaTime, launched, 3);
    }

    [Fact]
    public void LaunchZone_BoomsOnceInHalfASecond_AndLaunchesOutTheEndTheCarLeavesBy()
    {
        Play.NewGame();
        Play.Round("Launcher");
        var zone = Play.Placed<Obstacle>().transform.Find("EvenMoreCards_LaunchZone").gameObject;
        var car = Play.Car(0);
        // Moves the car to a given height relative to the zone centre, then enters and leaves the
        // trigger, and returns the log of the enter.
        string Touch(float height)
        {
            car.transform.position = zone.transform.position + Vector3.up * height;
            var log = Play.Output(() => zone.SendMessage("OnTriggerEnter", car.GetComponent<Collider>()));
            zone.SendMessage("OnTriggerExit", car.GetComponent<Collider>());
            return log;
        }
        Assert.Contains("Sound: Boom", Touch(-1f));
        // A car below the centre is fired out of the bottom end: -45 + 15 = -30 on y.
        Assert.Equal(new Vector3(0f, -45f + 15f, 0f), car.sphereRigidbody.velocity);
        // A second touch right away plays no Boom but still launches the car, this time upward: 45
        // + 15 = 60.
        Assert.DoesNotContain("Sound: Boom", Touch(1f));
        Assert.Equal(new Vector3(0f, 45f + 15f, 0f), car.sphereRigidbody.velocity);
        // After 25 more frames the Boom plays again, and its log shows the CannonVolume of 0.5.
        for (var i = 0; i < 25; i++) EngineLoop.Frame();
        Plugin.CannonVolume.Value = 0.5f;
        try { Assert.Contains("Sound: Boom (volume 0.50", Touch(1f)); }
        finally { Plugin.CannonVolume.Value = 1f; }
    }

    [Fact]
    public void Bumper_BouncesCarsBackHarder_WithASoundAndAWobble()
    {
        Play.NewGame();
        var log = Play.Round("Bumper");
        var donut = Play.Placed<Obstacle>();
        var visual = donut.transform.GetChild(0);
        // The bumper mesh is scaled to 0.75 and moved back 0.14 along z.
        Assert.Equal((Vector3.one * 0.75f, new Vector3(0f, 0f, -0.14f)), (visual.localScale, visual.localPosition));
        Assert.Contains("BounceClipCollection at", log);
        Assert.Equal(("Bumper", "Icing"), (visual.GetComponent<MeshFilter>().sharedMesh.name, visual.GetComponent<MeshRenderer>().sharedMaterials[2].name));
        // Inactive children are included, and the donut has two bounce zones.
        var zones = donut.GetComponentsInChildren<BounceZone>(true);
        Assert.Equal(2, zones.Length);

        var car = Play.Car(0);
        var collider = zones[0].transform;
        // The collider's world scale is saved so the test can check that the wobble leaves it
        // alone.
        var size = collider.lossyScale;
        string Hit(float speed)
        {
            car.sphereRigidbody.velocity = new Vector3(0f, 0f, speed);
            return Play.Output(() => zones[0].gameObject.SendMessage("OnTriggerEnter", car.GetComponent<Collider>()));
        }
        // A hit at 15 picks the strong bounce clip and one at 8 the soft clip, so the cut-off lies
        // between those speeds.
        Assert.Contains("from StrongBounceClipCollection", Hit(15f));
        Assert.Contains("from SoftBounceClipCollection", Hit(8f));
        // The 8 forward is turned back and scaled: -8 × BumperStrength.
        Assert.Equal(new Vector3(0f, 0f, -8f * Plugin.BumperStrength.Value), car.sphereRigidbody.velocity);
        for (var i = 0; i < 5; i++) EngineLoop.Frame();
        // Five frames after the hit the visual is wobbling; by frame 19 it is back to 0.75.
        Assert.NotEqual(Vector3.one * 0.75f, visual.localScale);
        Assert.True(size == collider.lossyScale);
        for (var i = 0; i < 14; i++) EngineLoop.Frame();
        Assert.Equal(Vector3.one * 0.75f, visual.localScale);
    }

    [Fact]
    public void Buzzsaw_KillsWhileTriggered_WithSoundAndSparks()
    {
        Play.NewGame();
        var lives = GameManager.Players.Select(p => p.lifeCount.Value).ToList();
        var armed = false;
        var log = Play.Round("Buzzsaw", frame =>
        {
            // By frame 10 every kill trigger on the saw is enabled.
            if (frame == 10) armed = Play.Placed<Obstacle>().GetComponentsInChildren<KillZone>().All(k => k.GetComponent<Collider>().enabled);
        });
        var saw = Play.Placed<Obstacle>();
        var rig = saw.transform.Find("EvenMoreCards_Buzzsaw");
        var triggers = rig.GetComponentsInChildren<KillZone>().Select(k => k.GetComponent<Collider>()).ToList();
        Assert.Equal(6, triggers.Count);
        Assert.True(armed);
        Assert.Single(Regex.Matches(log, "Sound: BuzzsawKill"));
        // Each player lost exactly one life, and killedBy records the saw's network id.
        Assert.All(GameManager.Players, p => Assert.Equal((lives[p.playerIndex.Value] - 1, (long)saw.NetworkObjectId), (p.lifeCount.Value, p.killedBy.Value)));
        // The saw's colliders field holds only the Base collider, not the blade triggers.
        Assert.Equal(new[] { rig.Find("Base").GetComponent<Collider>() }, Traverse.Create(saw).Field("colliders").GetValue<Collider[]>());
        // The carrier's own renderers are all hidden under the buzzsaw rig.
        Assert.All(saw.transform.GetChild(0).GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

        EngineLoop.Frame();
        // One frame after the round every kill trigger is off.
        Assert.All(triggers, t => Assert.False(t.enabled));
        // The slider's x must equal Slide at the current time, with a phase taken from the saw's
        // NetworkObjectId and a travel of 0.9.
        var slide = BuzzsawMath.Slide(Time.timeAsDouble, Plugin.BuzzsawSlideSeconds.Value, BuzzsawMath.Phase(saw.NetworkObjectId), 0.9f);
        Assert.Equal(slide, rig.Find("Slider").localPosition.x, 4);
        var sparks = Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(p => p.transform.root.name == "HitSparks(Clone)").ToList();
        Assert.Equal(4, sparks.Count);
        // Of the four spark systems, two are playing in dark red.
        Assert.Equal(2, sparks.Count(p => p.isPlaying && p.main.startColor.color == new Color(0.75f, 0.04f, 0.04f)));
        // After 150 frames every spark system has been destroyed.
        for (var i = 0; i < 150; i++) EngineLoop.Frame();
        Assert.All(sparks, p => Assert.False(p));
    }

    [Fact]
    public void BuzzsawMath_SlidesSpinsAndSpotsNewKills()
    {
        // A slide time of 0 keeps the slider at 0 at any time.
        Assert.Equal(0f, BuzzsawMath.Slide(12.3, 0f, 1f, 0.9f));
        // With a slide time of 3 s and phase 0, the slider is at its full 0.9 after 0.75 s.
        Assert.Equal(0.9f, BuzzsawMath.Slide(0.75, 3f, 0f, 0.9f), 4);
        // A time far in the future gives the same position to three places as a time early on, so
        // large double times lose no precision.
        Assert.Equal(BuzzsawMath.Slide(1.0, 3f, 0.5f, 0.9f), BuzzsawMath.Slide(30001.0, 3f, 0.5f, 0.9f), 3);
        // SpinAngle wraps into 0 to 360: 1.5 × 740 = 1110, minus 3 × 360 = 30; and -1 × 10 = -10
        // wraps to 350.
        Assert.Equal((30f, 350f), (BuzzsawMath.SpinAngle(1.5, 740f), BuzzsawMath.SpinAngle(-1.0, 10f)));
        // A kill is new only when the stored killer was something else and now equals the saw's
        // id: going from -1 to 7 for saw 7 counts, while staying at 7 or going to 8 does not.
        Assert.Equal((true, false, false), (BuzzsawMath.IsNewKill(-1, 7, 7), BuzzsawMath.IsNewKill(7, 7, 7), BuzzsawMath.IsNewKill(-1, 8, 7)));
        // A life counts as lost only when the count dropped, as from 3 to 2, and not when it stays
        // at 2.
        Assert.Equal((true, false), (BuzzsawMath.LostLife(3, 2), BuzzsawMath.LostLife(2, 2)));
    }

    [Fact]
    public void BoostSurface_RaisesTopSpeedAndPushes_OnlyOnTheGround()
    {
        Play.NewGame();
        var onIt = (0f, 0f);
        Play.Round("Boost Surface", frame => { if (frame == 100) onIt = (Play.Car(0).maxSpeed, Play.Car(0).speed); });
        // On the boost surface maxSpeed doubles to 50 while the coasting speed stays 6.6.
        Assert.Equal((50f, 6.6f), onIt);

        var car = Play.Car(0);
        // The car is put on the pad with 10 forward and full throttle, with no reverse and no
        // steering.
        car.transform.position = Play.Placed<ObstacleSurfaceSwap>().transform.position;
        car.sphereRigidbody.velocity = car.transform.forward * 10f;
        car.SetReverse(0f);
        car.SetSteer(0f);
        car.SetAcceleration(1f);
        EngineLoop.Frame();
        Assert.Equal((50f, 13.2f), (car.maxSpeed, car.speed));
        // After one step, forward speed is 10 + (13.2 + BoostPush) × fixedDeltaTime: the engine's
        // speed and the boost push both apply for that step.
        Assert.Equal(10f + (13.2f + Plugin.BoostPush.Value) * Time.fixedDeltaTime, Vector3.Dot(car.sphereRigidbody.velocity, car.transform.forward), 3);
        // Raising the car 1 unit off the ground removes the boost within one frame.
        car.transform.position += Vector3.up;
        EngineLoop.Frame();
        Assert.Equal(25f, car.maxSpeed);
        car.transform.position = new Vector3(-50f, 0f, -50f);
        EngineLoop.Frame();
        car.SetAcceleration(0f);
        Assert.Equal(25f, car.maxSpeed);
    }

    [Fact]
    public void HoneyRoad_SticksCarsAndBlocksJumps_WhileTheyAreOnIt()
    {
        Play.NewGame();
        Play.Round("Honey Road");
        var car = Play.Car(0);
        // On honey, jumping is blocked and maxSpeed drops to 25 × 0.3 = 7.5.
        Assert.Equal((true, 25f * 0.3f), (car.JumpBlocked, car.maxSpeed));
        car.Jump();
        Assert.Equal(0f, car.sphereRigidbody.velocity.y);
        var pad = car.transform.position;
        car.transform.position = new Vector3(-50f, 0f, -50f);
        // Two frames off the pad clear both the jump block and the slowdown.
        EngineLoop.Frame();
        EngineLoop.Frame();
        Assert.Equal((false, 25f), (car.JumpBlocked, car.maxSpeed));

        // Without the honey item: half speed.
        var honey = HoneyRoad.Honey;
        // With the honey item gone and the resolved flag cleared, the lookup runs again and logs a
        // warning.
        HoneyRoad.Honey = null;
        Traverse.Create(typeof(HoneyRoad)).Field("_resolved").SetValue(false);
        try
        {
            car.transform.position = pad;
            Assert.Contains("honey item's modifier not found", Play.Output(EngineLoop.Frame));
            EngineLoop.Frame();
            // The fallback slowdown is half speed: 12.5.
            Assert.Equal((true, 12.5f), (car.JumpBlocked, car.maxSpeed));
        }
        finally
        {
            HoneyRoad.Honey = honey;
            // The flag is cleared again so the next lookup finds the restored honey item.
            Traverse.Create(typeof(HoneyRoad)).Field("_resolved").SetValue(false);
        }
    }

    [Fact]
    public void PeaCluster_ScattersRaisedPeasOverHalfTheRadius()
    {
        Play.NewGame();
        Play.Round("Pea Cluster");
        var scatter = Play.Placed<ObstacleScatter>();
        Assert.Equal(2f, scatter.scatterRadius);
        // The visuals match the 2 radius: a cylinder 4 across, an arrow at half width that still
        // draws at world scale 1, and a 4 by 4 decal.
        Assert.Equal(new Vector3(4f, 0.05f, 4f), scatter.transform.Find("Cylinder").localScale);
        Assert.Equal((new Vector3(0.5f, 1f, 0.5f), Vector3.one), (scatter.transform.Find("ScatterArrow").localScale, scatter.transform.Find("ScatterArrow/Arrow").lossyScale));
        Assert.Equal(new Vector3(4f, 4f, 2f), scatter.transform.Find("Decal").GetComponent<DecalProjector>().size);
        var peas = ObstacleManager.AllObstacles.Where(o => o.description.name == "Pea").ToList();
        Assert.Equal(6, peas.Count);
        // Every pea is raised to 0.35 and lies within 2 of the centre horizontally.
        Assert.All(peas, p => Assert.True(Mathf.Abs(p.transform.position.y - 0.35f) < 1e-4f && Play.Flat(p.transform.position - scatter.transform.position) <= 2f));

        // A stock nails scatter keeps its radius of 4 and puts its nails on the ground, so the
        // changes apply only to Pea Cluster.
        var nails = (ObstacleScatter)GameContent.Catalog.First(d => d.name == "ObstacleScatterNails").Spawn(null, new Vector3(40f, 0f, 40f), Quaternion.identity, true, 0);
        nails.Trigger();
        Assert.Equal(4f, nails.scatterRadius);
        Assert.All(ObstacleManager.AllObstacles.Where(o => o.description.name == "Nails"), n => Assert.Equal(0f, n.transform.position.y));

        // Without the pea card: mines and a warning.
        var catalog = ObstacleManager.instance.allowedObstacleDescriptions;
        // Without the Pea card in the catalog, Pea Cluster scatters land mines and logs a warning;
        // the full catalog is restored afterwards.
        ObstacleManager.instance.allowedObstacleDescriptions = catalog.Where(d => d.name != "Pea").ToArray();
        try { Assert.Contains("Pea Cluster: pea card or scatter part missing; scattering mines instead.", Play.Round("Pea Cluster")); }
        finally { ObstacleManager.instance.allowedObstacleDescriptions = catalog; }
        Assert.Contains(ObstacleManager.AllObstacles, o => o.description.name == "LandMine");
    }
}
