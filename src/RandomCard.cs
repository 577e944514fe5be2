/*
 * Turns a selected random card into a concrete obstacle and plays the reveal on each card. Roll
 * runs after the game manager records a selection. It filters the catalog by the card's predicate
 * and the lobby rules, picks an index, and writes it both to the manager's private arrays and to
 * the networked index lists. Reveal intercepts each element's SetSelected and stalls until the
 * networked index stops naming the random card. It then starts Flip and allows the selection only
 * after RevealSeconds. RememberFreshLook captures each element's pre-Init appearance for
 * ResetLook, and HoldDraftForReveal delays placement once per draft in which a roll happened.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Effects.MotionEasing;
using Game;
using HarmonyLib;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Sounds.SplitScreenAudio;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EvenMoreCards;

/// <summary>
/// "Random" cards. When one is selected, the server re-rolls its slot into an obstacle that matches the card's filter and the lobby's rules. The roll is published through the server variables the draft already reads. The card then flips over to show the obstacle it became.
/// </summary>
internal static class RandomCard
{
    /// <summary>
    /// Flip turns away over TurnAwaySeconds and back over TurnBackSeconds, 0.9 s together;
    /// RevealSeconds (2.2) covers that plus time to read the result, and also delays obstacle
    /// placement.
    /// </summary>
    private const float TurnAwaySeconds = 0.3f;
    private const float TurnBackSeconds = 0.6f;
    private const float RevealSeconds = 2.2f;
    /// <summary>
    /// How long a random card's selection is held while the networked slot still names the random
    /// card itself; after that it goes through unrevealed.
    /// </summary>
    private const float WaitForRollSeconds = 2f;

    /// <summary>
    /// First time Reveal saw each random element being selected; the WaitForRollSeconds timer runs
    /// from this value.
    /// </summary>
    private static readonly Dictionary<ObstacleSelectionElement, float> WaitingSince = [];
    /// <summary>
    /// When each element's flip started; once an entry exists, Reveal answers from it alone.
    /// </summary>
    private static readonly Dictionary<ObstacleSelectionElement, float> RevealedAt = [];
    /// <summary>
    /// Each element's appearance from before its first Init, written back by ResetLook before the
    /// rolled obstacle is drawn.
    /// </summary>
    private static readonly Dictionary<ObstacleSelectionElement, Look> Fresh = [];
    /// <summary>
    /// Set by Roll and consumed by HoldDraftForReveal, so only drafts that actually rolled get the
    /// extra delay.
    /// </summary>
    private static bool _rolledThisDraft;

    /// <summary>
    /// A description counts as random when some card with a RandomFrom filter uses it as its asset.
    /// </summary>
    private static bool IsRandom(ObstacleDescription d) => Cards.All.Any(c => c.RandomFrom != null && c.Asset == d);

    [HarmonyPatch(typeof(GameManager), "SelectObstacleDescription")]
    [HarmonyPostfix]
    private static void Roll(GameManager __instance, PlayerData player, int obstacleDescriptionIndex)
    {
        // The arrays are read by reflection and changed in place, so the writes below alter the
        // manager's own arrays.
        var manager = Traverse.Create(__instance);
        var players = manager.Field("_playerObstaclesSelection").GetValue<PlayerData[]>();
        var slots = manager.Field("_obstaclesToSelect").GetValue<(int index, ObstacleDescription)[]>();
        var affixes = manager.Field("_obstacleAffixDescriptions").GetValue<(int index, ObstacleAffixDescription)[]>();
        var slot = obstacleDescriptionIndex;
        // Out-of-range slots and picks the manager did not record for this player are ignored, so
        // a rejected selection is not rolled.
        if (players == null || slots == null || affixes == null || slot < 0 || slot >= slots.Length || players[slot] != player)
        {
            return;
        }

        // Only slots still holding a random card are rolled; after a roll the slot holds a real
        // obstacle, so a repeat call finds no card.
        var card = Cards.All.FirstOrDefault(c => c.RandomFrom != null && c.Asset == slots[slot].Item2);
        if (card == null)
        {
            return;
        }

        var obstacles = ObstacleManager.instance;
        var catalog = obstacles.allowedObstacleDescriptions;

        // Only the obstacles the card allows, that are not random cards themselves, and that the lobby's rules permit.
        var pool = ObstacleManager.FilterDescriptionsWithGameRules(
            catalog.Where(d => d?.prefab != null && card.RandomFrom(d) && !IsRandom(d)).ToArray());
        if (pool.Length == 0)
        {
            Plugin.Log.LogWarning($"'{card.Name}': nothing to roll (the lobby's rules ban every candidate); it stays as it is.");
            return;
        }

        // This index is used both to look up the catalog entry and as the networked value that
        // clients resolve with GetDescriptionFromIndex.
        var index = obstacles.GetRandomObstacleIndex(pool);

        var dealt = catalog[index];
        // An affix is added with the manager's modifier chance, so a chance of 0.25 gives about
        // one roll in four; otherwise index 0 with None means no modifier, which the log line
        // checks.
        var affix = Random.value < obstacles.obstacleModifierChance
            ? ObstacleAffixManager.GetRandomAffixWithIndex(dealt)
            : (0, ObstacleAffixManager.None);

        // Local tuples and networked lists are both updated so the manager's logic and the cards'
        // display agree on the rolled obstacle.
        slots[slot] = (index, dealt);
        affixes[slot] = affix;

        // The server's copy, which the draft elements read.
        var selection = __instance.networkVariables;
        selection.obstaclesToSelectIndices[slot] = index;
        selection.obstaclesModifiersIndices[slot] = affix.Item1;

        _rolledThisDraft = true;
        Plugin.Log.LogInfo($"'{card.Name}' -> '{dealt.name}'{(affix.Item1 != 0 ? " (" + affix.Item2?.name + ")" : "")}.");
    }

    /// <summary>
    /// Holds back the selection of a random card until the server's roll arrives, then flips the card over to the rolled obstacle and lets the selection through once the reveal has played.
    /// </summary>
    [HarmonyPatch(typeof(ObstacleSelectionElement), "SetSelected")]
    [HarmonyPrefix]
    private static bool Reveal(ObstacleSelectionElement __instance)
    {
        // Once the flip has begun, the selection passes only RevealSeconds later: a flip started
        // at t=10 passes from t=12.2, and returning false skips the original SetSelected for that
        // call.
        if (RevealedAt.TryGetValue(__instance, out var turned))
        {
            return Time.time - turned >= RevealSeconds;
        }

        if (!IsRandom(__instance.Description))
        {
            return true;
        }

        if (!WaitingSince.TryGetValue(__instance, out var since))
        {
            WaitingSince[__instance] = since = Time.time;
        }

        // Without network state, or with an index outside the list, the selection proceeds
        // unrevealed.
        var network = GameManager.instance?.networkVariables;
        var index = Traverse.Create(__instance).Field("_index").GetValue<int>();
        if (network == null || index < 0 || index >= network.obstaclesToSelectIndices.Count)
        {
            return true;
        }

        // The networked slot still names the random card, so the roll hasn't arrived yet: hold for
        // up to WaitForRollSeconds from the first attempt, then let it through as it is.
        if (ObstacleManager.GetDescriptionFromIndex(network.obstaclesToSelectIndices[index]) == __instance.Description)
        {
            return Time.time - since >= WaitForRollSeconds;
        }

        // A missing modifier entry falls back to affix index 0.
        var indices = network.obstaclesModifiersIndices;
        var affix = index < indices.Count ? indices[index] : 0;
        __instance.StartCoroutine(Flip(__instance, ObstacleManager.GetDescriptionFromIndex(network.obstaclesToSelectIndices[index]), ObstacleAffixManager.GetAffixByIndex(affix)));
        // Recording the start time sends every later call into the early branch at the top.
        RevealedAt[__instance] = Time.time;
        return false;
    }

    private static IEnumerator Flip(ObstacleSelectionElement card, ObstacleDescription rolled, ObstacleAffixDescription affix)
    {
        // Keep the card's own easing from fighting the turn.
        foreach (var easing in card.rotationEasing ?? [])
        {
            if (easing)
            {
                easing.enabled = false;
            }
        }

        var turn = card.mainContainer;
        if (card.rotateSoundsStart)
        {
            SplitScreenAudioManager.PlayStaticClip(card.rotateSoundsStart, 0f, 1f, 1f);
        }

        // Ease-in: the angle is 180·p², so halfway (0.15 s) the card is at 45°, and it nears 180°
        // at the end, where it is turned away.
        for (var elapsed = 0f; elapsed < TurnAwaySeconds; elapsed += Time.deltaTime)
        {
            var progress = elapsed / TurnAwaySeconds;
            turn.rotation = Quaternion.Euler(0f, 180f * progress * progress, 0f);
            yield return null;
        }

        // The card is reset and re-initialized while turned away, so the swap to the rolled
        // obstacle is not seen.
        ResetLook(card);
        card.Init(rolled, affix);
        if (card.cardBack)
        {
            card.cardBack.gameObject.SetActive(true);
        }

        // Ease-out: p runs from 1 down to 0, so the angle drops quickly at first and settles;
        // halfway it is again at 45°.
        for (var elapsed = 0f; elapsed < TurnBackSeconds; elapsed += Time.deltaTime)
        {
            var progress = 1f - elapsed / TurnBackSeconds;
            turn.rotation = Quaternion.Euler(0f, 180f * progress * progress, 0f);
            yield return null;
        }

        // The loops end short of their last value because elapsed grows by frame time, so the
        // final rotation is set exactly here.
        turn.rotation = Quaternion.identity;
        if (card.rotateSoundsEnd)
        {
            SplitScreenAudioManager.PlayStaticClip(card.rotateSoundsEnd, 0f, 1f, 1f);
        }
    }

    /// <remarks>
    /// Restores the look the element had before its first Init, so the rolled obstacle is drawn on a clean card.
    /// </remarks>
    private static void ResetLook(ObstacleSelectionElement card)
    {
        // An element with no captured look keeps whatever its previous Init left.
        if (!Fresh.TryGetValue(card, out var look))
        {
            return;
        }

        card.backgroundImage.sprite = look.Background;
        card.previewImage.enabled = look.Preview;
        card.border.enabled = look.Border;
        card.backgroundOutline.enabled = look.Outline;
        card.backgroundGraphic.enabled = look.Graphic;
        card.iconsContainer.gameObject.SetActive(look.Icons);
        card.rarityIconHolder.gameObject.SetActive(look.Rarity);
        card.backgroundOutline.rectTransform.offsetMin = look.OutlineMin;
        card.backgroundOutline.rectTransform.offsetMax = look.OutlineMax;
        card.backgroundMainContainer.offsetMin = look.MainMin;
        card.backgroundMainContainer.offsetMax = look.MainMax;
        card.nameContainer.anchoredPosition = look.Name;
    }

    [HarmonyPatch(typeof(ObstacleSelectionElement), "Init")]
    [HarmonyPrefix]
    private static void RememberFreshLook(ObstacleSelectionElement __instance)
    {
        var card = __instance;
        // Only the first Init of an element not yet initialized is captured, so the stored look is
        // its blank state rather than an obstacle's.
        if (Traverse.Create(card).Field("_isInit").GetValue<bool>() || Fresh.ContainsKey(card))
        {
            return; // A redraw of the same element - nothing new to remember.
        }

        Fresh[card] = new Look
        {
            Background = card.backgroundImage.sprite,
            Preview = card.previewImage.enabled,
            Border = card.border.enabled,
            Outline = card.backgroundOutline.enabled,
            Graphic = card.backgroundGraphic.enabled,
            Icons = card.iconsContainer.gameObject.activeSelf,
            Rarity = card.rarityIconHolder.gameObject.activeSelf,
            OutlineMin = card.backgroundOutline.rectTransform.offsetMin,
            OutlineMax = card.backgroundOutline.rectTransform.offsetMax,
            MainMin = card.backgroundMainContainer.offsetMin,
            MainMax = card.backgroundMainContainer.offsetMax,
            Name = card.nameContainer.anchoredPosition
        };
    }

    /// <summary>
    /// Delays the coroutine WaitAndGoToPlacingObstacles returned, so the reveal can play out before obstacles are placed.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "WaitAndGoToPlacingObstacles")]
    [HarmonyPostfix]
    private static void HoldDraftForReveal(ref IEnumerator __result)
    {
        // Only a draft in which Roll ran gets the delay, and clearing the flag leaves the next
        // draft unarmed.
        if (!_rolledThisDraft)
        {
            return;
        }

        _rolledThisDraft = false;
        // The original coroutine is wrapped rather than replaced, so its own steps still run after
        // the pause.
        __result = After(RevealSeconds, __result);
    }

    private static IEnumerator After(float seconds, IEnumerator then)
    {
        yield return new WaitForSeconds(seconds);
        // The wrapped enumerator is stepped by hand and each yielded value is forwarded, so waits
        // it yields are still honoured by Unity's scheduler.
        while (then.MoveNext())
        {
            yield return then.Current;
        }
    }

    /// <summary>
    /// Snapshot of the visual state that ResetLook writes back.
    /// </summary>
    private class Look
    {
        public Sprite Background;
        public bool Preview, Border, Outline, Graphic, Icons, Rarity;
        public Vector2 OutlineMin, OutlineMax, MainMin, MainMax;
        public Vector2 Name;
    }
}
