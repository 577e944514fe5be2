// The start: plays the game's part around the plug-in. It loads the plug-in as BepInEx would,
// sets the game up, prints the new cards, then plays one round for each card named.
using System;
using System.Collections.Generic;
using System.Linq;
using EvenMoreCards;
using Effects;
using Game;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGameModifiers;
using UnityEngine;
using World;
using Object = UnityEngine.Object;

public static class Example
{
    private const int DraftSlots = 4;
    private const int RoundFrames = 150;
    private static readonly List<ObstacleSelectionElement> Elements = new();
    private static int _rounds;

    public static int Main(string[] args)
    {
        SetUp();
        var unknown = args.Where(name => Cards.All.All(card => card.Name != name)).ToList();
        if (unknown.Count > 0)
        {
            Console.WriteLine($"Unknown card(s): {string.Join(", ", unknown)}. Known: {string.Join(", ", Cards.All.Select(c => c.Name))}.");
            return 1;
        }
        foreach (var name in args)
        {
            Round(name);
            Report();
        }
        GameManager.instance.SetState(GameManager.GameState.GameOver);
        return 0;
    }

    // Once: the plug-in is loaded as BepInEx loads one (an object of its own, Awake at once),
    // then the game sets itself up.
    public static void SetUp()
    {
        if (GameContent.Catalog != null) return;
        new GameObject("EvenMoreCards").AddComponent<Plugin>();
        GameContent.Load();
        new GameObject("SurfaceManager").AddComponent<SurfaceManager>();
        new GameObject("ObstacleManager").AddComponent<ObstacleManager>();
        foreach (var card in Cards.All.Where(c => c.Asset != null))
            Console.WriteLine($"New card: {card.Name}, {card.Asset.rarity}, carried by {card.Carrier.name}");
        GameManager.instance.SetState(GameManager.GameState.GameSetup);
    }

