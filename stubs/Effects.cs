// Stand-in for the game's Effects and Effects.MotionEasing namespaces: the car's effects (its
// honk) and the easing that turns a UI part back to its resting rotation.
using System.Runtime.CompilerServices;
using Player;
using Sounds.SplitScreenAudio;
using UnityEngine;

namespace Effects
{
    public class CarEffects : MonoBehaviour
    {
        public SphereCarController car;
        public SplitScreenAudioSource honkAudioSource;
        public SplitScreenAudioPlayers splitScreenAudioPlayers = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Honk() => splitScreenAudioPlayers.Play(honkAudioSource);
    }
}

namespace Effects.MotionEasing
{
    public class EasedRotation : MonoBehaviour
    {
        public Quaternion targetRotation = Quaternion.identity;
        public float speed = 10f;

        private void Update() =>
            transform.localRotation = Quaternion.Slerp(transform.localRotation, targetRotation, speed * Time.deltaTime);
    }
}
