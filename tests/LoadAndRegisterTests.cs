/*
 * Checks the plugin's start-up work: config defaults, applied Harmony patches, the asset bundle,
 * the extra cards appended to the obstacle catalog as copies of stock carrier cards, the new
 * surfaces, the surface-swap extension, picker labels and the forced draft. Every test starts from
 * Play.NewGame(), which leaves the start-up log in Play.SetUpLog. Tests that move files, swap
 * managers, null cached statics or flip config values put them back in finally blocks, because
 * later tests run in the same process and expect the start-up state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Game;
using HarmonyLib;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using UnityEngine;
using World;
using Xunit;
using Object = UnityEngine.Object;
using Rarity = Obstacles.ObstacleDescription.ObstacleRarity;

namespace EvenMoreCards.Tests;

public class LoadAndRegisterTests
{
    [Fact]
    public void Load_BindsTheConfig_AppliesEveryPatch_AndLoadsTheBundle()
    {
        Play.NewGame();
        // Default config values after start-up: ShrinkPercent 20 and LaunchSpeed 45.
        Assert.Equal(20f, Plugin.ShrinkPercent.Value);
        Assert.Equal(45f, Plugin.LaunchSpeed.Value);
        // The bundle log lists every asset with its type, in load order, so a renamed, missing or
        // reordered asset changes this string.
        Assert.Contains("Bundle loaded: BuzzsawBase (Mesh), BuzzsawBlade (Mesh), Bumper (Mesh), Launcher (Mesh), LauncherMuzzleBottom (Mesh), " +
                        "LauncherMuzzleTop (Mesh), TrainHorn (AudioClip), BuzzsawKill (AudioClip), Boom (AudioClip)", Play.SetUpLog);
        Assert.Contains("EvenMoreCards loaded.", Play.SetUpLog);
        // Collects the patch methods actually installed as prefixes or postfixes on any patched
        // method.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).Select(p => p.PatchMethod).ToHashSet();
        // Static methods in the plugin assembly carrying a HarmonyPatch attribute; the exact count
        // of 20 makes any added or dropped patch fail here.
        var declared = typeof(Plugin).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Where(m => m.IsDefined(typeof(HarmonyPatch))).ToList();
        Assert.Equal(20, declared.Count);
        // Drunk.ReverseSteer and Plugin.ApplyCardEffect are checked together with the attributed
        // methods, and every one of them must appear among the applied patch methods.
        Assert.All(declared.Append(AccessTools.Method(typeof(Drunk), "ReverseSteer")).Append(AccessTools.Method(typeof(Plugin), "ApplyCardEffect")),
            m => Assert.Contains(m, applied));

        var bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "evenmorecards.bundle");
        // Renaming the bundle makes it absent for Bundle.Load, and finally renames it back so
        // every later load still finds it.
        File.Move(bundle, bundle + ".away");
        try { Assert.Contains("No asset bundle next to the DLL", Play.Output(Bundle.Load)); }
        finally { File.Move(bundle + ".away", bundle); }
    }

    [Fact]
    public void RegisterCards_AppendsEachCardCopiedFromItsCarrier()
    {
        Play.NewGame();
        var catalog = ObstacleManager.instance.allowedObstacleDescriptions;
        // The catalog must be the stock catalog followed by each card's asset in Cards.All order,
        // appended rather than inserted or reordered.
        Assert.Equal(GameContent.Catalog.Concat(Cards.All.Select(c => c.Asset)), catalog);
        // Card name to the stock description it is copied from; any card not listed here must use
        // HeavyCarsModifier.
        var carriers = new Dictionary<string, string>
        {
            ["Launcher"] = "ToiletPaperRoll", ["Bumper"] = "DonutObstacle", ["Buzzsaw"] = "DonutObstacle", ["Random Item"] = "DonutObstacle",
            ["Pea Cluster"] = "ObstacleScatterLandMines", ["Invisible"] = "MudPatch", ["Boost Surface"] = "MudPatch", ["Honey Road"] = "MudPatch",
        };
        foreach (var card in Cards.All)
        {
            // The asset name is the prefix plus the card name with spaces removed, so "Pea
            // Cluster" becomes "EvenMoreCards_PeaCluster".
            Assert.Equal("EvenMoreCards_" + card.Name.Replace(" ", ""), card.Asset.name);
            Assert.Equal(card.Id, card.Asset.id.ToString());
            Assert.Equal(carriers.GetValueOrDefault(card.Name, "HeavyCarsModifier"), card.Asset.prefab.name);
            Assert.Equal(-1, card.Asset.maxQuantity);
            if (card.Rarity.HasValue) Assert.Equal(card.Rarity.Value, card.Asset.rarity);
            // Background wins over Art when both are set; the thumbnail must be named after it and
            // be 512 px wide, and a card with neither is skipped.
            if ((card.Background ?? card.Art) is { } art) Assert.Equal((art, 512), (card.Asset.thumbnail.name, card.Asset.thumbnail.width));
        }
        Assert.Equal("RcMode.png", Play.Card("RC Mode").Asset.overrideBackGroundMaterialTexture.texture.name);
        var buzzsaw = Play.Card("Buzzsaw").Asset;
        Assert.Equal(Rarity.Rare, buzzsaw.rarity);
        // Only the Moving and Giant affixes are allowed on Buzzsaw, in that order.
        Assert.Equal(new[] { "Moving", "Giant" }, buzzsaw.allowedAffixes.Select(a => a.name));
        Assert.Equal(Rarity.Uncommon, Play.Card("Pea Cluster").Asset.rarity);
        Assert.Equal(("BoostZoneMega", "HoneySplatterObstacle", "HitSparks"), (Launcher.MegaBoost.name, HoneyRoad.Honey.name, Buzzsaw.HitSparks.name));
        Assert.Contains("Carriers: modifier 'HeavyCarsModifier', surface 'MudPatch'.", Play.SetUpLog);
    }

    [Fact]
    public void RegisterCards_AddsNothingTwice_AndLeavesOutACardWithoutItsCarrier()
    {
        Play.NewGame();
        var manager = ObstacleManager.instance;
        var catalog = manager.allowedObstacleDescriptions;
        var ids = Cards.All.Select(c => c.Asset.id.ToString()).ToList();
        // Runs Awake a second time; the catalog and every card's id must stay the same, so
        // registration must recognise cards it has already added.
        Traverse.Create(manager).Method("Awake").GetValue();
        Assert.Equal(catalog, manager.allowedObstacleDescriptions);
        Assert.Equal(ids, Cards.All.Select(c => c.Asset.id.ToString()));

        var launcher = Play.Card("Launcher");
        var asset = launcher.Asset;
        // The lobby object stays inactive so its ObstacleManager does not wake until its trimmed
        // catalog is in place and it is activated inside the Output call.
        var lobby = new GameObject("Lobby");
        lobby.SetActive(false);
        var other = lobby.AddComponent<ObstacleManager>();
        // Taking ToiletPaperRoll out of this catalog removes the carrier that Launcher needs.
        other.allowedObstacleDescriptions = GameContent.Catalog.Where(d => d.name != "ToiletPaperRoll").ToArray();
        // A null asset makes registration build Launcher again instead of reusing the copy made at
        // start-up.
        launcher.Asset = null;
        try
        {
            Assert.Contains("No carrier card for 'Launcher'; not added.", Play.Output(() => lobby.SetActive(true)));
            Assert.Null(launcher.Asset);
            // Stock minus ToiletPaperRoll plus every card but Launcher: with N stock cards and C
            // plugin cards, N - 1 + C - 1.
            Assert.Equal(GameContent.Catalog.Length - 1 + Cards.All.Count - 1, other.allowedObstacleDescriptions.Length);
        }
        finally
        {
            launcher.Asset = asset;
            // The original manager, asset and instance are put back so later tests see the
            // start-up catalog.
            ObstacleManager.instance = manager;
            Object.Destroy(lobby);
        }
    }

    [Fact]
    public void RegisterSurfaces_MakesInvisibleBoostAndHoneyOnce()
    {
        Play.NewGame();
        var manager = SurfaceManager.instance;
        var made = manager.surfaces.ToList();
        // Two stock surfaces followed by the three made by the plugin, in this order; indexes 2 to
        // 4 are used below.
        Assert.Equal(new[] { "Asphalt", "MudSurface", "EvenMoreCards_Invisible", "EvenMoreCards_Boost", "EvenMoreCards_Honey" }, made.Select(s => s.name));
        // A second Awake must not add the three surfaces again.
        Traverse.Create(manager).Method("Awake").GetValue();
        Assert.Equal(made, manager.surfaces);

        var asphalt = GameContent.Asphalt.effects.material;
        var invisible = made[2].effects.material;
        // Invisible shares asphalt's car modifiers, so driving on it feels like asphalt.
        Assert.Equal(GameContent.Asphalt.inGameCarModifiers, made[2].inGameCarModifiers);
        // For every shader pass, the invisible material has it disabled while asphalt has it
        // enabled.
        Assert.All(Enumerable.Range(0, invisible.passCount).Select(invisible.GetPassName), pass =>
            Assert.Equal((false, true), (invisible.GetShaderPassEnabled(pass), asphalt.GetShaderPassEnabled(pass))));
        // Boost's base colour is asphalt's multiplied channel by channel by (0.3, 0.8, 1), a blue
        // tint.
        Assert.Equal(asphalt.GetColor("_BaseColor") * new Color(0.3f, 0.8f, 1f), made[3].effects.material.GetColor("_BaseColor"));
        Assert.Equal(new Color(1f, 0.84f, 0.22f), made[4].effects.material.GetColor("_Color"));

        // Without Mud, honey is an amber tint of asphalt.
        var honey = Traverse.Create(typeof(HoneyRoad)).Field("_surface");
        // The cached honey surface is saved so HoneyRoad.Make can be run again here and the cache
        // restored afterwards.
        var saved = honey.GetValue();
        // With asphalt as the only surface, HoneyRoad.Make has no mud surface to start from.
        manager.surfaces = new[] { GameContent.Asphalt };
        try
        {
            Assert.Equal(asphalt.GetColor("_BaseColor") * new Color(1f, 0.68f, 0.12f), HoneyRoad.Make(GameContent.Asphalt).effects.material.GetColor("_BaseColor"));
        }
        finally
        {
            manager.surfaces = made.ToArray();
            honey.SetValue(saved);
        }
    }

    [Fact]
    public void SurfacesSwap_AddsOurSurfacesOnce_WhenEverySwapGoesToOne()
    {
        Play.NewGame();
        var description = GameContent.Catalog.First(d => d.name == "MudEverywhere");
        // Applying the spawned swap modifier twice checks that the plugin's surfaces are appended
        // only once.
        var swap = (ObstacleGameModifierSurfacesSwap)description.Spawn(null, Vector3.zero, Quaternion.identity, true, 0);
        swap.ApplyModifier();
        swap.ApplyModifier();
        // The swap sources are asphalt first, then each card's surface in card order, skipping
        // cards that have none.
        Assert.Equal(new[] { GameContent.Asphalt }.Concat(Cards.All.Select(c => c.SurfaceAsset).Where(s => s != null)), swap.surfaceSwaps.Select(s => s.from));
        Assert.All(swap.surfaceSwaps, s => Assert.Equal(GameContent.Mud, s.to));

        // A second swap gets an extra entry that goes to asphalt, so the swaps no longer all lead
        // to one surface and nothing is appended, which leaves 2.
        var mixed = (ObstacleGameModifierSurfacesSwap)description.Spawn(null, Vector3.zero, Quaternion.identity, true, 0);
        mixed.surfaceSwaps.Add(new() { from = GameContent.Mud, to = GameContent.Asphalt });
        mixed.ApplyModifier();
        Assert.Equal(2, mixed.surfaceSwaps.Count);
        GameManager.instance.SetState(GameManager.GameState.End);
    }

    [Fact]
    public void PickerLabel_ShowsOurCardsNameAndText()
    {
        Play.NewGame();
        var element = Object.Instantiate(GameContent.SelectionElement).GetComponent<ObstacleSelectionElement>();
        var bumper = Play.Card("Bumper");
        // A plugin asset shows the card's own name and Text; the carrier itself keeps its own name
        // and an empty description.
        element.Init(bumper.Asset, ObstacleAffixManager.None);
        Assert.Equal(("Bumper", bumper.Text), (element.nameLabel.text, element.descriptionLabel.text));
        element.Init(bumper.Carrier, ObstacleAffixManager.None);
        Assert.Equal(("DonutObstacle", ""), (element.nameLabel.text, element.descriptionLabel.text));
        Object.Destroy(element.gameObject);
    }

    [Fact]
    public void ForceInDraft_DealsOurCardsNewestFirst()
    {
        Play.NewGame();
        var force = Play.ForceInDraft;
        // The last four cards in Cards.All, reversed so the newest comes first.
        var newest = Cards.All.AsEnumerable().Reverse().Take(4).Select(c => c.Asset).ToArray();
        // With forcing off, a deal of four is not expected to be exactly the newest cards.
        Assert.NotEqual(newest, ObstacleManager.instance.GetRandomObstaclesDescriptions(4).Item1.Select(d => d.Item2));
        force.Value = true;
        try
        {
            var dealt = ObstacleManager.instance.GetRandomObstaclesDescriptions(4).Item1;
            Assert.Equal(newest, dealt.Select(d => d.Item2));
            // Each dealt index must resolve back to the same description through
            // GetDescriptionFromIndex.
            Assert.Equal(dealt.Select(d => ObstacleManager.GetDescriptionFromIndex(d.Item1)), newest);
        }
        finally { force.Value = false; }
    }
}
