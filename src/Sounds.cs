/*
 * Loads the AudioClips from an asset bundle beside the plugin assembly and looks them up by exact
 * name. Get returns null before Load runs, or if the bundle is missing or fails to load.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace EvenMoreCards;

/// <summary>Sound effects loaded from evenmorecards.bundle next to the DLL.</summary>
internal static class Sounds
{
    private const string BundleFile = "evenmorecards.bundle";
    private static AudioClip[] _clips;

    public static void Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Sounds).Assembly.Location), BundleFile);
        if (!File.Exists(path))
        {
            Plugin.Log.LogInfo("No sound bundle next to the DLL; cards use the game's own sounds.");
            return;
        }
        // Reading assetBundle on the request waits for loading to finish, so this works
        // synchronously.
        var bundle = AssetBundle.LoadFromFileAsync(path).assetBundle;
        if (bundle == null)
        {
            Plugin.Log.LogWarning("Sound bundle failed to load; was it built with Unity 2022.3 for Windows?");
            return;
        }
        _clips = bundle.LoadAllAssetsAsync<AudioClip>().allAssets.OfType<AudioClip>().ToArray();
        Plugin.Log.LogInfo("Sounds loaded: " + string.Join(", ", _clips.Select(c => c.name)));
    }

    public static AudioClip Get(string name)
    {
        // With duplicate names, the first clip in load order wins.
        return _clips?.FirstOrDefault(c => c.name == name);
    }
}
