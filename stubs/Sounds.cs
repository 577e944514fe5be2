// Stand-in for the game's Sounds and Sounds.SplitScreenAudio namespaces: clip collections, the
// split-screen audio manager and the car's audio source and players. Each sound played prints
// a line.
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Sounds
{
    public class SplitScreenAudioAudioClipCollection : ScriptableObject
    {
        public AudioClip[] clips = Array.Empty<AudioClip>();

        internal AudioClip Pick() => clips.Length == 0 ? null : clips[Random.Range(0, clips.Length)];
    }
}

namespace Sounds.SplitScreenAudio
{
    public static class SplitScreenAudioManager
    {
        public static void PlayClipAtPoint(Vector3 position, AudioClip clip, float volume, float pitch) =>
            AudioSource.Played(clip, volume, pitch, $" at {position}");

        public static void PlayClipAtPoint(Vector3 position, SplitScreenAudioAudioClipCollection clips, float volume, float pitch) =>
            AudioSource.Played(clips.Pick(), volume, pitch, $" from {clips.name} at {position}");

        // A clip heard the same on every screen, played from startTime seconds into it.
        public static void PlayStaticClip(SplitScreenAudioAudioClipCollection clips, float startTime, float volume, float pitch) =>
            AudioSource.Played(clips.Pick(), volume, pitch, $" from {clips.name}, {startTime:0.00} s in");
    }

    [Serializable]
    public class SplitScreenAudioSource
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;

        public void SwitchClip(AudioClip newClip) => clip = newClip;
        public void SetVolume(float newVolume) => volume = newVolume;
        public void SetPitch(float newPitch) => pitch = newPitch;
    }

    // Plays a source on each player's screen.
    [Serializable]
    public class SplitScreenAudioPlayers
    {
        public void Play(SplitScreenAudioSource source) => AudioSource.Played(source.clip, source.volume, source.pitch);
    }
}
