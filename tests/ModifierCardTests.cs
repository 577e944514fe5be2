/*
 * Checks the cards that act as game modifiers instead of placed obstacles. Play.Round plays a card
 * for one round, can call a callback with each frame number, and returns the captured log. Most
 * effects are tied to a OneRound that becomes active at the next Playing state and ends when the
 * round ends, so a follow-up "No Brakes" round is used to see an effect go away. Config values on
 * Plugin and private statics reached through Traverse are changed only inside try/finally and
 * restored to their defaults for the tests that follow.
 */
using System.Collections.Generic;
using System.Linq;
using Effects;
using Game;
using HarmonyLib;
using Obstacles;
using Obstacles.ObstacleGameModifiers;
using UnityEngine;
using World;
using Xunit;
using State = Game.GameManager.GameState;

namespace EvenMoreCards.Tests;

public class ModifierCardTests
{
    [Fact]
    public void ModifierCard_RunsTheCardInsteadOfTheCarriersOwnEffect()
    {
        Play.NewGame();
        Assert.Contains("Played 'No Brakes'.", Play.Round("No Brakes"));
        // No Brakes sets maxSpeed to 25, but the first stock modifier, applied on its own, still
        // brings it to 20 after a frame.
        Assert.Equal(25f, Play.Car(0).maxSpeed);
        var plain = (ObstacleGameModifier)GameContent.Catalog[0].Spawn(null, Vector3.zero, Quaternion.identity, true, 0);
        plain.ApplyModifier();
        EngineLoop.Frame();
        Assert.Equal(20f, Play.Car(0).maxSpeed, 3);
    }

    [Fact]
    public void RemoveAllPeas_DeletesEveryPeaAndNothingElse()
    {
        Play.NewGame();
        Play.Round("Pea Cluster");
        // The cluster's scatter obstacle is kept so the test can check it survives the removal.
        var scatter = Play.Placed<ObstacleScatter>();
        // The single Pea Cluster round left six peas, and all of them are counted.
        Assert.Contains("Remove All Peas: 6 pea(s).", Play.Round("Remove All Peas"));
        Assert.DoesNotContain(ObstacleManager.AllObstacles, o => o.description.name == "Pea");
        Assert.Contains(scatter, ObstacleManager.AllObstacles);
    }

    [Fact]
    public void Drunk_SwaysEveryGameCameraForOneRound_AndReversesSteering()
    {
        Play.NewGame();
        // Reads Drunk's private OneRound to get the round start time that the sway formula below
        // needs.
        var start = Traverse.Create(typeof(Drunk)).Field("Round").GetValue<OneRound>();
        void Swayed()
        {
            foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
            {
                // t is the number of seconds between the start of the round and the moment the
                // camera was drawn.
                var t = camera.DrawnAt - start.StartTime;
                // The sway ramps linearly to the full DrunkStrength over the first 2 s, so at t =
                // 1 it is at half strength and from t = 2 on at full strength.
                var ramp = Mathf.Clamp01(t / 2f) * Plugin.DrunkStrength.Value;
                var sway = Quaternion.Euler(Mathf.Sin(t * 1.3f + 2f) * 3.5f * ramp, (Mathf.Sin(t * 0.6f + 1f) * 5f + Mathf.Sin(t * 1.9f) * 1.5f) * ramp,
                    (Mathf.Sin(t * 0.9f) * 12f + Mathf.Sin(t * 2.6f) * 4f) * ramp);
                // The drawn rotation must equal the transform's rotation turned by the sway,
                // within 0.1 degree.
                Assert.True(Quaternion.Angle(camera.transform.rotation * sway, camera.DrawnRotation) < 0.1f);
                Assert.Equal(60f + (Mathf.Sin(t * 1.7f) * 9f + Mathf.Sin(t * 0.4f) * 5f) * ramp, camera.DrawnFieldOfView, 3);
                // fieldOfView stays 60: the sway changes only what is drawn, not the camera's own
                // settings.
                Assert.Equal(60f, camera.fieldOfView);
            }
        }
        // Sway is checked at frame 40 during the round and again after it ends.
        Play.Round("Drunk", frame => { if (frame == 40) Swayed(); });
        Swayed();
        // With reverse steering on, every controller ends with Steer -1, compared with the +1 seen
        // when the setting is off.
        Assert.All(GameManager.Players, p => Assert.Equal(-1f, p.controller.Steer));

        Plugin.DrunkReverseSteer.Value = false;
        try { Play.Round("Drunk"); }
        finally { Plugin.DrunkReverseSteer.Value = true; }
        Assert.Equal(1f, Play.Car(0).Steer);

        Play.Round("No Brakes");
        // In a round after Drunk, the drawn rotation matches the transform again and steering is
        // normal.
        var still = Resources.FindObjectsOfTypeAll<Camera>()[0];
        Assert.True(Quaternion.Angle(still.transform.rotation, still.DrawnRotation) < 0.1f);
        Assert.Equal(1f, Play.Car(0).Steer);
    }

