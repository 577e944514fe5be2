// Stand-in for the Unity engine's assets and their components (UnityEngine): meshes, materials
// and shaders, textures and PNG loading, sprites, audio, cameras, particle systems, Resources and
// the placeholder AssetBundle. Nothing is drawn or heard: each sound played prints a line.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine;

public class Mesh : Object
{
    public Bounds bounds;
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Behaviour
{
    private Material[] _materials = Array.Empty<Material>();
    public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
    public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    /// <summary>
    /// Unity's materials getter gives the renderer its own copies of the materials, but here it
    /// returns the same shared ones.
    /// </summary>
    public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
}

public class MeshRenderer : Renderer { }

public class Shader : Object
{
    private static readonly List<string> PropertyNames = new();
    private readonly string[] _passes;

    internal Shader(string name, params string[] passes)
    {
        this.name = name;
        _passes = passes;
    }

    internal int passCount => _passes.Length;
    internal string GetPassName(int pass) => _passes[pass];

    public static int PropertyToID(string name)
    {
        if (!PropertyNames.Contains(name)) PropertyNames.Add(name);
        return PropertyNames.IndexOf(name);
    }

    internal static string NameOf(int id) => PropertyNames[id];
}

// A shader and a bag of named properties; passes can be switched off one by one.
public class Material : Object
{
    private readonly Dictionary<string, object> _properties = new();
    private readonly HashSet<string> _disabledPasses = new();

    public Material(Shader shader) => this.shader = shader;

    public Material(Material source) : this(source.shader)
    {
        name = source.name;
        foreach (var property in source._properties) _properties[property.Key] = property.Value;
        _disabledPasses.UnionWith(source._disabledPasses);
    }

    public Shader shader { get; }
    public int passCount => shader.passCount;
    public string GetPassName(int pass) => shader.GetPassName(pass);

    public void SetShaderPassEnabled(string passName, bool enabled)
    {
        if (enabled) _disabledPasses.Remove(passName);
        else _disabledPasses.Add(passName);
    }

    public bool GetShaderPassEnabled(string passName) => !_disabledPasses.Contains(passName);
    /// <summary>
    /// This is true only once a value has been set here, whereas Unity checks whether the shader
    /// declares the property.
    /// </summary>
    public bool HasProperty(string name) => _properties.ContainsKey(name);
    public void SetColor(string name, Color value) => _properties[name] = value;
    public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
    public Color GetColor(string name) => _properties.TryGetValue(name, out var value) ? (Color)value : default;
    public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
    public void SetFloat(string name, float value) => _properties[name] = value;
    public float GetFloat(string name) => _properties.TryGetValue(name, out var value) ? (float)value : 0f;
}

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Repeat, Clamp }

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode;
}

public class Texture2D : Texture
{
    /// <summary>
    /// The format and mipChain arguments are ignored, and no pixels are held, only the size.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
    }
}

public static class ImageConversion
{
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    // Takes a PNG: checks its signature and reads its size from the IHDR chunk.
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        // Unity also decodes JPG data and loads the pixels, but this stub accepts only PNG and
        // keeps just the size.
        if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature) ||
            Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
        tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
        tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }

    /// <summary>
    /// The rect and pivot arguments are ignored.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}

public class AudioClip : Object
{
    public int samples { get; private set; }
    public int channels { get; private set; } = 1;
    public int frequency { get; private set; } = 44100;
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    // Placeholder clips are silent.
    public bool GetData(float[] data, int offsetSamples)
    {
        // offsetSamples is ignored, and the whole buffer is zeroed.
        Array.Clear(data);
        return true;
    }
}

public class AudioSource : Behaviour
{
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) =>
        Played(clip, volume, 1f, $" at {position}");

    internal static void Played(AudioClip clip, float volume, float pitch, string where = "") =>
        Console.WriteLine($"Sound: {clip?.name ?? "none"} (volume {volume:0.00}, pitch {pitch:0.00}){where}");
}

public enum CameraType { Game = 1, SceneView = 2, Preview = 4 }

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
    public CameraType cameraType = CameraType.Game;

    // The pose the camera had when it was last drawn.
    public Vector3 DrawnPosition { get; private set; }
    public Quaternion DrawnRotation { get; private set; }
    public float DrawnFieldOfView { get; private set; }
    public float DrawnAt { get; private set; }

    internal void Draw()
    {
        (DrawnPosition, DrawnRotation, DrawnFieldOfView, DrawnAt) = (transform.position, transform.rotation, fieldOfView, Time.time);
    }
}

public class ParticleSystem : Component
{
    private Color _startColor = Color.white;
    private float _startSize = 0.2f, _startSpeed = 2f;

    public bool isPlaying { get; private set; }
    public MainModule main => new(this);
    /// <summary>
    /// This only raises the flag, and no particles are emitted, unlike Unity.
    /// </summary>
    public void Play() => isPlaying = true;

    public struct MainModule
    {
        private readonly ParticleSystem _system;
        internal MainModule(ParticleSystem system) => _system = system;
        public MinMaxGradient startColor { get => new(_system._startColor); set => _system._startColor = value.color; }
        public MinMaxCurve startSize { get => new(_system._startSize); set => _system._startSize = value.constant; }
        public MinMaxCurve startSpeed { get => new(_system._startSpeed); set => _system._startSpeed = value.constant; }
    }

    public struct MinMaxGradient
    {
        public Color color;
        public MinMaxGradient(Color color) => this.color = color;
    }

    public struct MinMaxCurve
    {
        public float constant;
        public MinMaxCurve(float constant) => this.constant = constant;
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
}

// Reads the placeholder bundle: one asset a line, "Mesh Bumper" or "AudioClip Boom", giving blank
// assets of that type and name. A line naming no engine asset type makes the load fail.
public class AssetBundle : Object
{
    private Object[] _assets;

    /// <summary>
    /// The file is read at once, so the request already holds the bundle, or null if a line fails,
    /// whereas Unity loads it in the background.
    /// </summary>
    public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new(Read(path));

    private static AssetBundle Read(string path)
    {
        var assets = new List<Object>();
        foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            var parts = line.Split(' ', 2);
            var type = typeof(Object).Assembly.GetType("UnityEngine." + parts[0]);
            if (parts.Length < 2 || type == null || !typeof(Object).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                return null;
            var asset = (Object)Activator.CreateInstance(type);
            asset.name = parts[1];
            assets.Add(asset);
        }
        return new AssetBundle { _assets = assets.ToArray() };
    }

    public AssetBundleRequest LoadAllAssetsAsync() => new(_assets);
    public AssetBundleRequest LoadAllAssetsAsync<T>() where T : Object => new(_assets.OfType<T>().ToArray());
}

public class AssetBundleCreateRequest
{
    internal AssetBundleCreateRequest(AssetBundle bundle) => assetBundle = bundle;
    public AssetBundle assetBundle { get; }
}

public class AssetBundleRequest
{
    internal AssetBundleRequest(Object[] assets) => allAssets = assets;
    public Object[] allAssets { get; }
}
