// Stand-in for the game's World namespace: road surfaces, the surface manager that says which
// surface lies at a point (placed surface obstacles and game-wide swaps included), and the
// gravity query, which is the same plain downward gravity everywhere.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Obstacles;
using Player;
using UnityEngine;

namespace World;

public class Surface : ScriptableObject
{
    public SurfaceEffects effects;
    public Color32 skidMarkColor;
    public List<CarModifier> inGameCarModifiers = new();
    public HashSet<CarModifier> carModifiersToIgnore = new();

    [Serializable]
    public class SurfaceEffects
    {
        public Material material;
        public Color lightColor, mainColor, darkColor;
    }
}

public class SurfaceManager : MonoBehaviour
{
    public static SurfaceManager instance;
    public Surface defaultSurface;
    public Surface[] surfaces;
    private readonly Dictionary<Surface, Surface> _swaps = new();

    // Takes the game's surfaces; swaps last until the round ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        defaultSurface ??= GameContent.Asphalt;
        surfaces ??= GameContent.Surfaces;
        GameManager.instance.onStateChange.AddListener(state => { if (state == GameManager.GameState.End) _swaps.Clear(); });
    }

    public void SwapSurface(Surface from, Surface to) => _swaps[from] = to;

    public Surface SurfaceAt(Vector3 point)
    {
        var placed = ObstacleManager.AllObstacles.OfType<ObstacleSurfaceSwap>().LastOrDefault(o => o && o.Covers(point));
        var surface = placed != null ? placed.surfaceToSwapTo : defaultSurface;
        return surface != null && _swaps.TryGetValue(surface, out var swapped) ? swapped : surface;
    }
}

public static class GravityShapesManager
{
    public static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetGravityAtPoint(Vector3 point) => Gravity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 GetGravityAtPoint(Vector3 point, out Vector3 up)
    {
        up = -Gravity.normalized;
        return Gravity;
    }
}
