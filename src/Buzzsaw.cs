/*
 * Replaces a donut obstacle's look and collision with a buzzsaw: a base slab, a slider at axle
 * height and a spinning blade, plus six kill triggers that ride the slider. BuzzsawRunner then
 * drives slide and spin each frame from a clock shared across the session, arms the triggers only
 * while the obstacle is triggered and plays sound and sparks when it sees a kill. BuzzsawMath
 * holds the pure arithmetic, so the motion depends only on time, configuration and the object's
 * network id.
 */
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using Sounds.SplitScreenAudio;
using UnityEngine;
using Utils;
using Object = UnityEngine.Object;

namespace EvenMoreCards;

// The buzzsaw: a base with a blade that slides back and forth and spins, built from the
// bundle's meshes in place of the donut's own look.
internal static class Buzzsaw
{
    internal static Transform HitSparks;
    internal const float GroundZ = -0.56f;
    internal const float AxleHeight = 0.8f;
    internal const float BladeRadius = 1.5f;
    internal const float Travel = 0.9f;

    private static Material _dark, _steel;

    public static void Build(Obstacle donut)
    {
        var baseMesh = Bundle.Get<Mesh>("BuzzsawBase");
        var bladeMesh = Bundle.Get<Mesh>("BuzzsawBlade");
        var visual = donut.transform.childCount > 0 ? donut.transform.GetChild(0) : null;
        var main = visual?.GetComponent<MeshRenderer>();
        var icing = visual != null
            ? visual.Cast<Transform>().Select(t => t.GetComponent<MeshRenderer>()).FirstOrDefault(r => r != null)
            : null;
        // If any part is missing the donut is left untouched, since nothing has been hidden yet.
        if (baseMesh == null || bladeMesh == null || main == null || icing == null)
        {
            Plugin.Log.LogWarning($"Buzzsaw: parts missing (base mesh {baseMesh != null}, blade mesh {bladeMesh != null}, " +
                                  $"donut {main != null}, icing {icing != null}); leaving a plain donut.");
            return;
        }

        // The two materials are made once and shared by all saws; if creation gives null, _dark
        // stays null and the next Build tries again.
        if (_dark == null)
        {
            _dark = Urp.Lit(new Color(0.08f, 0.08f, 0.09f), 0.4f, 0.8f);
            _steel = Urp.Lit(new Color(0.78f, 0.80f, 0.84f), 0.85f, 1f);
            if (_dark == null) return;
        }
        // The base reuses the donut's first material and its icing material alongside the dark
        // one, in that slot order.
        var rim = main.sharedMaterials[0];
        var sugar = icing.sharedMaterial;

        // Hide the donut's own look and collision.
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        // Inactive children are included, so parts activated later stay hidden too.
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;

        var layer = donut.gameObject.layer;
        var root = Child(donut.transform, "EvenMoreCards_Buzzsaw", layer);
        root.localPosition = new Vector3(0f, 0f, GroundZ);

        var rig = Child(root, "Base", layer);
        rig.gameObject.AddComponent<MeshFilter>().sharedMesh = baseMesh;
        var housing = rig.gameObject.AddComponent<MeshRenderer>();
        housing.materials = new[] { rim, sugar, _dark };
        var bodyCollider = rig.gameObject.AddComponent<BoxCollider>();
        bodyCollider.center = new Vector3(0f, 0f, 0.4f);
        // Centred at z 0.4 with height 0.8, the box spans from the root at ground level up to the
        // axle.
        bodyCollider.size = new Vector3(5f, 1f, AxleHeight);

        var slider = Child(root, "Slider", layer);
        slider.localPosition = new Vector3(0f, 0f, AxleHeight);

        var hubObject = Child(slider, "Blade", layer);
        hubObject.gameObject.AddComponent<MeshFilter>().sharedMesh = bladeMesh;
        var hub = hubObject.gameObject.AddComponent<MeshRenderer>();
        hub.sharedMaterial = _steel;

        // Six kill triggers around the hub, 30 degrees apart, switched on only while the
        // obstacle is triggered.
        const int parts = 6;
        const float reach = 1.4488888f;
        const float depth = 0.38822854f;
        const float thickness = 0.25f;
        var triggers = new Collider[parts];
        for (var i = 0; i < parts; i++)
        {
            var zone = Child(slider, "KillZone" + i, layer);
            zone.localRotation = Quaternion.AngleAxis(i * 30f, Vector3.up);
            var trigger = zone.gameObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            // Each box runs through the slider's centre and reaches about 1.45 each way, so with
            // 180-degree symmetry the six at 0 to 150 degrees cover every 30-degree direction;
            // they hang off the slider, not the blade, so they slide but don't spin.
            trigger.size = new Vector3(reach * 2f, thickness, depth * 2f);
            trigger.enabled = false;
            var kill = zone.gameObject.AddComponent<KillZone>();
            kill.parent = donut;
            kill.alignedVelocityToKill = 0f;
            triggers[i] = trigger;
        }

        var runner = root.gameObject.AddComponent<BuzzsawRunner>();
        runner.Init(donut, slider, hubObject, triggers);

        // The base slab becomes the obstacle's only collider.
        Traverse.Create(donut).Field("colliders").SetValue(new Collider[] { bodyCollider });
    }