    [Fact]
    public void TrainHorn_PlaysTheHornAndStallsTheOtherCar()
    {
        Play.NewGame();
        // Flat speeds per frame for car 1, which gets stalled, and for car 0, which holds the horn
        // card.
        var (hop, other, holder) = (0f, new Dictionary<int, float>(), new Dictionary<int, float>());
        var log = Play.Round("Train Horn", frame =>
        {
            other[frame] = Play.Flat(Play.Car(1).sphereRigidbody.velocity);
            holder[frame] = Play.Flat(Play.Car(0).sphereRigidbody.velocity);
            if (frame == 40) hop = Play.Car(1).sphereRigidbody.velocity.y;
        });
        Assert.Contains("Sound: TrainHorn (volume 1.00, pitch 1.00)", log);
        Assert.True(other[39] > 0f && holder[40] > 0f);
        // Car 1 is still moving at frame 39 and stopped dead at frame 40, the frame of the honk.
        Assert.Equal(0f, other[40]);
        // The hop is read one fixed step after it is set, so gravity has already taken 9.81 ×
        // fixedDeltaTime off StallHop; with a 0.02 s step that is 0.1962.
        Assert.Equal(Plugin.StallHop.Value - 9.81f * Time.fixedDeltaTime, hop, 3);
        // The honk at frame 90 is inside the cooldown: once down again, the car drives on.
        Assert.True(other[120] > 0f);
    }

    [Fact]
    public void TrainHorn_StallsAgainAfterItsCooldown_NeedsTheCard_AndLastsOneRound()
    {
        Play.NewGame();
        var stalled = new List<int>();
        // Samples frames 40, 90, 140 and so on, and records a stall when car 1 is rising faster
        // than 5.
        void Watch(int frame) { if (frame % 50 == 40 && Play.Car(1).sphereRigidbody.velocity.y > 5f) stalled.Add(frame); }
        // With a 1.5 s cooldown the honk at 90 is still refused but the one at 140 stalls again;
        // the default of 10 s is put back afterwards.
        Plugin.HornCooldown.Value = 1.5f;
        try { Play.Round("Train Horn", Watch); }
        finally { Plugin.HornCooldown.Value = 10f; }
        Assert.Equal(new[] { 40, 140 }, stalled);

        Play.Round("No Brakes", frame =>
        {
            if (frame == 10)
            {
                var before = Play.Flat(Play.Car(0).sphereRigidbody.velocity);
                // Without the Train Horn card, a honk from car 1 leaves car 0's speed unchanged
                // and adds no stall.
                Play.Output(Play.Car(1).GetComponent<CarEffects>().Honk);
                Assert.Equal(before, Play.Flat(Play.Car(0).sphereRigidbody.velocity));
            }
            Watch(frame);
        });
        Assert.Equal(new[] { 40, 140 }, stalled);

        var assets = Traverse.Create(typeof(Bundle)).Field("_assets");
        var saved = assets.GetValue();
        // Clearing the bundle's assets and the sound-loaded flag makes TrainHorn try to load its
        // sound again with no bundle.
        assets.SetValue(null);
        Traverse.Create(typeof(TrainHorn)).Field("_soundLoaded").SetValue(false);
        try { Play.Round("Train Horn"); }
        finally
        {
            assets.SetValue(saved);
            // The flag is cleared again so the next use reloads the real sound from the restored
            // bundle.
            Traverse.Create(typeof(TrainHorn)).Field("_soundLoaded").SetValue(false);
        }
        // Without its clip, the horn still plays through the car's honk source at pitch 0.45.
        Assert.Equal(0.45f, Play.Car(0).GetComponent<CarEffects>().honkAudioSource.pitch);
    }

    [Fact]
    public void PeasEverywhere_TurnsPlacedObstaclesIntoPeas()
    {
        Play.NewGame();
        Play.Round("Bumper");
        var donut = Play.Placed<Obstacle>();
        var center = donut.center.position;
        // A character and a TurboExtra are spawned because these must survive Peas Everywhere.
        var chicken = GameContent.Catalog.First(d => d.type == ObstacleType.Character).Spawn(null, Vector3.zero, Quaternion.identity, true, 0);
        var extra = GameContent.Catalog.First(d => d.name == "TurboExtra").Spawn(null, Vector3.zero, Quaternion.identity, true, 0);
        Assert.Contains("Peas Everywhere: 2 object(s) turned into peas.", Play.Round("Peas Everywhere"));
        Assert.False(donut);
        Assert.True(chicken && extra);
        // The pea that replaced the donut sits at the donut's centre and belongs to player 0, who
        // placed the bumper.
        var pea = ObstacleManager.AllObstacles.Single(o => o.description.name == "Pea" && o.transform.position == center);
        Assert.Equal(GameManager.Players[0], pea.playerInfos);
    }

