/*
 * Loads the asset bundle file beside the plugin DLL and indexes every asset by name and exact
 * runtime type, so other code can fetch meshes and clips with Get. Without the file or on a failed
 * load the index stays null and every Get returns null.
 */
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvenMoreCards;

// The optional asset bundle next to the DLL; its assets are looked up by name and type.
internal static class Bundle
{
    private const string BundleFile = "evenmorecards.bundle";
    private static Dictionary<(string, Type), Object> _assets;

    public static void Load()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Bundle).Assembly.Location), BundleFile);
        if (!File.Exists(path))
        {
            Plugin.Log.LogInfo("No asset bundle next to the DLL; cards use the game's own sounds and models.");
            return;
        }

        var bundle = AssetBundle.LoadFromFileAsync(path).assetBundle;
        if (bundle == null) { Plugin.Log.LogWarning("Asset bundle failed to load; was it built with Unity 2022.3 for Windows?"); return; }

        var all = bundle.LoadAllAssetsAsync().allAssets;
        _assets = new Dictionary<(string, Type), Object>();
        // A later asset with the same name and type overwrites the earlier one.
        foreach (var asset in all) _assets[(asset.name, asset.GetType())] = asset;
        Plugin.Log.LogInfo("Bundle loaded: " + string.Join(", ", all.Select(a => a.name + " (" + a.GetType().Name + ")")));
    }

    /// <summary>
    /// The key uses typeof(T) exactly, so Get&lt;Object&gt;("Bumper") won't find a Mesh named
    /// Bumper.
    /// </summary>
    public static T Get<T>(string name) where T : Object =>
        _assets != null && _assets.TryGetValue((name, typeof(T)), out var asset) ? (T)asset : null;
}
