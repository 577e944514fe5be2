// Stand-in for the game's content, built once: the surfaces, shaders, car modifiers, affixes,
// bounce sounds and catalog that the plug-in looks up by name (prefabs kept out of the scene),
// the draft card's prefab, and the scene: a NetworkManager that is the host, the game manager,
// the affix manager and two local players with cars (rigidbody, CarEffects, camera).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Effects;
using Effects.MotionEasing;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using Player;
using Sounds;
using Sounds.SplitScreenAudio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Utils;
using World;
using Rarity = Obstacles.ObstacleDescription.ObstacleRarity;

namespace Game;

public static class GameContent
{
    public static Surface Asphalt, Mud;
    public static Surface[] Surfaces;
    public static ObstacleDescription[] Catalog;
    public static GameObject SelectionElement;
    private static Shader _lit;

    public static void Load()
    {
        if (Catalog != null) return;
        // Unity's Shader has no public constructor, because its shaders come from assets or from
        // Shader.Find by name. This stub instead builds each shader from a name and a list of pass
        // names.
        var road = new Shader("Shader Graphs/Road", "UniversalForward", "ShadowCaster", "DepthOnly", "RoadDecals");
        _lit = new Shader("Universal Render Pipeline/Lit", "UniversalForward", "ShadowCaster", "DepthOnly", "DepthNormals", "Meta");
        _ = new Shader("Universal Render Pipeline/Unlit", "SRPDefaultUnlit", "DepthOnly", "Meta");
        Asphalt = MakeSurface("Asphalt", Look(road, "Asphalt", "_BaseColor", new Color(0.3f, 0.3f, 0.32f)));
        Mud = MakeSurface("MudSurface", Look(road, "Mud", "_Color", new Color(0.4f, 0.26f, 0.13f)), Modifier("MudSlow", 0.6f, 0f));
        Surfaces = new[] { Asphalt, Mud };

        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        new GameObject("GameManager").AddComponent<GameManager>();
        var affixes = new GameObject("ObstacleAffixManager").AddComponent<ObstacleAffixManager>();
        affixes.allowedObstacleAffixDescriptions = new[] { Affix<ObstacleAffixCallBacks>("None"), Affix<ObstacleAffixGiantCallBacks>("Giant"), Affix<ObstacleAffixCallBacks>("Moving") };
        _ = Clips("SoftBounceClipCollection", "SoftBounce1", "SoftBounce2");
        _ = Clips("StrongBounceClipCollection", "StrongBounce1");
        // In Unity, AudioClip.Create gives a clip that stays silent until SetData fills it. Here
        // that is 22050 samples at 44100 Hz, which is half a second of silence.
        var honk = AudioClip.Create("Honk", 22050, 1, 44100, false);
        GameManager.Players = new[] { MakePlayer(0, honk), MakePlayer(1, honk) };
        SelectionElement = MakeSelectionElement();
        Catalog = MakeCatalog(affixes.allowedObstacleAffixDescriptions[2]);
    }

    private static ObstacleDescription[] MakeCatalog(ObstacleAffixDescription moving)
    {
        var heavy = Prefab("HeavyCarsModifier", typeof(ObstacleGameModifier));
        heavy.GetComponent<ObstacleGameModifier>().carModifier = Modifier("Heavy", 0.8f, 10f);

        var mudPatch = Prefab("MudPatch", typeof(ObstacleSurfaceSwap));
        mudPatch.GetComponent<ObstacleSurfaceSwap>().surfaceToSwapTo = Mud;
        Box(mudPatch, Vector3.zero, new Vector3(6f, 1f, 6f), true);

        var mudEverywhere = Prefab("MudEverywhere", typeof(ObstacleGameModifierSurfacesSwap));
        mudEverywhere.GetComponent<ObstacleGameModifierSurfacesSwap>().surfaceSwaps.Add(new() { from = Asphalt, to = Mud });

        var roll = Prefab("ToiletPaperRoll", typeof(Obstacle), typeof(MeshFilter), typeof(MeshRenderer));
        roll.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "ToiletPaperRoll", bounds = new Bounds(new Vector3(0f, 2f, 0f), new Vector3(2f, 4f, 2f)) };
        var paper = Look(_lit, "PaperRoll", "_PlayerPrimaryColor", new Color(0.9f, 0.2f, 0.2f));
        paper.SetColor("_PlayerSecondaryColor", Color.white);
        roll.GetComponent<MeshRenderer>().sharedMaterial = paper;
        Box(roll, new Vector3(0f, 2f, 0f), new Vector3(2f, 4f, 2f), false);

