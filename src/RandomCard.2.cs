using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Game;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using UnityEngine;
using Effects;
using Sounds.SplitScreenAudio;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace EvenMoreCards;

internal static class RandomCard
{
    /// <summary>
    /// The flip itself takes 0.3 + 0.6 = 0.9 s. The rest of the 2.2 s keeps the rolled face on show
    /// before the card counts as selected.
    /// </summary>
    private const float RevealSeconds     = 2.2f;
    // When each random card was first asked to show, so it waits on its own clock.
    private static readonly Dictionary<ObstacleSelectionElement, float> WaitingSince = new();
    // The reveal: a turn away, a repaint, a turn back the right way round.
    private const float TurnAwaySeconds   = 0.3f;
    private const float TurnBackSeconds   = 0.6f;
    private const float WaitForRollSeconds = 2f;
    // Cards whose flip has started, and when.
    private static readonly Dictionary<ObstacleSelectionElement, float> RevealedAt = new();
    // Set when a card was rolled this draft, so the move to placing waits for the reveal.
    private static bool _rolledThisDraft;

    /// <summary>
    /// A description is random when some card with a RandomFrom filter uses it as its asset.
    /// </summary>
    private static bool IsRandom(ObstacleDescription d) =>
        Cards.All.Any(c => c.RandomFrom != null && c.Asset == (UnityEngine.Object)d);

    [HarmonyPatch(typeof(GameManager), nameof(GameManager.SelectObstacleDescription))]
    [HarmonyPostfix]
    private static void Roll(GameManager __instance, PlayerData player, int obstacleDescriptionIndex)
    {
        // The draft arrays are private fields, so they are reached through Traverse.
        var g  = Traverse.Create(__instance);
        var sel = g.Field("_playerObstaclesSelection").GetValue<PlayerData[]>();
        var data = g.Field("_obstaclesToSelect").GetValue<(int, ObstacleDescription)[]>();
        var aff  = g.Field("_obstacleAffixDescriptions").GetValue<(int, ObstacleAffixDescription)[]>();
        int slot = obstacleDescriptionIndex;
        // Only the player who holds this slot may trigger its roll. A bad index or missing arrays
        // leave the draft untouched.
        if (sel == null || data == null || aff == null || slot < 0 || slot >= data.Length || sel[slot] != player) return;

        var card = Cards.All.FirstOrDefault(c => c.RandomFrom != null && c.Asset == data[slot].Item2);
        if (card == null) return;                                      // not a random card

        var obs    = ObstacleManager.instance;
        var all    = obs.allowedObstacleDescriptions;
        // The lobby's rules apply to a rolled card too, through the same filter the game's
        // own draws use.
        var pool   = ObstacleManager.FilterDescriptionsWithGameRules(all
            .Where(d => d != null && d.prefab != null && card.RandomFrom(d) && !IsRandom(d)).ToArray());
        if (pool.Length == 0) { Plugin.Log.LogWarning($"'{card.Name}': nothing to roll (the lobby's rules ban every candidate); it stays as it is."); return; }

        // idx is used as a position in the allowed list. That same index is stored in the slot,
        // sent over the network, and read back through GetDescriptionFromIndex.
        int idx    = obs.GetRandomObstacleIndex(pool, null, 0);        // the game's own roll
        var desc   = all[idx];
        // Uses the same affix chance as the game. Otherwise the affix is None, sent as index 0.
        var affix  = Random.value < obs.obstacleModifierChance
            ? ObstacleAffixManager.GetRandomAffixWithIndex(desc)
            : (0, ObstacleAffixManager.None);

        data[slot] = (idx, desc);                                      // rewrite only our slot,
        aff[slot]  = affix;                                            // locally and in the
        // Reveal reads these network indices to find the rolled face.
        __instance.networkVariables.obstaclesToSelectIndices[slot]    = idx;   // network variables
        __instance.networkVariables.obstaclesModifiersIndices[slot]   = affix.Item1;
        _rolledThisDraft = true;
        Plugin.Log.LogInfo($"'{card.Name}' -> '{desc.name}'{(affix.Item1 != 0 ? $" ({affix.Item2?.name})" : "")}.");
    }

