// Stand-in for the game's Obstacles namespaces: the catalog's descriptions and their spawning,
// placed obstacles and their states, the obstacle manager's draw, rules, lookups and deletion,
// the scatter, surface-swap, bounce, kill and car-modifier parts, affixes and game modifiers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game;
using Obstacles.ObstacleAffixes;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Utils;
using World;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Obstacles
{
    /// <summary>
    /// Creates obstacles from catalog descriptions and moves them through the round. Spawn copies
    /// the prefab and fills in the owner, owner index (-1 when there is no owner), a new network id
    /// and the affix. It starts the obstacle as a preview or as placed, adds it to
    /// ObstacleManager.AllObstacles and only then calls Init. The manager listens for game state
    /// changes: when the round starts playing it triggers every placed obstacle, and at the end it
    /// returns triggered ones to placed. A scatter obstacle spawns its copies only on its first
    /// trigger. The draft hands out count distinct non-character descriptions the lobby has not
    /// banned, so count must not exceed that pool. Each drafted obstacle gets an affix with
    /// probability obstacleModifierChance; otherwise it gets affix index 0, which, like any index
    /// the affix lookup cannot resolve, means None.
    /// </summary>
    public enum ObstacleType { Default, Extra, Character }

    public class ObstacleDescription : ScriptableObject
    {
        public enum ObstacleRarity { Common, Uncommon, Rare, Special }

        public SerializableGuid id;
        public GameObject prefab;
        public ObstacleType type;
        public ObstacleRarity rarity;
        public bool isFullArt;
        public Material overrideBackGroundMaterial;
        public Sprite overrideBackGroundMaterialTexture;
        public Texture2D overrideBackGroundMaterialNormalMap;
        public Material overrideThumbnailMaterial;
        public Material overrideNameFontMaterial;
        public bool overrideShineColor;
        public Color shineColor;
        public bool overrideBackColor;
        public Color backColor;
        public Texture2D thumbnail;
        public Vector3 thumbnailOffset;
        public int maxQuantity = 1;
        public string[] generationContexts;
        public ObstacleAffixDescription[] allowedAffixes;

        // Puts a copy of the prefab on the map for its owner, then runs its Init.
        public Obstacle Spawn(PlayerData owner, Vector3 position, Quaternion rotation, bool placed, int affixIndex)
        {
            var obstacle = Object.Instantiate(prefab, position, rotation).GetComponent<Obstacle>();
            obstacle.description = this;
            obstacle.playerInfos = owner;
            obstacle.playerInfosIndex.Value = owner != null ? owner.playerIndex.Value : -1;
            obstacle.NetworkObjectId = NetworkManager.NextObjectId();
            obstacle.affix = ObstacleAffixManager.GetAffixByIndex(affixIndex);
            obstacle.state = placed ? Obstacle.ObstacleState.Placed : Obstacle.ObstacleState.Preview;
            ObstacleManager.AllObstacles.Add(obstacle);
            obstacle.Init();
            return obstacle;
        }
    }

    public class Obstacle : NetworkBehaviour
    {
        public enum ObstacleState { Preview, Placed, Triggered }

        public ObstacleDescription description;
        public ObstacleState state;
        public Transform center;
        public PlayerData playerInfos;
        public ObstacleAffixDescription affix;
        public readonly NetworkVariable<int> playerInfosIndex = new(-1);
        private Collider[] colliders;
        private MeshFilter[] _meshFilters;
        private Dictionary<MeshRenderer, MeshFilter> _meshRenderersToFilters;

        public MeshRenderer[] MeshRenderers { get; protected set; }

        // Caches the solid colliders and the renderers with their mesh filters.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
            MeshRenderers = GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>() != null).ToArray();
            _meshFilters = MeshRenderers.Select(r => r.GetComponent<MeshFilter>()).ToArray();
            _meshRenderersToFilters = MeshRenderers.Zip(_meshFilters).ToDictionary(p => p.First, p => p.Second);
        }

        public virtual void Trigger() => state = ObstacleState.Triggered;
    }

    public class ObstacleManager : MonoBehaviour
    {
        public static ObstacleManager instance;
        public static readonly List<Obstacle> AllObstacles = new();
        public ObstacleDescription[] allowedObstacleDescriptions;
        public float obstacleModifierChance = 0.25f;
        // The lobby's rules: descriptions it bans from draws.
        public readonly HashSet<ObstacleDescription> bannedByLobby = new();

        // Takes the game's catalog; placed obstacles are triggered while a round is played.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
            allowedObstacleDescriptions ??= GameContent.Catalog;
            GameManager.instance.onStateChange.AddListener(OnStateChange);
        }

        private void OnStateChange(GameManager.GameState state)
        {
            foreach (var obstacle in AllObstacles.Where(o => o).ToList())
                if (state == GameManager.GameState.Playing && obstacle.state == Obstacle.ObstacleState.Placed) obstacle.Trigger();
                else if (state == GameManager.GameState.End && obstacle.state == Obstacle.ObstacleState.Triggered) obstacle.state = Obstacle.ObstacleState.Placed;
        }

        public static ObstacleDescription[] FilterDescriptionsWithGameRules(ObstacleDescription[] descriptions) =>
            descriptions.Where(d => !instance.bannedByLobby.Contains(d)).ToArray();

        // The catalog index of a random entry of the pool.
        public int GetRandomObstacleIndex(ObstacleDescription[] pool) =>
            Array.IndexOf(allowedObstacleDescriptions, pool[Random.Range(0, pool.Length)]);

        public static ObstacleDescription GetDescriptionFromIndex(int index)
        {
            var catalog = instance.allowedObstacleDescriptions;
            return index >= 0 && index < catalog.Length ? catalog[index] : null;
        }

        public static ObstacleDescription GetDescriptionById(string id) =>
            instance.allowedObstacleDescriptions.FirstOrDefault(d => d != null && d.id.ToString() == id);

        public static void Delete(IEnumerable<Obstacle> obstacles)
        {
            foreach (var obstacle in obstacles.ToList())
            {
                AllObstacles.Remove(obstacle);
                Object.Destroy(obstacle.gameObject);
            }
        }

        // The draft: distinct draftable entries that the lobby allows, each with an affix at the
        // game's chance.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) GetRandomObstaclesDescriptions(int count)
        {
            var pool = FilterDescriptionsWithGameRules(allowedObstacleDescriptions.Where(d => d.type != ObstacleType.Character).ToArray()).ToList();
            var obstacles = new (int, ObstacleDescription)[count];
            var affixes = new (int, ObstacleAffixDescription)[count];
            for (var i = 0; i < count; i++)
            {
                var description = pool[Random.Range(0, pool.Count)];
                pool.Remove(description);
                obstacles[i] = (Array.IndexOf(allowedObstacleDescriptions, description), description);
                affixes[i] = Random.value < obstacleModifierChance
                    ? ObstacleAffixManager.GetRandomAffixWithIndex(description)
                    : (0, ObstacleAffixManager.None);
            }
            return (obstacles, affixes);
        }
    }

    // Spawns its obstacle at scattered points once, when first triggered.
    public class ObstacleScatter : Obstacle
    {
        public ObstacleDescription obstacleToScatter;
        public float scatterRadius = 4f;
        public int scatterCount = 6;
        private bool _scattered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<(Vector3 position, Quaternion rotation, bool inactive)> GetScatterPositions()
        {
            var positions = new List<(Vector3 position, Quaternion rotation, bool inactive)>();
            for (var i = 0; i < scatterCount; i++)
            {
                var point = Random.insideUnitCircle * scatterRadius;
                positions.Add((transform.position + new Vector3(point.x, 0f, point.y), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false));
            }
            return positions;
        }

        public override void Trigger()
        {
            base.Trigger();
            if (_scattered || obstacleToScatter == null) return;
            _scattered = true;
            foreach (var (position, rotation, inactive) in GetScatterPositions())
                obstacleToScatter.Spawn(playerInfos, position, rotation, !inactive, -1);
        }
    }

    // Lays its surface over the road inside its colliders.
    public class ObstacleSurfaceSwap : Obstacle
    {
        public Surface surfaceToSwapTo;

        internal bool Covers(Vector3 point) => GetComponentsInChildren<Collider>().Any(c => c.bounds.Contains(point));
    }

    public class CarModifierApplier : MonoBehaviour
    {
        public CarModifier modifierToApply;

        private void OnTriggerEnter(Collider other)
        {
            var car = other.GetComponentInParent<SphereCarController>();
            if (car != null && modifierToApply != null) modifierToApply.Register(car, this);
        }

        // A modifier without a time limit lasts only while the car is inside.
        private void OnTriggerExit(Collider other)
        {
            var car = other.GetComponentInParent<SphereCarController>();
            if (car != null && modifierToApply != null && modifierToApply.hasInfiniteDuration) car.UnregisterModifiers(this);
        }
    }

    // Sends a car that hits it back at bounceFactor times its speed; the strength of the hit,
    // 0 to 1, goes to onBounce01.
    public class BounceZone : MonoBehaviour
    {
        private const float FullStrengthSpeed = 20f;
        public float bounceFactor = 1f;
        // Cancels the car's own speed before the bounce rather than adding the bounce to it.
        public bool counterNegativeVelocity;
        public UnityEvent<float> onBounce01 = new();

        private void OnTriggerEnter(Collider other)
        {
            var car = other.GetComponentInParent<SphereCarController>();
            if (car == null) return;
            var velocity = car.sphereRigidbody.velocity;
            car.sphereRigidbody.velocity = (counterNegativeVelocity ? Vector3.zero : velocity) - velocity * bounceFactor;
            onBounce01?.Invoke(Mathf.Clamp01(velocity.magnitude / FullStrengthSpeed));
        }
    }

    // On the server, takes a life from a live car that touches it while its collider is on, and
    // records the parent obstacle as the killer.
    public class KillZone : MonoBehaviour
    {
        public Obstacle parent;
        // How fast the car must move towards the zone to die; 0 or less: any touch.
        public float alignedVelocityToKill = 1f;

        private void OnTriggerEnter(Collider other)
        {
            var car = other.GetComponentInParent<SphereCarController>();
            var trigger = GetComponent<Collider>();
            if (car == null || car.player == null || (trigger != null && !trigger.enabled) || !NetworkManager.Singleton.IsServer) return;
            var towards = (transform.position - car.sphereRigidbody.position).normalized;
            if (alignedVelocityToKill > 0f && Vector3.Dot(car.sphereRigidbody.velocity, towards) < alignedVelocityToKill) return;
            if (car.player.killedBy.Value != -1) return;
            car.player.lifeCount.Value--;
            car.player.killedBy.Value = parent != null ? (long)parent.NetworkObjectId : 0;
        }
    }
}