        var donut = Prefab("DonutObstacle", typeof(Obstacle));
        var dough = Part(donut, "Donut", typeof(MeshFilter), typeof(MeshRenderer));
        dough.GetComponent<MeshRenderer>().sharedMaterials = new[] { Look(_lit, "Dough", "_BaseColor", new Color(0.8f, 0.6f, 0.3f)), Look(_lit, "Glaze", "_BaseColor", new Color(1f, 0.5f, 0.7f)) };
        Part(dough, "Icing", typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = Look(_lit, "Icing", "_BaseColor", Color.white);
        Box(Part(dough, "ColliderLeft"), Vector3.zero, new Vector3(1.5f, 1f, 3f), false).transform.localPosition = new Vector3(-0.75f, 0.5f, 0f);
        Box(Part(dough, "ColliderRight"), Vector3.zero, new Vector3(1.5f, 1f, 3f), false).transform.localPosition = new Vector3(0.75f, 0.5f, 0f);
        donut.GetComponent<Obstacle>().center = Part(donut, "Center").transform;
        donut.GetComponent<Obstacle>().center.localPosition = new Vector3(0f, 0.5f, 0f);

        var laser = Prefab("LaserObstacle", typeof(Obstacle));
        Kill(Box(Part(laser, "Beam"), Vector3.zero, new Vector3(0.2f, 2f, 8f), true), laser);
        var sparks = Part(laser, "HitSparks", typeof(ParticleSystem));
        Part(sparks, "Embers", typeof(ParticleSystem));
        sparks.SetActive(false);

        var pea = Card("Pea", Prefab("Pea", typeof(Obstacle)), id: "bed8133d-50d9-43f9-a313-d5331e2727a6");
        pea.prefab.AddComponent<SphereCollider>().radius = 0.3f;
        var laserCard = Card("LaserObstacle", laser, rarity: Rarity.Rare);
        laserCard.isFullArt = true;
        laserCard.overrideBackGroundMaterial = Look(_lit, "LaserCard", "_BaseColor", new Color(0.1f, 0f, 0.2f));
        laserCard.overrideBackGroundMaterialTexture = Picture("LaserCardBack");
        var donutCard = Card("DonutObstacle", donut);
        donutCard.allowedAffixes = new[] { moving };
        var turbo = Prefab("TurboExtra", typeof(ObstacleGameModifier));
        turbo.GetComponent<ObstacleGameModifier>().carModifier = Modifier("Turbo", 1.25f, 10f);

        return new[]
        {
            Card("HeavyCarsModifier", heavy), Card("MudPatch", mudPatch), Card("MudEverywhere", mudEverywhere, ObstacleType.Extra),
            Card("ToiletPaperRoll", roll), donutCard,
            Card("ObstacleScatterLandMines", Scatter("ObstacleScatterLandMines", Hazard("LandMine"))),
            Card("ObstacleScatterNails", Scatter("ObstacleScatterNails", Hazard("Nails")), rarity: Rarity.Uncommon),
            laserCard,
            Card("BoostZoneMega", Applier("BoostZoneMega", Modifier("MegaBoost", 1.5f, 2f, 3f))),
            Card("HoneySplatterObstacle", Applier("HoneySplatterObstacle", Modifier("HoneySticky", 0.3f, 0f))),
            pea, Card("Chicken", Prefab("Chicken", typeof(Obstacle)), ObstacleType.Character), Card("TurboExtra", turbo, ObstacleType.Extra),
        };
    }

