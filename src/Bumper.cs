/*
 * Turns a donut obstacle into a bumper: Build shrinks its visual, puts bouncing zones on its solid
 * colliders that report to a BumperFx, then swaps in the bundle mesh. BumperFx answers each bounce
 * with a sound chosen by strength and a wobble of the visual, scaling colliders inversely so the
 * physical shape stays put.
 */
using System.Collections;
using Obstacles;
using UnityEngine;
using UnityEngine.Events;

namespace EvenMoreCards;

// A reskinned donut that bounces what hits it, with a wobble and a bounce sound.
internal static class Bumper
{
    private const float Size = 0.75f;

    public static void Build(Obstacle donut)
    {
        // The shrink happens before BumperFx is added, so the resting scale BumperFx records is
        // the shrunk one and each wobble returns to it.
        if (donut.transform.childCount  > 0)
        {
            var visual = donut.transform.GetChild(0);
            visual.localScale *= Size;
            visual.localPosition += new Vector3(0f, 0f, -0.14f);
        }

        var effect = donut.gameObject.AddComponent<BumperFx>();
        // Trigger colliders are skipped, so only solid parts bounce; inactive children are
        // included.
        foreach (var collider in donut.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            var zone = collider.gameObject.AddComponent<BounceZone>();
            zone.bounceFactor = Plugin.BumperStrength.Value;
            zone.counterNegativeVelocity = true;
            zone.onBounce01 = new UnityEvent<float>();
            zone.onBounce01.AddListener(effect.Hit);
        }

        Reskin(donut);
    }

    // Swaps in the bundle's bumper mesh and moves the icing child's material onto it.
    private static void Reskin(Obstacle donut)
    {
        var mesh = Bundle.Get<Mesh>("Bumper");
        var visual = donut.transform.childCount > 0 ? donut.transform.GetChild(0) : null;
        var main = visual?.GetComponent<MeshRenderer>();
        // Only direct children of the visual are searched; the first one with a MeshRenderer is
        // taken as icing.
        var icing = visual != null
            ? visual.Cast<Transform>().Select(t => t.GetComponent<MeshRenderer>()).FirstOrDefault(r => r != null)
            : null;
        if (mesh == null || main == null || icing == null) return;

        visual.GetComponent<MeshFilter>().sharedMesh = mesh;
        var materials = main.sharedMaterials;
        // The donut renderer needs at least two material slots; the new mesh gets those two plus
        // the icing material as a third.
        main.materials = new[] { materials[0], materials[1], icing.sharedMaterial };
        icing.enabled = false;
    }
}

internal class BumperFx : MonoBehaviour
{
    private const float PunchTime = 0.35f;
    private static global::Sounds.SplitScreenAudioAudioClipCollection _soft, _strong;
    private Transform _visual;
    private Vector3 _baseScale;
    private Transform[] _colliders;
    private Vector3[] _colliderScales;
    private Coroutine _punch;

    private void Awake()
    {
        // Without children the root itself wobbles; colliders below the visual, but not on it, are
        // counter-scaled.
        _visual = transform.childCount > 0 ? transform.GetChild(0) : transform;
        _baseScale = _visual.localScale;
        _colliders = _visual.GetComponentsInChildren<Collider>(true)
            .Select(c => c.transform).Where(t => t != _visual).ToArray();
        _colliderScales = _colliders.Select(t => t.localScale).ToArray();
    }

    public void Hit(float strength)
    {
        // The scene-wide search repeats on each hit until the soft collection is found.
        if (_soft == null)
        {
            var all = Resources.FindObjectsOfTypeAll<global::Sounds.SplitScreenAudioAudioClipCollection>();
            _soft = all.FirstOrDefault(c => c.name == "SoftBounceClipCollection");
            _strong = all.FirstOrDefault(c => c.name == "StrongBounceClipCollection");
        }
        global::Sounds.SplitScreenAudio.SplitScreenAudioManager.PlayClipAtPoint(
            transform.position, strength > 0.5f ? _strong : _soft, 1f, 1f);

        if (_punch != null) StopCoroutine(_punch);
        // Strength 0 gives amount 0.15 and strength 1 gives 0.4; a running wobble is stopped and
        // the new one starts from the stored rest scale, so overlapping hits don't drift.
        _punch = StartCoroutine(Punch(0.15f + 0.25f * strength));
    }

    // A couple of fading wobbles, then back to the resting shape; the colliders are scaled
    // the other way so they keep their size.
    private IEnumerator Punch(float amount)
    {
        for (var t = 0f; t < PunchTime; t += Time.deltaTime)
        {
            var phase = t / PunchTime;
            // 2.5π over the punch gives one and a quarter sine cycles fading linearly to zero;
            // e.g. amount 0.4 at phase 0.2 gives wobble 0.8, bulge 1.32, squash 0.84.
            var wobble = Mathf.Sin(phase * Mathf.PI * 2.5f) * (1f - phase);
            var bulge = 1f + amount * wobble;
            var squash = 1f - amount * 0.5f * wobble;
            _visual.localScale = new Vector3(_baseScale.x * bulge, _baseScale.y * bulge, _baseScale.z * squash);
            for (var i = 0; i < _colliders.Length; i++)
                _colliders[i].localScale = new Vector3(_colliderScales[i].x / bulge,
                    _colliderScales[i].y / bulge, _colliderScales[i].z / squash);
            yield return null;
        }
        _visual.localScale = _baseScale;
        for (var i = 0; i < _colliders.Length; i++) _colliders[i].localScale = _colliderScales[i];
    }
}
