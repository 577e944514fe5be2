using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using Unity.Netcode;

using UnityEngine;
using UnityEngine.UI;

using Effects;
using Game;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;

namespace EvenMoreCards;

// Train Horn: the holder's honk plays the bundled horn sound, and - at most once per cooldown -
// stalls every other locally owned car in place.
internal static class TrainHorn
{
    /// <summary>
    /// Holders and cooldowns count only while Round is active; the static constructor clears both
    /// when it ends.
    /// </summary>
    private static readonly OneRound Round = new();
    private static readonly HashSet<PlayerData> Holders = new();
    private static readonly Dictionary<PlayerData, float> LastBlast = new();

    static TrainHorn() => Round.Ended += () => { Holders.Clear(); LastBlast.Clear(); };
    /// <summary>
    /// A null holder is ignored. Adding the same holder twice changes nothing, but each call
    /// re-arms Round.
    /// </summary>
    public static void Give(PlayerData holder)
    {
        if (holder == null) return;
        Holders.Add(holder);
        Round.Arm();
    }
    private const float HornPitch = 0.45f; // the game's own honk, lowered, when the bundle has no horn

    private static AudioClip _sound;
    /// <summary>
    /// This separate flag makes the lookup happen once: a missing clip is not searched for again on
    /// every honk.
    /// </summary>
    private static bool _soundLoaded;

    // Logs the loaded clip's format and the peak of its first samples.
    private static void LogClip(AudioClip clip)
    {
        // Reads at most 4096 samples. An empty clip gives an empty array, and the guard below then
        // reports a peak of 0 rather than letting Max throw.
        float[] data = new float[Math.Min(4096, clip.samples * clip.channels)];
        bool readable = clip.GetData(data, 0);
        float peak = data.Length == 0 ? 0 : data.Max(v => Math.Abs(v));
        Plugin.Log.LogInfo($"Train Horn sound: {clip.name}, {clip.length:0.00}s, {clip.channels}ch {clip.frequency}Hz, data readable={readable}, peak={peak:0.000}");
    }

    [HarmonyPatch(typeof(CarEffects), nameof(CarEffects.Honk))]
    [HarmonyPostfix]
    private static void OnHonk(CarEffects __instance)
    {
        var carrier = __instance.car != null ? __instance.car.player : null;
        if (!Round.Active || carrier == null || !Holders.Contains(carrier)) return;

        if (!_soundLoaded)
        {
            _sound = Bundle.Get<AudioClip>(nameof(TrainHorn));
            _soundLoaded = true;
            if (_sound != null) LogClip(_sound);
        }
        if (_sound != null)
        {
            var source = __instance.honkAudioSource;
            source.SwitchClip(_sound);
            source.SetVolume(Plugin.HornVolume.Value);
            // Plays the bundled horn at its own pitch, not the lowered fallback pitch.
            source.SetPitch(1f);
            __instance.splitScreenAudioPlayers.Play(source);
        }
        else // bundle missing: the game's own honk, lowered
            __instance.honkAudioSource.SetPitch(HornPitch);

        // The stall has its own cooldown: a honk inside it stops nobody.
        if (LastBlast.TryGetValue(carrier, out float at) &&
            Time.time - at < Plugin.HornCooldown.Value) return;
        // The time is written only when a stall fires, so the cooldown runs from the last stall,
        // not the last honk.
        LastBlast[carrier] = Time.time;

        foreach (var p in GameManager.Players)
        {
            // Only cars this client owns are stalled, and the holder is never stalled.
            if (p == null || p == carrier || !p.IsOwner || p.controller == null) continue;
            (p.controller.GetComponent<Stall>() ?? p.controller.gameObject.AddComponent<Stall>())
                .Begin(p.controller);
        }
    }
}

// Holds a sphere still for a while when the horn goes. On the ground it gives a small hop;
// in the air it keeps the fall and only drops the horizontal motion.
internal class Stall : MonoBehaviour
{
    private SphereCarController _car;
    private float _until;

    public void Begin(SphereCarController car)
    {
        _car = car;
        // Calling Begin again extends the stall from now.
        _until = Time.time + Plugin.StallSeconds.Value;
        var body = car.sphereRigidbody;
        if (car.OnGround)
            body.velocity = new Vector3(0f, Plugin.StallHop.Value, 0f);
        else
            body.velocity = new Vector3(0f, body.velocity.y, 0f); // keep the fall, lose the drive
    }

    private void FixedUpdate()
    {
        // After the deadline the component stays on the car and does nothing.
        if (_car == null || Time.time > _until) return; // done: let go
        var body = _car.sphereRigidbody;
        // Horizontal motion is zeroed on every physics step. Vertical speed is kept so gravity and
        // the hop still act.
        body.velocity = new Vector3(0f, body.velocity.y, 0f);
    }
}
