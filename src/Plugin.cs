/*
 * A BepInEx plugin that adds custom cards to the game by cloning vanilla "carrier" cards. Awake
 * binds the config entries and applies the Harmony patches. When the surface manager starts, the
 * card surfaces are built and registered. When the obstacle manager starts, each card gets its own
 * ObstacleDescription, the cards are added to the catalog, and the carrier modifier's
 * ApplyModifier is patched once so it runs the card's effect. At play time CardPlayedBy finds the
 * card from the owner's draft pick, which the setup, effect and labelling patches all use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using Unity.Netcode;
using UnityEngine;
using Utils;

namespace EvenMoreCards;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set from the BepInEx logger in Awake and used by the other card classes, so nothing may log
    /// through it before Awake runs.
    /// </summary>
    internal static ManualLogSource Log;
    private static Harmony _harmony;
    /// <summary>
    /// Makes sure the runtime patch on the carrier modifier type is applied only once, even if
    /// RegisterCards runs again for a later ObstacleManager instance.
    /// </summary>
    private static bool _modifierCarrierPatched;
    /// <summary>
    /// Read on every draft by ForceCardsInDraft, so toggling it takes effect the next round.
    /// </summary>
    private static ConfigEntry<bool> _forceInDraft;

    // Tuning knobs, read by the card code.
    internal static ConfigEntry<float> LaunchSpeed, LaunchLift, CannonVolume;
    internal static ConfigEntry<float> BuzzsawSlideSeconds, BuzzsawSpinSpeed;
    internal static ConfigEntry<float> BumperStrength, DrunkStrength;
    internal static ConfigEntry<bool> DrunkReverseSteer;
    internal static ConfigEntry<float> StallSeconds, StallHop, HornCooldown, HornVolume;
    internal static ConfigEntry<float> BoostMultiplier, BoostPush;
    internal static ConfigEntry<float> RcScale, RcSpeed;
    internal static ConfigEntry<float> GravityScale;
    internal static ConfigEntry<float> ShrinkPercent;

    private void Awake()
    {
        Log = Logger;
        _forceInDraft = Config.Bind("Testing", "ForceInDraft", false,
            "Put the custom cards (newest first) into the draft slots each round (host only). For testing.");
        LaunchSpeed = Config.Bind("Launcher", "LaunchSpeed", 45f,
            "Speed (m/s) along the tube when a car leaves the Launcher.");
        LaunchLift = Config.Bind("Launcher", "LaunchLift", 15f,
            "Extra upward speed (m/s) when a car leaves the Launcher.");
        CannonVolume = Config.Bind("Launcher", "CannonVolume", 1f,
            "Volume of the boom when a car leaves the Launcher (unity/Assets/Sounds/Cannon), 0 to 1.");
        BuzzsawSlideSeconds = Config.Bind("Buzzsaw", "SlideSeconds", 3f,
            "Seconds for the blade to slide there and back along its housing (0 = blade stays centred).");
        BuzzsawSpinSpeed = Config.Bind("Buzzsaw", "SpinSpeed", 720f,
            "Blade spin in degrees per second.");
        StallSeconds = Config.Bind("Train Horn", "StallSeconds", 1f,
            "How long other cars are stalled by a Train Horn blast.");
        StallHop = Config.Bind("Train Horn", "StallHop", 6f,
            "Upward speed (m/s) given to grounded cars by a Train Horn blast.");
        HornCooldown = Config.Bind("Train Horn", "HornCooldownSeconds", 10f,
            "Seconds between Train Horn blasts, so the horn can't be spammed. Checked on each " +
            "player's own game, so keep it the same for everyone.");
        HornVolume = Config.Bind("Train Horn", "HornVolume", 1f,
            "Volume of the custom Train Horn sound (unity/Assets/Sounds/TrainHorn), 0 to 1.");
        DrunkStrength = Config.Bind("Drunk", "DrunkStrength", 1f,
            "How hard the Drunk card sways the camera (0 = off, 2 = double).");
        DrunkReverseSteer = Config.Bind("Drunk", "ReverseSteer", true,
            "Drunk also swaps left and right steering for the round.");
        BumperStrength = Config.Bind("Bumper", "BumperStrength", 1.5f,
            "Bounce speed as a multiple of impact speed (1 = same speed back).");
        ShrinkPercent = Config.Bind("Shrink", "ShrinkPercent", 10f,
            "How much smaller every car gets per Shrink card played (stacks, lasts the game).");
        GravityScale = Config.Bind("Low Gravity", "GravityScale", 0.4f,
            "Gravity during a Low Gravity round (1 = normal). Jumps go 1/this as high.");
        RcScale = Config.Bind("RC Mode", "Scale", 0.3f,
            "Car size during an RC Mode round (1 = normal).");
        RcSpeed = Config.Bind("RC Mode", "SpeedMultiplier", 4f,
            "Top speed and push multiplier during an RC Mode round.");
        BoostMultiplier = Config.Bind("Boost Surface", "BoostMultiplier", 2f,
            "Top speed multiplier on a Boost Surface (acceleration too, while accelerating).");
        BoostPush = Config.Bind("Boost Surface", "PushStrength", 30f,
            "Forward push (m/s per second) on a Boost Surface, up to its raised top speed. " +
            "Normal acceleration is about 6.6.");
        // CreateAndPatchAll applies this class's attribute patches, and the other classes are
        // patched on the same instance. _harmony is kept because RegisterCards adds one more patch
        // later, once the modifier type is known.
        _harmony = Harmony.CreateAndPatchAll(typeof(Plugin));
        _harmony.PatchAll(typeof(TrainHorn));
        _harmony.PatchAll(typeof(BoostSurface));
        _harmony.PatchAll(typeof(HoneyRoad));
        _harmony.PatchAll(typeof(RcMode));
        _harmony.PatchAll(typeof(LowGravity));
        _harmony.PatchAll(typeof(NoBrakes));
        _harmony.PatchAll(typeof(Shrink));
        _harmony.PatchAll(typeof(Cards));
        _harmony.PatchAll(typeof(RandomCard));
        Drunk.PatchSteering(_harmony);
        Bundle.Load();
        Log.LogInfo("EvenMoreCards loaded.");
    }

    // When a surface swap modifier turns every surface into one, list ours
    // there too so they get swapped as well.
    [HarmonyPatch(typeof(ObstacleGameModifierSurfacesSwap), "ApplyModifier")]
    [HarmonyPrefix]
    private static void SwapOurSurfacesToo(ObstacleGameModifierSurfacesSwap __instance)
    {
        // Returns when there are no swaps to copy a target from.
        var swaps = __instance.surfaceSwaps;
        if (swaps == null || swaps.Count == 0) return;
        var result = swaps[0].to;
        // Only a modifier that turns every surface into the same one is extended. For example,
        // with A→X and B→X the result is X and each card surface S gets S→X. With A→X and B→Y
        // nothing is added.
        if (swaps.Any(s => s.to != result)) return; // only when all swap to one
        foreach (var ours in Cards.All.Select(c => c.SurfaceAsset).Where(s => s != null))
        {
            // Skips a card surface that is already the target, or that already has an entry as a
            // source, so no surface is listed twice.
            if (ours == result || !swaps.All(s => s.from != ours)) continue;
            swaps.Add(new ObstacleGameModifierSurfacesSwap.SurfaceSwapTuple
            {
                from = ours, to = result
            });
        }
    }

    // Register the card surfaces with the surface manager.
    [HarmonyPatch(typeof(World.SurfaceManager), "Awake")]
    [HarmonyPostfix]
    private static void RegisterSurfaces(World.SurfaceManager __instance)
    {
        // Only the singleton instance is handled, and a default surface is required because
        // MakeSurface builds each card surface from it.
        if (__instance != World.SurfaceManager.instance || __instance.defaultSurface == null) return;
        // Cards that already have a surface are skipped, so a second Awake doesn't make new
        // surface assets.
        foreach (var card in Cards.All.Where(c => c.MakeSurface != null && c.SurfaceAsset == null))
            card.SurfaceAsset = card.MakeSurface(__instance.defaultSurface);
        var ours = Cards.All.Select(c => c.SurfaceAsset).Where(s => s != null);
        // Except leaves out surfaces already in the array, so running this again adds nothing
        // twice.
        __instance.surfaces = __instance.surfaces.Concat(ours.Except(__instance.surfaces)).ToArray();
    }

    // Only the instance named after its carrier's prefab is set up as the card.
    [HarmonyPatch(typeof(Obstacle), "Init")]
    [HarmonyPostfix]
    private static void SetUpPlacedCard(Obstacle __instance)
    {
        var card = CardPlayedBy(__instance);
        // A null card means the obstacle isn't one of ours, and the vanilla obstacle stays
        // untouched.
        if (card == null || !__instance.name.StartsWith(card.Carrier.prefab.name)) return;
        try
        {
            // A surface card's placed swap obstacle is pointed at the card's own surface instead
            // of the carrier's.
            if (card.SurfaceAsset != null && __instance is ObstacleSurfaceSwap swap)
                swap.surfaceToSwapTo = card.SurfaceAsset;
            if (card.Decorate != null)
            {
                card.Decorate(__instance);
                // Runs after Decorate, because decoration can add meshes that the obstacle's
                // cached lists wouldn't hold otherwise.
                RecacheRenderers(__instance);
            }
        }
        catch (Exception e)
        {
            // Errors are logged rather than rethrown, so one broken card can't break the Init
            // postfix.
            Log.LogError($"Setting up '{card.Name}' threw: {e}");
        }
    }

    // Decoration may add renderers; refresh the obstacle's cached renderer lists.
    private static void RecacheRenderers(Obstacle obstacle)
    {
        // Inactive children are included. Only renderers with a MeshFilter are kept, so
        // renderers[i] and filters[i] always pair up.
        var renderers = obstacle.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.GetComponent<MeshFilter>() != null).ToArray();
        var filters = renderers.Select(r => r.GetComponent<MeshFilter>()).ToArray();
        var t = Traverse.Create(obstacle);
        t.Property("MeshRenderers").SetValue(renderers);
        t.Field("_meshFilters").SetValue(filters);
        // The dictionary is extended in place. TryAdd leaves existing pairs alone, and a null
        // dictionary is left as it is.
        var dict = t.Field("_meshRenderersToFilters").GetValue<Dictionary<MeshRenderer, MeshFilter>>();
        if (dict == null) return;
        for (var i = 0; i < renderers.Length; i++) dict.TryAdd(renderers[i], filters[i]);
    }

    [HarmonyPatch(typeof(ObstacleManager), "Awake")]
    [HarmonyPostfix]
    private static void RegisterCards(ObstacleManager __instance)
    {
        // Only the singleton with a loaded catalog is set up.
        if (__instance != ObstacleManager.instance || __instance.allowedObstacleDescriptions == null) return;
        var catalog = __instance.allowedObstacleDescriptions;
        // The first Default-type card whose prefab has a game modifier carries cards that only run
        // an effect.
        var modifierCard = catalog.FirstOrDefault(d => d?.prefab != null
            && d.type == ObstacleType.Default
            && d.prefab.GetComponent<ObstacleGameModifier>() != null);
        // The first card with a surface swap component carries cards that make their own surface.
        var surfaceCard = catalog.FirstOrDefault(d => d?.prefab != null
            && d.prefab.GetComponent<ObstacleSurfaceSwap>() != null);
        // These vanilla cards are looked up by prefab name for the other card classes. Each lookup
        // may give null, and only the missing sparks get a warning.
        Launcher.MegaBoost = catalog.FirstOrDefault(d => d?.prefab != null && d.prefab.name == "BoostZoneMega");
        HoneyRoad.Honey = catalog.FirstOrDefault(d => d?.prefab != null && d.prefab.name == "HoneySplatterObstacle");
        Buzzsaw.HitSparks = catalog.FirstOrDefault(d => d?.prefab != null && d.prefab.name == "LaserObstacle")
            ?.prefab.transform.Find("HitSparks");
        if (Buzzsaw.HitSparks == null)
            Log.LogWarning("Laser's HitSparks not found; Buzzsaw kills won't show sparks.");

        // Only cards without a built description are handled, so a repeated Awake keeps the
        // descriptions that already exist.
        foreach (var card in Cards.All.Where(c => c.Asset == null))
        {
            // A card naming a CarrierPrefab uses that vanilla card. Otherwise a card with
            // MakeSurface uses surfaceCard, and any other card uses modifierCard.
            var carrier = card.CarrierPrefab != null
                ? catalog.FirstOrDefault(d => d?.prefab != null && d.prefab.name == card.CarrierPrefab)
                : card.MakeSurface != null ? surfaceCard : modifierCard;
            if (carrier == null)
            {
                Log.LogWarning($"No carrier card for '{card.Name}'; not added.");
                continue;
            }
            card.Carrier = carrier;
            card.Asset = BuildDescription(card, carrier, catalog);
        }

        var mine = Cards.All.Where(c => c.Asset != null).Select(c => c.Asset);
        // Except keeps descriptions already in the catalog from being appended again.
        __instance.allowedObstacleDescriptions = catalog.Concat(mine.Except(catalog)).ToArray();

        if (!_modifierCarrierPatched && modifierCard != null)
        {
            // Played cards run their own effect instead of the carrier modifier's.
            var modifierType = modifierCard.prefab.GetComponent<ObstacleGameModifier>().GetType();
            // The concrete modifier type is only known from the catalog, so it is patched here at
            // runtime. Every instance of that type then goes through ApplyCardEffect.
            _harmony.Patch(AccessTools.Method(modifierType, "ApplyModifier"),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(ApplyCardEffect)));
            _modifierCarrierPatched = true;
            Log.LogInfo($"Added {mine.Count()} card(s). Carriers: modifier '{modifierCard.name}', surface '{surfaceCard?.name}'.");
        }
    }

    private static ObstacleDescription BuildDescription(Card card, ObstacleDescription carrier,
        ObstacleDescription[] catalog)
    {
        // Every field of the carrier is copied first, so the card inherits the carrier's prefab
        // and behaviour and then gets its own identity and look.
        var c = ScriptableObject.CreateInstance<ObstacleDescription>();
        CopyFields(carrier, c);
        c.name = "EvenMoreCards_" + card.Name.Replace(" ", "");
        // card.Id must be a valid Guid string, because the Guid constructor throws otherwise.
        c.id = new SerializableGuid(new Guid(card.Id));

        if (card.StyleFrom != null)
        {
            // Copies the look and rarity from another vanilla card, found by prefab name.
            var style = catalog.FirstOrDefault(x => x?.prefab != null && x.prefab.name == card.StyleFrom);
            if (style == null)
            {
                Log.LogWarning($"'{card.Name}': style card '{card.StyleFrom}' not found; keeping the carrier's look.");
            }
            else
            {
                c.rarity = style.rarity;
                c.isFullArt = style.isFullArt;
                c.overrideBackGroundMaterial = style.overrideBackGroundMaterial;
                c.overrideBackGroundMaterialTexture = style.overrideBackGroundMaterialTexture;
                c.overrideBackGroundMaterialNormalMap = style.overrideBackGroundMaterialNormalMap;
                c.overrideThumbnailMaterial = style.overrideThumbnailMaterial;
                c.overrideNameFontMaterial = style.overrideNameFontMaterial;
                c.overrideShineColor = style.overrideShineColor;
                c.shineColor = style.shineColor;
                c.overrideBackColor = style.overrideBackColor;
                c.backColor = style.backColor;
                c.thumbnail = style.thumbnail;
                c.thumbnailOffset = style.thumbnailOffset;
                Log.LogInfo($"'{card.Name}': look and rarity ({style.rarity}) from '{style.name}' (full art {style.isFullArt}, " +
                    $"bg material {(style.overrideBackGroundMaterial != null ? style.overrideBackGroundMaterial.name : "none")}, " +
                    $"bg sprite {(style.overrideBackGroundMaterialTexture != null ? style.overrideBackGroundMaterialTexture.name : "none")}, " +
                    $"thumbnail {(style.thumbnail != null ? style.thumbnail.name : "none")}).");
            }
        }
        // An explicit Rarity on the card overrides both the carrier's and the style card's rarity.
        if (card.Rarity.HasValue) c.rarity = card.Rarity.Value;
        c.maxQuantity = -1;
        c.generationContexts = null;
        // A non-Giant card gets null affixes rather than the carrier's own affixes.
        c.allowedAffixes = card.Giant ? WithGiant(carrier.allowedAffixes, catalog) : null;

        // Card art replaces the thumbnail and clears every background and style override, so none
        // of the carrier's or style card's look shows through.
        var art = LoadArt(card.Art);
        if (art != null)
        {
            c.thumbnail = art;
            c.isFullArt = false;
            c.overrideBackGroundMaterial = null;
            c.overrideBackGroundMaterialTexture = null;
            c.overrideBackGroundMaterialNormalMap = null;
            c.overrideThumbnailMaterial = null;
            c.overrideNameFontMaterial = null;
            c.overrideBackColor = false;
            c.overrideShineColor = false;
            c.thumbnailOffset = Vector3.zero;
        }

        // The background drawing is used as the card's background sprite and
        // thumbnail, with an optional embedded normal map beside it.
        var back = LoadArt(card.Background);
        if (back != null)
        {
            c.overrideBackGroundMaterialTexture = Sprite.Create(back,
                new Rect(0, 0, back.width, back.height), new Vector2(0.5f, 0.5f));
            c.thumbnail = back;
            // For example, "x.png" gives "x_normal.png". The map is loaded only if that resource
            // exists, which avoids LoadArt's missing-art warning.
            var normal = card.Background.Replace(".png", "_normal.png");
            if (typeof(Plugin).Assembly.GetManifestResourceInfo(normal) != null)
                c.overrideBackGroundMaterialNormalMap = LoadArt(normal);
        }
        return c;
    }

    // Adds the vanilla Giant affix to a card's rolls.
    private static ObstacleAffixDescription[] WithGiant(ObstacleAffixDescription[] own,
        ObstacleDescription[] catalog)
    {
        // Null affixes become an empty list and null entries are dropped.
        var list = (own ?? Array.Empty<ObstacleAffixDescription>()).Where(a => a != null).ToList();
        // The list is returned unchanged when it already holds a Giant affix, so Giant is never
        // added twice.
        if (list.Any(IsGiant)) return list.ToArray();

        // The catalog's affixes are searched first, then the affix manager's list.
        var giant = catalog.Where(x => x?.allowedAffixes != null).SelectMany(x => x.allowedAffixes)
            .FirstOrDefault(IsGiant)
            ?? ObstacleAffixManager.instance?.allowedObstacleAffixDescriptions?.FirstOrDefault(IsGiant);
        if (giant == null)
            Log.LogWarning("No Giant affix found; the card won't roll Giant.");
        else
            list.Add(giant);
        return list.ToArray();
    }

    /// <summary>
    /// An affix counts as Giant by the type of its callbacks, whatever its name.
    /// </summary>
    private static bool IsGiant(ObstacleAffixDescription a)
        => a != null && a.callbacks is ObstacleAffixGiantCallBacks;

    /// <summary>
    /// Copies the instance fields that GetFields returns for the runtime type of from. Reference
    /// fields end up shared between the two objects rather than cloned.
    /// </summary>
    internal static void CopyFields(object from, object to)
    {
        foreach (var f in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            f.SetValue(to, f.GetValue(from));
    }

    private static Texture2D LoadArt(string file)
    {
        // A null name means the card has no art of that kind, so nothing is logged.
        if (file == null) return null;
        // file must match the manifest resource name exactly.
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(file);
        if (stream == null)
        {
            Log.LogWarning($"Card art '{file}' isn't embedded; is it in art/?");
            return null;
        }
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the image
        // it decodes.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = file };
        tex.wrapMode = TextureWrapMode.Clamp; // don't smear past the art's edges
        if (!ImageConversion.LoadImage(tex, bytes))
        {
            Log.LogWarning($"Card art '{file}' isn't a readable PNG.");
            return null;
        }
        return tex;
    }

    /// <summary>
    /// This prefix returns true to let the carrier's own ApplyModifier run when the card isn't ours
    /// or has no effect. Otherwise it returns false and the carrier modifier is skipped, even when
    /// the effect throws.
    /// </summary>
    private static bool ApplyCardEffect(ObstacleGameModifier __instance)
    {
        var card = CardPlayedBy(__instance);
        if (card == null || (card.Apply == null && card.ApplyToOwner == null)) return true;
        try
        {
            // ApplyToOwner takes priority over Apply and receives the placing player, which may be
            // null.
            if (card.ApplyToOwner != null) card.ApplyToOwner(OwnerOf(__instance));
            else card.Apply();
            Log.LogInfo($"Played '{card.Name}'.");
        }
        catch (Exception e)
        {
            Log.LogError($"'{card.Name}' effect threw: {e}");
        }
        return false;
    }

    private static Player.PlayerData OwnerOf(Obstacle obstacle)
    {
        // Returns null when there is no player list, or when no player's index matches the
        // obstacle's player index.
        var players = Game.GameManager.Players;
        if (players == null) return null;
        return players.FirstOrDefault(p => p != null && p.playerIndex.Value == obstacle.playerInfosIndex.Value);
    }

    // Which card a placed carrier plays, by who put it down and which pick.
    private static Card CardPlayedBy(Obstacle obstacle)
    {
        // The owner's selected index is a draft slot, and the networked list maps each slot to a
        // catalog index. For example, slot 1 with indices [4, 17, 9] gives catalog[17], and the
        // card whose Asset is that entry is returned.
        var owner = OwnerOf(obstacle);
        var indices = Game.GameManager.instance?.networkVariables?.obstaclesToSelectIndices;
        var catalog = ObstacleManager.instance?.allowedObstacleDescriptions;
        if (owner == null || indices == null || catalog == null) return null;
        int slot = owner.selectedObstacleIndex.Value;
        // An out-of-range slot or catalog index gives null instead of throwing.
        if (slot < 0 || slot >= indices.Count) return null;
        int index = indices[slot];
        if (index < 0 || index >= catalog.Length) return null;
        return Cards.All.FirstOrDefault(c => c.Asset == catalog[index]);
    }

    [HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
    [HarmonyPostfix]
    private static void ForceCardsInDraft(((int, ObstacleDescription)[], (int, ObstacleAffixDescription)[]) __result)
    {
        // Item1 is an array, so writing into it changes the draft the caller returns.
        var slots = __result.Item1;
        var catalog = ObstacleManager.instance?.allowedObstacleDescriptions;
        if (!_forceInDraft.Value || slots == null || catalog == null) return;
        // The list is reversed so the newest card comes first. With 3 slots and cards A, B, C, D,
        // the slots get D, C and B.
        var mine = Cards.All.AsEnumerable().Reverse().ToList();
        for (int i = 0; i < slots.Length && i < mine.Count; i++)
        {
            int index = Array.IndexOf(catalog, mine[i].Asset);
            // A card missing from the catalog (index -1) leaves its slot as drafted.
            if (index >= 0) slots[i] = new(index, mine[i].Asset);
        }
    }

    [HarmonyPatch(typeof(Menus.UI.ObstacleSelectionElement), "Init")]
    [HarmonyPostfix]
    private static void LabelCard(Menus.UI.ObstacleSelectionElement __instance, ObstacleDescription obstacleDescription)
    {
        // The card's own Name and Text replace the carrier's labels on the draft element, and each
        // label is set only if it exists.
        var card = Cards.All.FirstOrDefault(c => c.Asset == obstacleDescription);
        if (card == null) return;
        if (__instance.nameLabel != null) __instance.nameLabel.text = card.Name;
        if (__instance.descriptionLabel != null) __instance.descriptionLabel.text = card.Text;
    }
}
