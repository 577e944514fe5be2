/*
 * Gives every test one shared game and the helpers around it: the static constructor writes the
 * config file and runs the example's set-up once, keeping what it printed, and tests then start
 * from NewGame and play rounds whose console output comes back as a string. Test parallelization
 * is off because all tests share this game.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EvenMoreCards;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvenMoreCards.Tests;

// One game for every test, set up as the example sets it up, with a config file that sets
// ShrinkPercent to 20.
internal static class Play
{
    public static readonly string SetUpLog;

    static Play()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // The file is written before Example.SetUp runs so that it is already in place during
        // set-up.
        File.WriteAllText(Path.Combine("BepInEx", "config", "syteza.evenmorecards.cfg"), "[Shrink]\nShrinkPercent = 20\n");
        SetUpLog = Output(Example.SetUp);
    }

    // A new game on an empty map; timed car modifiers run out.
    public static void NewGame()
    {
        ObstacleManager.Delete(ObstacleManager.AllObstacles);
        GameManager.instance.SetState(GameManager.GameState.GameSetup);
        for (var i = 0; i < 600; i++) EngineLoop.Frame();
    }

    public static string Round(string card, Action<int> onFrame = null) => Output(() => Example.Round(card, onFrame));

    public static string Output(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        // Console.Out is restored in finally, so a throwing action still leaves later output going
        // to the real console.
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    /// <summary>
    /// Reads Plugin's private static _forceInDraft entry through Traverse, so tests can switch it
    /// on and off.
    /// </summary>
    public static ConfigEntry<bool> ForceInDraft => Traverse.Create(typeof(Plugin)).Field("_forceInDraft").GetValue<ConfigEntry<bool>>();
    public static Card Card(string name) => Cards.All.First(c => c.Name == name);
    public static SphereCarController Car(int index) => GameManager.Players[index].controller;
    public static T Placed<T>() where T : Obstacle => ObstacleManager.AllObstacles.OfType<T>().First();
    /// <summary>
    /// The length of v with its height dropped, so only distance across the ground counts.
    /// </summary>
    public static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;
}
