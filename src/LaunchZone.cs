using Player;
using UnityEngine;

namespace EvenMoreCards;

// Trigger zone along a launch tube's bore. A car entering it pulses the mouths and sets off the boom;
// leaving, it is fired out the end it leaves by.
internal class LaunchZone : MonoBehaviour
{
    private static AudioClip _boom;
    /// <summary>
    /// A separate flag is needed because the clip can be null; with it, a missing clip is looked up
    /// only once for all zones.
    /// </summary>
    private static bool _boomLoaded;
    private float _lastBoom = -1f;

    internal MuzzlePulse[] Muzzles; // the mouth's ring widens as the car crosses the trigger

    private void OnTriggerEnter(Collider other)
    {
        SphereCarController car = other.GetComponentInParent<SphereCarController>();
        if (car == null)
        {
            return;
        }

        if (Muzzles != null)
        {
            // The pulse comes before the cooldown, so every collider the car carries restarts it.
            foreach (MuzzlePulse muzzle in Muzzles)
            {
                if (muzzle != null)
                {
                    muzzle.Pulse();
                }
            }
        }
        // The half-second cooldown is per zone, so two tubes can each boom at the same moment.
        if (Time.time - _lastBoom < 0.5f)
        {
            return; // the trigger fires once per collider the car carries
        }
        _lastBoom = Time.time;

        if (!_boomLoaded)
        {
            _boom = Bundle.Get<AudioClip>("Boom");
            _boomLoaded = true;
        }
        if (_boom != null)
        {
            AudioSource.PlayClipAtPoint(_boom, transform.position, Plugin.CannonVolume.Value);
        }
        else
        {
            Plugin.Log.LogWarning("Boom clip not in bundle; boosting silently.");
        }
    }

    // LaunchSpeed along the tube's axis, out the end the car leaves by, plus LaunchLift upward.
    private void OnTriggerExit(Collider other)
    {
        SphereCarController car = other.GetComponentInParent<SphereCarController>();
        if (car != null)
        {
            Vector3 axis = transform.up * Mathf.Sign(Vector3.Dot(car.sphereRigidbody.position - transform.position, transform.up));
            car.sphereRigidbody.velocity = axis * Plugin.LaunchSpeed.Value + Vector3.up * Plugin.LaunchLift.Value;
        }
    }
}