    // One round: the draft, player 1's pick of the card, placing it, the race, the end.
    public static void Round(string cardName, Action<int> onFrame = null)
    {
        var game = GameManager.instance;
        var players = GameManager.Players;
        var card = Cards.All.First(c => c.Name == cardName).Asset;
        var catalog = ObstacleManager.instance.allowedObstacleDescriptions;
        game.SetState(GameManager.GameState.ObstacleSelection);
        var (draw, affixes) = ObstacleManager.instance.GetRandomObstaclesDescriptions(DraftSlots);
        if (draw.All(d => d.Item2 != card))
            (draw[0], affixes[0]) = ((Array.IndexOf(catalog, card), card), (0, ObstacleAffixManager.None));
        game.DealObstacles(draw, affixes);
        Elements.ForEach(e => Object.Destroy(e.gameObject));
        Elements.Clear();
        for (var i = 0; i < draw.Length; i++)
        {
            Elements.Add(Object.Instantiate(GameContent.SelectionElement).GetComponent<ObstacleSelectionElement>());
            Elements[i].SetIndex(i);
            Elements[i].Init(draw[i].Item2, affixes[i].Item2);
            Console.WriteLine($"Slot {i + 1}: '{Elements[i].nameLabel.text}', \"{Elements[i].descriptionLabel.text}\"");
        }

        // Player 1 picks the card and player 2 the next slot; frames run until the pick goes
        // through and the game moves on to placing.
        var slot = Array.FindIndex(draw, d => d.Item2 == card);
        game.SelectObstacleDescription(players[0], slot);
        game.SelectObstacleDescription(players[1], (slot + 1) % draw.Length);
        var start = Time.time;
        var picked = -1f;
        for (var frame = 0; frame < 1000 && (!Elements[slot].IsSelected || game.state != GameManager.GameState.PlacingObstacles); frame++)
        {
            EngineLoop.Frame();
            if (picked < 0f && Elements[slot].IsSelected) picked = Time.time - start;
        }
        Console.WriteLine($"Player 1 picked '{Elements[slot].nameLabel.text}' after {picked:0.00} s; placing after {Time.time - start:0.00} s.");

        // The pick is placed in front of the cars, game modifiers are applied, the round starts.
        var x = 10f * _rounds++;
        var placed = ObstacleManager.GetDescriptionFromIndex(game.networkVariables.obstaclesToSelectIndices[slot])
            .Spawn(players[0], new Vector3(x, 0f, 10f), Quaternion.identity, true, game.networkVariables.obstaclesModifiersIndices[slot]);
        if (placed is ObstacleGameModifier modifier) modifier.ApplyModifier();
        for (var i = 0; i < players.Length; i++)
        {
            var car = players[i].controller;
            (car.transform.position, car.transform.rotation, car.sphereRigidbody.velocity) = (new Vector3(x + 3f * i - 1.5f, 0f, 0f), Quaternion.identity, Vector3.zero);
        }
        game.SetState(GameManager.GameState.Playing);

        // The race: both cars steer right and reverse and jump once; they touch every collider of
        // every obstacle, then drive over each placed surface; player 1 honks each second.
        var surfaces = ObstacleManager.AllObstacles.OfType<ObstacleSurfaceSwap>().ToList();
        for (var frame = 0; frame < RoundFrames; frame++)
        {
            foreach (var car in players.Select(p => p.controller))
            {
                car.SetSteer(Vector2.right);
                car.SetReverse(1f);
                if (frame == 0) car.Jump();
                if (frame >= RoundFrames / 2 && surfaces.Count > 0)
                {
                    var surface = surfaces[(frame - RoundFrames / 2) * surfaces.Count / (RoundFrames / 2)].transform.position;
                    car.transform.position = new Vector3(surface.x, car.transform.position.y, surface.z);
                }
            }
            if (frame % 50 == 40) players[0].controller.GetComponent<CarEffects>().Honk();
            if (frame == 50) TouchEverything();
            EngineLoop.Frame();
            onFrame?.Invoke(frame);
        }
        game.SetState(GameManager.GameState.End);
    }

    // Each car touches each enabled collider of each obstacle on the map: in, then out again.
    private static void TouchEverything()
    {
        foreach (var obstacle in ObstacleManager.AllObstacles.ToList())
            foreach (var collider in obstacle.GetComponentsInChildren<Collider>().Where(c => c.enabled))
                foreach (var car in GameManager.Players.Select(p => p.controller))
                {
                    var body = car.GetComponent<Collider>();
                    car.transform.position = collider.bounds.center;
                    collider.gameObject.SendMessage("OnTriggerEnter", body);
                    collider.gameObject.SendMessage("OnTriggerExit", body);
                }
    }

    public static void Report()
    {
        foreach (var player in GameManager.Players)
        {
            var car = player.controller;
            Console.WriteLine($"{car.name}: scale {car.transform.localScale.x:0.00}, top speed {car.maxSpeed:0.00}, speed {car.speed:0.00}, " +
                              $"steer {car.Steer:0}, velocity {car.sphereRigidbody.velocity}, gravity {car.Gravity}, jump blocked {car.JumpBlocked}, " +
                              $"lives {player.lifeCount.Value}, killed by {player.killedBy.Value}");
        }
        foreach (var obstacle in ObstacleManager.AllObstacles)
            Console.WriteLine($"{obstacle.name} #{obstacle.NetworkObjectId}: card {obstacle.description.name}, {obstacle.state}, " +
                              $"surface {(obstacle is ObstacleSurfaceSwap swap ? swap.surfaceToSwapTo.name : "-")}, " +
                              $"parts {string.Join(" ", obstacle.MeshRenderers.Select(r => r.name))}");
        foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
            Console.WriteLine($"{camera.name}: drawn at {camera.DrawnPosition}, rotation {camera.DrawnRotation}, field of view {camera.DrawnFieldOfView:0.0}");
    }
}