namespace Obstacles.ObstacleAffixes
{
    public class ObstacleAffixCallBacks : ScriptableObject { }

    public class ObstacleAffixGiantCallBacks : ObstacleAffixCallBacks { }

    public class ObstacleAffixDescription : ScriptableObject
    {
        public ObstacleAffixCallBacks callbacks;
    }

    // Affix index 0 is None.
    public class ObstacleAffixManager : MonoBehaviour
    {
        public static ObstacleAffixManager instance;
        public ObstacleAffixDescription[] allowedObstacleAffixDescriptions;

        public static ObstacleAffixDescription None => instance.allowedObstacleAffixDescriptions[0];

        private void Awake() => instance = this;

        public static (int, ObstacleAffixDescription) GetRandomAffixWithIndex(ObstacleDescription description)
        {
            var allowed = description.allowedAffixes;
            if (allowed == null || allowed.Length == 0) return (0, None);
            var affix = allowed[Random.Range(0, allowed.Length)];
            return (Math.Max(0, Array.IndexOf(instance.allowedObstacleAffixDescriptions, affix)), affix);
        }

        public static ObstacleAffixDescription GetAffixByIndex(int index)
        {
            var all = instance.allowedObstacleAffixDescriptions;
            return index > 0 && index < all.Length ? all[index] : None;
        }
    }
}

namespace Obstacles.ObstacleGameModifiers
{
    // A game-wide card: the plain one registers its car modifier on every car.
    public class ObstacleGameModifier : Obstacle
    {
        public CarModifier carModifier;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ApplyModifier()
        {
            foreach (var player in GameManager.Players.Where(p => p.controller != null))
                carModifier?.Register(player.controller, this);
        }
    }

    public class ObstacleGameModifierSurfacesSwap : ObstacleGameModifier
    {
        [Serializable]
        public class SurfaceSwapTuple
        {
            public Surface from, to;
        }

        public List<SurfaceSwapTuple> surfaceSwaps = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyModifier()
        {
            foreach (var swap in surfaceSwaps) SurfaceManager.instance.SwapSurface(swap.from, swap.to);
        }
    }
}