    private static Transform Child(Transform parent, string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        // Passing false keeps the new object at the parent's origin with identity local rotation
        // and unit scale; the layer is copied from the donut.
        go.transform.SetParent(parent, false);
        return go.transform;
    }
}

// Slides and spins the blade on the shared clock, arms the kill zones while the obstacle is
// triggered and plays the kill effect. The phase comes from the network id, so every client
// sees the same saw.
internal class BuzzsawRunner : MonoBehaviour
{
    private Obstacle _obstacle;
    private Transform _slider, _blade;
    private Collider[] _triggers;
    private float _phase;
    private static AudioClip _shing;
    private static bool _shingLoaded;

    public void Init(Obstacle obstacle, Transform slider, Transform blade, Collider[] triggers)
    {
        _obstacle = obstacle;
        _slider = slider;
        _blade = blade;
        _triggers = triggers;
        _phase = BuzzsawMath.Phase(obstacle.NetworkObjectId);
    }

    // The server's clock while a session runs, otherwise Time.time.
    private static double Now()
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        return nm != null && nm.IsListening ? TimeUtils.CurrentTimeOnServerSec : Time.time;
    }

    private void Update()
    {
        // Covers both the time before Init and a destroyed obstacle, which Unity's null check
        // reports as null.
        if (_obstacle == null) return;
        var t = Now();
        // The slider moves along local x within ±0.9 around the centre, at axle height.
        _slider.localPosition = new Vector3(BuzzsawMath.Slide(t, Plugin.BuzzsawSlideSeconds.Value, _phase, Buzzsaw.Travel),
            0f, Buzzsaw.AxleHeight);
        _blade.localRotation = Quaternion.AngleAxis(BuzzsawMath.SpinAngle(t, Plugin.BuzzsawSpinSpeed.Value), Vector3.up);

        var active = _obstacle.state == Obstacle.ObstacleState.Triggered;
        foreach (var trigger in _triggers) trigger.enabled = active;
        // The previous-value records below only advance while armed, so the first check after an
        // idle stretch compares against values from before it.
        if (active) WatchKills();
    }

    // A kill is this saw's id showing up as a player's killer, or a life lost close to the blade.
    private readonly Dictionary<PlayerData, long> _lastKilledBy = new();
    private readonly Dictionary<PlayerData, int> _lastLives = new();
    private float _lastEffect = -1f;

    private void WatchKills()
    {
        var players = GameManager.Players;
        if (players == null) return;

        var sawId = (long)_obstacle.NetworkObjectId;
        // With unit scale a life lost within 3 units of the slider counts, twice BladeRadius.
        var reach = 3f * transform.lossyScale.x;
        foreach (var player in players)
        {
            if (player == null) continue;
            var killedBy = player.killedBy.Value;
            var lives = player.lifeCount.Value;
            var hadLast = _lastKilledBy.TryGetValue(player, out var lastKiller);
            var hadLives = _lastLives.TryGetValue(player, out var lastLives);
            _lastKilledBy[player] = killedBy;
            _lastLives[player] = lives;
            // A player's first sighting only records values; no kill can be judged without a
            // previous frame.
            if (!hadLast || !hadLives || player.controller == null) continue;

            var at = player.controller.sphereRigidbody.position;
            var lostLife = BuzzsawMath.LostLife(lastLives, lives) && Vector3.Distance(at, _slider.position) < reach;
            // One timer covers all players, so kills within 0.5 s of each other yield a single
            // effect; starting at -1 lets the first one through.
            if ((BuzzsawMath.IsNewKill(lastKiller, killedBy, sawId) || lostLife) && Time.time - _lastEffect > 0.5f)
            {
                _lastEffect = Time.time;
                OnKill(at);
            }
        }
    }

    private void OnKill(Vector3 at)
    {
        // The flag records that the lookup ran, so a bundle without the clip isn't searched again.
        if (!_shingLoaded)
        {
            _shing = Bundle.Get<AudioClip>("BuzzsawKill");
            _shingLoaded = true;
        }
        if (_shing != null) SplitScreenAudioManager.PlayClipAtPoint(at, _shing, 1f, 1f);
        if (Buzzsaw.HitSparks == null) return;
        Burst(at, null); // untinted
        Burst(at, new Color(0.75f, 0.04f, 0.04f));
    }

    private static void Burst(Vector3 at, Color? tint)
    {
        var copy = Object.Instantiate(Buzzsaw.HitSparks.gameObject, at, Quaternion.identity);
        copy.SetActive(true);
        foreach (var p in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (tint.HasValue)
            {
                // MainModule is a struct view whose setters write through to the particle system,
                // so assigning on the local copy works.
                var main = p.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tint.Value);
                main.startSize = new ParticleSystem.MinMaxCurve(0.45f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(4f);
            }
            p.Play();
        }
        Object.Destroy(copy, 3f);
    }
}

