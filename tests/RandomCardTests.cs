/*
 * Checks the cards that turn into another card when picked. A round is played with one of them,
 * then player 1's slot is read back from the game manager's private arrays, the network variables,
 * the log, the placed obstacle and the flipped selection element, and all of them must agree.
 * Random Item must roll a non-Extra, Random Modifier an Extra. Banned or random cards must never
 * be rolled, and a lobby that bans every candidate leaves the card unchanged.
 */
using System.Linq;
using Game;
using HarmonyLib;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EvenMoreCards.Tests;

public class RandomCardTests
{
    /// <summary>
    /// Picks the element showing a description at the given slot by its private _index; elements
    /// with no Description are skipped, and Single throws unless exactly one element matches.
    /// </summary>
    private static ObstacleSelectionElement Element(int slot) => Resources.FindObjectsOfTypeAll<ObstacleSelectionElement>()
        .Single(e => e.Description != null && Traverse.Create(e).Field("_index").GetValue<int>() == slot);

    /// <summary>
    /// Packs everything visible on a card face into one tuple so two elements compare with a single
    /// Assert.Equal; rotation only counts as whether it is within 0.1 degrees of upright.
    /// </summary>
    private static object Look(ObstacleSelectionElement e) => (e.backgroundImage.sprite, e.previewImage.enabled, e.border.enabled, e.backgroundOutline.enabled,
        e.backgroundGraphic.enabled, e.rarityIconHolder.gameObject.activeSelf, e.backgroundMainContainer.offsetMin, e.nameContainer.anchoredPosition,
        e.nameLabel.text, Quaternion.Angle(e.mainContainer.rotation, Quaternion.identity) < 0.1f);

    // A round whose draw deals no random card, so no pick in it is rolled.
    private static string PlainRound(string card)
    {
        var banned = ObstacleManager.instance.bannedByLobby;
        // Clear in finally empties the whole set, so the lobby has no bans after this round, even
        // when the round throws.
        banned.UnionWith(Cards.All.Where(c => c.RandomFrom != null).Select(c => c.Asset));
        try { return Play.Round(card); }
        finally { banned.Clear(); }
    }

    // Plays the card in a lobby that bans Peas Everywhere; gives the description player 1's slot
    // became, after checking what every roll shows: the lobby allows it, the server's arrays and
    // the network agree, the log names it, it is placed, and the card flipped to it on a fresh look.
    private static ObstacleDescription Rolled(string card)
    {
        var banned = Play.Card("Peas Everywhere").Asset;
        // The ban must hold while the round plays so the roll has to avoid it.
        ObstacleManager.instance.bannedByLobby.Add(banned);
        string log;
        try { log = Play.Round(card); }
        finally { ObstacleManager.instance.bannedByLobby.Clear(); }
        var game = GameManager.instance;
        var slot = GameManager.Players[0].selectedObstacleIndex.Value;
        // The same slot indexes the network arrays and the private tuple arrays, which is how the
        // sources are compared below.
        var index = game.networkVariables.obstaclesToSelectIndices[slot];
        var rolled = ObstacleManager.GetDescriptionFromIndex(index);
        var affix = ObstacleAffixManager.GetAffixByIndex(game.networkVariables.obstaclesModifiersIndices[slot]);
        Assert.Equal((index, rolled), Traverse.Create(game).Field("_obstaclesToSelect").GetValue<(int, ObstacleDescription)[]>()[slot]);
        Assert.Equal(affix, Traverse.Create(game).Field("_obstacleAffixDescriptions").GetValue<(int, ObstacleAffixDescription)[]>()[slot].Item2);
        Assert.Contains($"'{card}' -> '{rolled.name}'", log);
        Assert.Matches(@"picked '.+' after 2\.2\d s; placing after 3\.2\d s", log);
        Assert.Contains("from CardRotateEnd", log);
        Assert.Equal(rolled, Play.Placed<Obstacle>().description);
        Assert.NotEqual(banned, rolled);
        Assert.DoesNotContain(Cards.All, c => c.RandomFrom != null && c.Asset == rolled);
        var flipped = Element(slot);
        // A fresh element built straight from the rolled description and affix is the reference
        // for how the flipped card must look; it is destroyed once compared.
        var fresh = Object.Instantiate(GameContent.SelectionElement).GetComponent<ObstacleSelectionElement>();
        fresh.Init(rolled, affix);
        Assert.Equal(Look(fresh), Look(flipped));
        Object.Destroy(fresh.gameObject);
        // A following round with no random card must place after about 1.0 s again, so the longer
        // wait does not carry over.
        Assert.Matches(@"placing after 1\.0\d s", PlainRound("No Brakes"));
        return rolled;
    }

    // With ForceInDraft, player 2's pick, the last of the draft, is Random Modifier.
    [Fact]
    public void RandomCard_PickedLast_HoldsItsOwnDraftOnly()
    {
        Play.NewGame();
        Play.ForceInDraft.Value = true;
        string log;
        try { log = Play.Round("Drunk"); }
        finally { Play.ForceInDraft.Value = false; }
        Assert.Contains("'Random Modifier' -> '", log);
        // About 3.2 s, as in Rolled: the random card drawn last still gets the longer wait before
        // placing.
        Assert.Matches(@"placing after 3\.2\d s", log);
        Assert.Matches(@"placing after 1\.0\d s", PlainRound("No Brakes"));
    }

    [Fact]
    public void RandomItem_BecomesARandomObstacleThatIsNoExtra()
    {
        Play.NewGame();
        Assert.NotEqual(ObstacleType.Extra, Rolled("Random Item").type);
    }

    [Fact]
    public void RandomModifier_BecomesARandomExtra()
    {
        Play.NewGame();
        Assert.Equal(ObstacleType.Extra, Rolled("Random Modifier").type);
    }

    [Fact]
    public void RandomCard_StaysWhenTheLobbyBansEveryCandidate_AndOtherPicksPassAtOnce()
    {
        Play.NewGame();
        var banned = ObstacleManager.instance.bannedByLobby;
        var force = Play.ForceInDraft;
        var randomItem = Play.Card("Random Item").Asset;
        // Bans every non-Extra description that is not itself a random card, so Random Item has
        // nothing left to roll.
        banned.UnionWith(ObstacleManager.instance.allowedObstacleDescriptions.Where(d => d.type != ObstacleType.Extra && Cards.All.All(c => c.RandomFrom == null || c.Asset != d)));
        force.Value = true;
        try
        {
            var log = Play.Round("Random Item");
            Assert.Contains("'Random Item': nothing to roll (the lobby's rules ban every candidate); it stays as it is.", log);
            // About 2.0 s instead of the 2.2 s in Rolled: with nothing to roll, the pick comes
            // earlier.
            Assert.Matches(@"picked 'Random Item' after 2\.0\d s", log);
            Assert.Equal(randomItem, Play.Placed<Obstacle>().description);
        }
        finally
        {
            banned.Clear();
            force.Value = false;
        }
        var other = Element(3);
        var description = other.Description;
        // Turning selection off and on again must leave another slot selected with the description
        // it showed.
        other.SetSelected(false);
        other.SetSelected(true);
        Assert.Equal((true, description), (other.IsSelected, other.Description));
    }
}