    private static PlayerData MakePlayer(int index, AudioClip honk)
    {
        var player = new GameObject($"Player{index + 1}").AddComponent<PlayerData>();
        player.playerIndex.Value = index;
        var car = new GameObject($"Car{index + 1}", typeof(Rigidbody), typeof(SphereCollider), typeof(SphereCarController), typeof(CarEffects));
        player.controller = car.GetComponent<SphereCarController>();
        player.controller.player = player;
        player.controller.sphereRigidbody = car.GetComponent<Rigidbody>();
        var effects = car.GetComponent<CarEffects>();
        effects.car = player.controller;
        effects.honkAudioSource = new SplitScreenAudioSource { clip = honk, volume = 0.8f };
        var camera = Part(car, $"Camera{index + 1}", typeof(Camera)).transform;
        camera.localPosition = new Vector3(0f, 2f, -5f);
        camera.localRotation = Quaternion.Euler(10f, 0f, 0f);
        return player;
    }

    private static GameObject MakeSelectionElement()
    {
        var root = Prefab("ObstacleSelectionElement", typeof(ObstacleSelectionElement));
        var card = root.GetComponent<ObstacleSelectionElement>();
        var main = Part(root, "MainContainer", typeof(RectTransform), typeof(EasedRotation));
        card.mainContainer = (RectTransform)main.transform;
        card.rotationEasing = new[] { main.GetComponent<EasedRotation>() };
        card.backgroundImage = Ui<Image>(main, "Background");
        card.backgroundImage.sprite = Picture("CardFront");
        card.backgroundMainContainer = Ui<RectTransform>(main, "BackgroundMain");
        card.backgroundMainContainer.offsetMin = new Vector2(6f, 6f);
        card.backgroundMainContainer.offsetMax = new Vector2(-6f, -6f);
        var inside = card.backgroundMainContainer.gameObject;
        (card.backgroundGraphic, card.previewImage, card.border) = (Ui<Image>(inside, "Graphic"), Ui<RawImage>(inside, "Preview"), Ui<Image>(inside, "Border"));
        card.backgroundOutline = Ui<Image>(inside, "Outline");
        card.backgroundOutline.rectTransform.offsetMin = new Vector2(-4f, -4f);
        card.backgroundOutline.rectTransform.offsetMax = new Vector2(4f, 4f);
        (card.iconsContainer, card.rarityIconHolder) = (Ui<RectTransform>(main, "Icons"), Ui<RectTransform>(main, "Rarity"));
        card.nameContainer = Ui<RectTransform>(main, "NameContainer");
        card.nameContainer.anchoredPosition = new Vector2(0f, -80f);
        card.nameLabel = Ui<Text>(card.nameContainer.gameObject, "Name");
        card.descriptionLabel = Ui<Text>(main, "Description");
        card.cardBack = Ui<Image>(main, "CardBack");
        card.rotateSoundsStart = Clips("CardRotateStart", "CardWhoosh");
        card.rotateSoundsEnd = Clips("CardRotateEnd", "CardLand");
        return root;
    }

    private static GameObject Scatter(string name, ObstacleDescription item)
    {
        var scatter = Prefab(name, typeof(ObstacleScatter));
        scatter.GetComponent<ObstacleScatter>().obstacleToScatter = item;
        Part(scatter, "Cylinder", typeof(MeshFilter), typeof(MeshRenderer)).transform.localScale = new Vector3(8f, 0.05f, 8f);
        Part(Part(scatter, "ScatterArrow"), "Arrow", typeof(MeshFilter), typeof(MeshRenderer));
        Part(scatter, "Decal", typeof(DecalProjector)).GetComponent<DecalProjector>().size = new Vector3(8f, 8f, 2f);
        return scatter;
    }

    private static ObstacleDescription Hazard(string name)
    {
        var hazard = Prefab(name, typeof(Obstacle));
        Kill(Box(hazard, Vector3.zero, new Vector3(0.6f, 0.4f, 0.6f), true), hazard);
        return Card(name, hazard);
    }

