using HarmonyLib;
using Game;
using Player;
using UnityEngine;

namespace EvenMoreCards;

/// <summary>
/// Shrink: each play scales the car down by the configured percentage. Plays stack, each one starting from the size the previous one left. The size goes back to full when a new game manager appears and on the game's setup and game-over states.
/// </summary>
internal static class Shrink
{
    /// <summary>
    /// Product of all plays since the last reset; 1 means full size.
    /// </summary>
    private static float _scale = 1f;
    private static GameManager _hookedTo;

    public static void Play()
    {
        // Reset the stack for a new game manager, and again whenever a game starts or ends.
        if (_hookedTo != GameManager.instance)
        {
            _scale = 1f;
            _hookedTo = GameManager.instance;
            // Added once per manager, since the check above keeps repeated plays from adding more
            // listeners.
            _hookedTo.onStateChange.AddListener(state =>
            {
                if (state is GameManager.GameState.GameSetup or GameManager.GameState.GameOver)
                {
                    _scale = 1f;
                }
            });
        }

        // With 20 percent, two plays give 0.8 × 0.8 = 0.64 of full size.
        _scale *= 1f - Plugin.ShrinkPercent.Value / 100f;
    }

    [HarmonyPatch(typeof(SphereCarController), "ApplyModifiers")]
    [HarmonyPostfix]
    private static void Apply(SphereCarController __instance)
    {
        // At full size, or under a game manager that no Shrink has been played for, no scale
        // modifier is added.
        if (_scale != 1f && _hookedTo == GameManager.instance)
        {
            __instance.AddScale(Vector3.one * _scale, CarModifier.ModifierValueType.Multiplicative);
        }
    }
}