internal static class BuzzsawMath
{
    // A sine sweep over the period, offset by the phase, computed straight from the clock.
    public static float Slide(double t, float period, float phase, float travel)
    {
        if (period <= 0f) return 0f;
        var a = t / period;
        // Keeping only the fraction bounds the angle before Math.Sin; e.g. t 10.5, period 4: a
        // 2.625 becomes 0.625, so with phase 0 and travel 0.9 the result is 0.9·sin(1.25π) ≈
        // -0.64.
        a -= Math.Floor(a);
        return (float)(travel * Math.Sin(2 * Math.PI * a + phase));
    }

    public static float SpinAngle(double t, float degreesPerSecond)
    {
        var degrees = t * degreesPerSecond % 360d;
        // C# % keeps the dividend's sign, so a negative speed gives a negative remainder that is
        // lifted into [0, 360); e.g. t 2 at -100 gives -200, then 160.
        return (float)(degrees < 0 ? degrees + 360d : degrees);
    }

    public static float Phase(ulong networkObjectId) =>
        (float)((networkObjectId * 2654435761UL % 1000UL) / 1000d * 2 * Math.PI);

    public static bool LostLife(int previous, int current) => current < previous;

    /// <summary>
    /// True only on the frame the killer changes to this obstacle's id, so a lingering killedBy
    /// value doesn't fire again.
    /// </summary>
    public static bool IsNewKill(long previous, long current, long obstacleId) =>
        current == obstacleId && previous != current;
}