    // Keeps a random card from being marked as selected until its rolled face has been
    // shown; once the rolled result has arrived, the card flips to it instead.
    [HarmonyPatch(typeof(ObstacleSelectionElement), nameof(ObstacleSelectionElement.SetSelected))]
    [HarmonyPrefix]
    private static bool Reveal(ObstacleSelectionElement __instance)
    {
        // Once the flip has started, selection waits 2.2 s from its start. Later calls do not
        // restart the wait.
        if (RevealedAt.TryGetValue(__instance, out float since))
            return Time.time - since >= RevealSeconds; // the turn is enough: repaints don't buy waiting

        if (!IsRandom(__instance.Description)) return true;
        // The first request starts this card's own 2 s wait for the roll.
        if (!WaitingSince.TryGetValue(__instance, out float first)) WaitingSince[__instance] = first = Time.time;
        var vars = GameManager.instance?.networkVariables;
        int i = Traverse.Create(__instance).Field("_index").GetValue<int>();
        if (vars == null || i < 0 || i >= vars.obstaclesToSelectIndices.Count) return true;
        var actual = ObstacleManager.GetDescriptionFromIndex(vars.obstaclesToSelectIndices[i], false);
        // No rolled face yet: stay face-down, for at most WaitForRollSeconds.
        if (actual == __instance.Description) return Time.time - first >= WaitForRollSeconds;

        int affixIndex = i < vars.obstaclesModifiersIndices.Count ? vars.obstaclesModifiersIndices[i] : 0;
        __instance.StartCoroutine(Flip(__instance, actual, ObstacleAffixManager.GetAffixByIndex(affixIndex)));
        // Recorded here so later calls fall into the RevealedAt branch and never start a second
        // flip.
        RevealedAt[__instance] = Time.time;
        return false; // the game's own selection doesn't run: it would paint the old face back in
    }

    // The flip: stop the game's own rotation easings (they'd fight the rotation driven here),
    // turn away, repaint, and turn back.
    private static IEnumerator Flip(ObstacleSelectionElement card,
                                    ObstacleDescription rolled,
                                    ObstacleAffixDescription affix)
    {
        foreach (var easing in (card.rotationEasing ?? new Effects.MotionEasing.EasedRotation[0]))
            if (easing) easing.enabled = false;

        var turn = card.mainContainer;
        if (card.rotateSoundsStart)
            SplitScreenAudioManager.PlayStaticClip(card.rotateSoundsStart, 0f, 1f, 1f);

        float t = 0f;
        while (t < TurnAwaySeconds)
        {
            float p = t / TurnAwaySeconds;
            // p² eases in: halfway through the time, the card has turned 45°.
            turn.rotation = Quaternion.Euler(0f, 180f * p * p, 0f); // slow start
            yield return null;
            // t grows after the yield, so the first frame draws the start angle.
            t += Time.deltaTime;
        }

        // The repaint happens at 180°, while the face is turned away.
        card.Init(rolled, affix); // repaints the face

        if (card.cardBack) card.cardBack.gameObject.SetActive(true);
        t = 0f;
        while (t < TurnBackSeconds)
        {
            // p runs from 1 down to 0, so the turn back slows into its rest.
            float p = 1f - t / TurnBackSeconds;
            turn.rotation = Quaternion.Euler(0f, 180f * p * p, 0f);
            yield return null;
            t += Time.deltaTime;
        }
        turn.rotation = Quaternion.identity; // settled, whatever the curve's last step landed on
        if (card.rotateSoundsEnd)
            SplitScreenAudioManager.PlayStaticClip(card.rotateSoundsEnd, 0f, 1f, 1f);
    }

    // When a card was rolled this draft, the move to placing waits RevealSeconds longer
    // so the flip can play out.
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.WaitAndGoToPlacingObstacles))]
    [HarmonyPostfix]
    private static void HoldDraftForReveal(ref IEnumerator __result)
    {
        if (!_rolledThisDraft) return;
        // The flag is cleared so only this draft's move is delayed.
        _rolledThisDraft = false;
        __result = After(RevealSeconds, __result);
    }

    private static IEnumerator After(float seconds, IEnumerator then)
    {
        yield return new WaitForSeconds(seconds);
        while (then.MoveNext()) yield return then.Current;
    }
}
