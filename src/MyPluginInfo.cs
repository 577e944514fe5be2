/*
 * Declares the plugin's fixed identity as compile-time string constants: an identifier, a display
 * name and a version.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;
using UnityEngine.Events;

using Game;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Sounds.SplitScreenAudio;

namespace EvenMoreCards;

/// <summary>
/// Being const, these values are copied into each caller when it is compiled.
/// </summary>
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "syteza.evenmorecards";
    public const string PLUGIN_NAME = "EvenMoreCards";
    public const string PLUGIN_VERSION = "0.5.0";
}