    private static GameObject Applier(string name, CarModifier modifier)
    {
        var zone = Prefab(name, typeof(Obstacle), typeof(CarModifierApplier));
        zone.GetComponent<CarModifierApplier>().modifierToApply = modifier;
        return Box(zone, Vector3.zero, new Vector3(4f, 1f, 4f), true);
    }

    private static GameObject Kill(GameObject zone, GameObject obstacle)
    {
        var kill = zone.AddComponent<KillZone>();
        kill.parent = obstacle.GetComponent<Obstacle>();
        kill.alignedVelocityToKill = 0f;
        return zone;
    }

    private static GameObject Box(GameObject go, Vector3 center, Vector3 size, bool trigger)
    {
        var box = go.AddComponent<BoxCollider>();
        (box.center, box.size, box.isTrigger) = (center, size, trigger);
        return go;
    }

    private static ObstacleDescription Card(string name, GameObject prefab, ObstacleType type = ObstacleType.Default, Rarity rarity = Rarity.Common, string id = null)
    {
        var card = ScriptableObject.CreateInstance<ObstacleDescription>();
        (card.name, card.prefab, card.type, card.rarity) = (name, prefab, type, rarity);
        card.id = new SerializableGuid(id != null ? new Guid(id) : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))));
        card.thumbnail = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = name + "Thumbnail" };
        return card;
    }

    // Prefabs are assets: nothing on them wakes or runs until they are instantiated.
    private static GameObject Prefab(string name, params Type[] components)
    {
        // Unity's GameObject has no isAsset flag. Unity prefabs come from project assets, whereas
        // this stub marks a GameObject made with new as one.
        var prefab = new GameObject(name) { isAsset = true };
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    private static GameObject Part(GameObject parent, string name, params Type[] components)
    {
        var part = new GameObject(name, components.Where(typeof(Transform).IsAssignableFrom).ToArray());
        part.transform.SetParent(parent.transform, false);
        foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) part.AddComponent(type);
        return part;
    }

    private static T Ui<T>(GameObject parent, string name) where T : Component =>
        Part(parent, name, typeof(RectTransform), typeof(T)).GetComponent<T>();

    private static Material Look(Shader shader, string name, string colorProperty, Color color)
    {
        var material = new Material(shader) { name = name };
        material.SetColor(colorProperty, color);
        return material;
    }

    private static Sprite Picture(string name) =>
        Sprite.Create(new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = name }, new Rect(0f, 0f, 512f, 512f), new Vector2(0.5f, 0.5f));

    private static Surface MakeSurface(string name, Material material, params CarModifier[] modifiers)
    {
        var surface = ScriptableObject.CreateInstance<Surface>();
        surface.name = name;
        surface.effects = new Surface.SurfaceEffects { material = material, mainColor = material.GetColor("_BaseColor") };
        surface.skidMarkColor = new Color32(20, 20, 20, 255);
        surface.inGameCarModifiers.AddRange(modifiers);
        return surface;
    }

    // A modifier of top speed and drive force; no duration means it lasts until it is removed.
    private static CarModifier Modifier(string name, float multiplier, float seconds, float speedMultiplier = 0f)
    {
        var modifier = ScriptableObject.CreateInstance<CarModifier>();
        modifier.name = name;
        (modifier.maxSpeedMultiplier, modifier.speedMultiplier) = (multiplier, speedMultiplier > 0f ? speedMultiplier : multiplier);
        (modifier.hasInfiniteDuration, modifier.durationSeconds) = (seconds <= 0f, seconds);
        return modifier;
    }

    private static ObstacleAffixDescription Affix<T>(string name) where T : ObstacleAffixCallBacks
    {
        var affix = ScriptableObject.CreateInstance<ObstacleAffixDescription>();
        affix.name = name;
        affix.callbacks = ScriptableObject.CreateInstance<T>();
        return affix;
    }

    private static SplitScreenAudioAudioClipCollection Clips(string name, params string[] clips)
    {
        var collection = ScriptableObject.CreateInstance<SplitScreenAudioAudioClipCollection>();
        collection.name = name;
        collection.clips = clips.Select(c => AudioClip.Create(c, 22050, 1, 44100, false)).ToArray();
        return collection;
    }
}