    [Fact]
    public void RcMode_MakesEveryCarTinyAndFastForOneRound()
    {
        Play.NewGame();
        Play.Round("RC Mode");
        Assert.All(GameManager.Players.Select(p => p.controller), car =>
            Assert.Equal((0.3f, 100f, 26.4f), (car.transform.localScale.x, car.maxSpeed, car.speed)));
        Play.Round("No Brakes");
        // One round later car 1 is back to scale 1 and maxSpeed 25.
        Assert.Equal((1f, 25f), (Play.Car(1).transform.localScale.x, Play.Car(1).maxSpeed));
    }

    [Fact]
    public void LowGravity_ScalesGravityForOneRound_ButNotTheJumpSpeed()
    {
        Play.NewGame();
        var (low, normal) = (0f, 0f);
        Play.Round("Low Gravity", frame =>
        {
            if (frame != 0) return;
            // One step of the lowered gravity is added back, so low is the upward speed the car
            // started with.
            low = Play.Car(0).sphereRigidbody.velocity.y + 0.4f * 9.81f * Time.fixedDeltaTime;
            Assert.Equal(-0.4f * 9.81f, GravityShapesManager.GetGravityAtPoint(Vector3.zero).y, 3);
            Assert.Equal(-0.4f * 9.81f, GravityShapesManager.GetGravityAtPoint(Vector3.zero, out _).y, 3);
        });
        Play.Round("No Brakes", frame => { if (frame == 0) normal = Play.Car(0).sphereRigidbody.velocity.y + 9.81f * Time.fixedDeltaTime; });
        // Gravity is scaled to 0.4, but the jump speed in the first frame matches that of a normal
        // round.
        Assert.Equal(normal, low, 3);
        // After the round, the car's gravity is back to the full -9.81.
        Assert.Equal(-9.81f, Play.Car(0).Gravity.y, 3);
    }

    [Fact]
    public void Shrink_StacksUntilTheGameIsSetUpAgainOrOverOrANewManagerAppears()
    {
        Play.NewGame();
        // The fraction of size kept per play: a ShrinkPercent of 20 gives 0.8, and two plays give
        // 0.64.
        var keep = 1f - Plugin.ShrinkPercent.Value / 100f;
        Play.Round("-10%");
        Assert.Equal(keep, Play.Car(0).transform.localScale.x, 3);
        Play.Round("-10%");
        // A round without Shrink in between shows that the shrink outlasts its round, unlike the
        // one-round cards.
        Play.Round("No Brakes");
        Assert.Equal(keep * keep, Play.Car(1).transform.localScale.x, 3);
        foreach (var state in new[] { State.GameSetup, State.GameOver })
        {
            Play.Round("-10%");
            // Entering GameSetup or GameOver resets every car to full size.
            GameManager.instance.SetState(state);
            EngineLoop.Frame();
            Assert.Equal(1f, Play.Car(0).transform.localScale.x);
        }
        // A game left without a game-over, then a new game under a new manager, with no Shrink
        // play yet; the other tests go on under the first manager.
        Play.Round("-10%");
        var first = GameManager.instance;
        // A new GameManager stands in for a new game: the shrink left from the unfinished game
        // must not carry over to it.
        var next = new GameObject("GameManager").AddComponent<GameManager>();
        Play.NewGame();
        Play.Round("No Brakes");
        var scale = Play.Car(0).transform.localScale.x;
        Object.Destroy(next.gameObject);
        // The first manager is made the instance again because the remaining tests run under it.
        GameManager.instance = first;
        Assert.Equal(1f, scale);
    }

    [Fact]
    public void NoBrakes_ReverseNeitherSlowsNorReversesAnyCar()
    {
        Play.NewGame();
        var speeds = new List<float>();
        Play.Round("No Brakes", frame =>
        {
            foreach (var car in GameManager.Players.Select(p => p.controller))
                if (frame == 20) car.sphereRigidbody.velocity = car.transform.forward * 10f;
                else if (frame > 40) speeds.Add(Vector3.Dot(car.sphereRigidbody.velocity, car.transform.forward));
        });
        Assert.All(speeds, speed => Assert.Equal(10f, speed, 2));
    }

    [Fact]
    public void OneRound_ArmsForTheNextPlayingState_AndEndsWithTheRound()
    {
        Play.NewGame();
        var game = GameManager.instance;
        var round = new OneRound();
        var ended = 0;
        round.Ended += () => ended++;
        // Arming outside Playing does not make the round active; it waits for the next Playing
        // state.
        round.Arm();
        Assert.False(round.Active);
        game.SetState(State.Playing);
        Assert.True(round.Active);
        // Arming again while the round is active is followed by End, which ends it with Ended
        // raised exactly once.
        round.Arm();
        game.SetState(State.End);
        Assert.Equal((false, 1), (round.Active, ended));
        // Menu and Initializing also end an active round, and it is armed again for the next loop.
        foreach (var end in new[] { State.Menu, State.Initializing })
        {
            game.SetState(State.Playing);
            Assert.True(round.Active);
            game.SetState(end);
            Assert.False(round.Active);
            round.Arm();
        }
        // The game is left in the End state.
        game.SetState(State.End);
    }
}
