// Stand-in for the game's Player namespace: the player's network data, the sphere car that
// drives, steers, jumps and falls with the gravity at its position, and the car modifiers it
// recomputes its top speed, speed and scale from.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using World;

namespace Player;

public class PlayerData : NetworkBehaviour
{
    public readonly NetworkVariable<int> playerIndex = new();
    public readonly NetworkVariable<int> selectedObstacleIndex = new(-1);
    public readonly NetworkVariable<int> lifeCount = new(3);
    // The id of what killed the player this round; -1 while alive.
    public readonly NetworkVariable<long> killedBy = new(-1);
    public SphereCarController controller;
}

public class CarModifier : ScriptableObject
{
    public enum ModifierValueType { Flat, Multiplicative }

    public bool hasInfiniteDuration;
    public float durationSeconds;
    public float maxSpeedMultiplier = 1f;
    public float speedMultiplier = 1f;

    public void Register(SphereCarController car, Object source) => car.RegisterModifier(this, source);
}

public class SphereCarController : MonoBehaviour
{
    private const float TurnDegreesPerSecond = 90f;
    private const float JumpHeight = 0.5f;

    public PlayerData player;
    public Rigidbody sphereRigidbody;
    public float baseMaxSpeed = 25f;
    public float baseSpeed = 6.6f;
    // Top speed and drive force, recomputed by ApplyModifiers.
    public float maxSpeed;
    public float speed;

    private readonly List<(CarModifier modifier, Object source, float since)> _modifiers = new();
    private float _steer, _reverse, _acceleration, _push;
    private bool _jumpDisabled;
    private Vector3 _scale = Vector3.one;
    private Vector3 _up = Vector3.up;

    public float Steer => _steer;
    public float Acceleration => _acceleration - _reverse;
    public float CarSpeedRaw => sphereRigidbody.velocity.magnitude;
    public bool OnGround => sphereRigidbody.position.y <= 0.01f;
    public bool JumpBlocked => _jumpDisabled;
    public Surface CurrentSurface { get; private set; }
    public Vector3 Gravity { get; private set; }

    public void SetSteer(float steer) => _steer = Mathf.Clamp(steer, -1f, 1f);

    // The stick's input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSteer(Vector2 input) => _steer = Mathf.Clamp(input.x, -1f, 1f);

    public void SetReverse(float reverse) => _reverse = Mathf.Clamp01(reverse);
    public void SetAcceleration(float acceleration) => _acceleration = Mathf.Clamp01(acceleration);

    public void Jump()
    {
        var gravity = GravityShapesManager.GetGravityAtPoint(sphereRigidbody.position, out var up);
        if (OnGround && !_jumpDisabled) PerformJump(gravity, up);
    }

    // Leaves the ground fast enough to rise JumpHeight under the gravity handed in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PerformJump(Vector3 gravity, Vector3 up) =>
        sphereRigidbody.velocity += up * Mathf.Sqrt(2f * gravity.magnitude * JumpHeight);

    public void RegisterModifier(CarModifier modifier, Object source)
    {
        _modifiers.RemoveAll(m => m.modifier == modifier && m.source == source);
        _modifiers.Add((modifier, source, Time.time));
    }

    public void UnregisterModifiers(Object source) => _modifiers.RemoveAll(m => m.source == source);
    public void DisableJumpFromModifier(bool disable) => _jumpDisabled = disable;

    public void AddScale(Vector3 scale, CarModifier.ModifierValueType type)
    {
        _scale = type == CarModifier.ModifierValueType.Multiplicative ? Vector3.Scale(_scale, scale) : _scale + scale;
        transform.localScale = _scale;
    }

    // A push along the car's heading, in m/s per second, up to its top speed.
    public void AddSpeed(float value, CarModifier.ModifierValueType type) =>
        _push = type == CarModifier.ModifierValueType.Multiplicative ? _push * value : _push + value;

    // From the base values, then each live modifier and the surface's own; expired ones go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers()
    {
        (maxSpeed, speed, _push, _jumpDisabled, _scale) = (baseMaxSpeed, baseSpeed, 0f, false, Vector3.one);
        _modifiers.RemoveAll(m => !m.modifier || (!m.modifier.hasInfiniteDuration && Time.time - m.since > m.modifier.durationSeconds));
        var surfaceModifiers = CurrentSurface != null ? CurrentSurface.inGameCarModifiers : new List<CarModifier>();
        foreach (var modifier in _modifiers.Select(m => m.modifier).Concat(surfaceModifiers))
        {
            if (CurrentSurface != null && CurrentSurface.carModifiersToIgnore.Contains(modifier)) continue;
            maxSpeed *= modifier.maxSpeedMultiplier;
            speed *= modifier.speedMultiplier;
        }
        transform.localScale = _scale;
    }

    // Drives on the ground: steering turns it, reverse brakes and backs up, acceleration and
    // pushes drive it on; in the air it only falls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        var dt = Time.fixedDeltaTime;
        CurrentSurface = SurfaceManager.instance != null ? SurfaceManager.instance.SurfaceAt(sphereRigidbody.position) : null;
        ApplyModifiers();
        Gravity = GravityShapesManager.GetGravityAtPoint(sphereRigidbody.position, out _up);
        var velocity = sphereRigidbody.velocity;
        if (OnGround)
        {
            var along = Vector3.Dot(velocity, transform.forward);
            transform.rotation = Quaternion.AngleAxis(_steer * TurnDegreesPerSecond * dt, _up) * transform.rotation;
            var forward = transform.forward;
            if (_reverse > 0f) along = Mathf.MoveTowards(along, -maxSpeed * 0.5f, 2f * speed * _reverse * dt);
            else if (_acceleration > 0f) along = Mathf.MoveTowards(along, maxSpeed, speed * _acceleration * dt);
            if (along < maxSpeed) along = Mathf.Min(maxSpeed, along + _push * dt);
            velocity = forward * along + _up * Vector3.Dot(velocity, _up);
        }
        sphereRigidbody.velocity = velocity + Gravity * dt;
    }
}
