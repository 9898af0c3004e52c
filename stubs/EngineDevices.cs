// Stand-in for the Unity engine's devices and drawing (UnityEngine, UnityEngine.Rendering): keys and mouse set by the host, screen and graphics device, GUI text, lights, audio, meshes and materials that hold their values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Space, Return, Escape, Tab, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    /// <summary>Keyboard and mouse state the host sets; a press is "down" in the frame after it, a release "up".</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> DownFrame = new Dictionary<KeyCode, int>(), UpFrame = new Dictionary<KeyCode, int>();
        public static void Press(KeyCode key) { if (Held.Add(key)) DownFrame[key] = Time.frameCount + 1; }
        public static void Release(KeyCode key) { if (Held.Remove(key)) UpFrame[key] = Time.frameCount + 1; }
        internal static void Clear() { Held.Clear(); DownFrame.Clear(); UpFrame.Clear(); }
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => DownFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => UpFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 in this stub, where Unity reports the real
        /// window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Direct3D11;
    }

    public enum FontStyle { Normal, Bold }
    public sealed class GUIStyleState { public Color textColor; }
    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; normal.textColor = other.normal.textColor; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle { fontSize = 14 }; }

    /// <summary>Immediate-mode drawing is not rebuilt: what is drawn in the current frame is kept for the host to read.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static GUISkin skin = new GUISkin();
        public static readonly List<string> Labels = new List<string>();
        public static readonly List<(Rect rect, Color color)> Textures = new List<(Rect, Color)>();
        internal static void Begin() { Labels.Clear(); Textures.Clear(); }
        public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);
        public static void DrawTexture(Rect position, Texture image) => Textures.Add((position, color));
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "white" };
    }
    public sealed class Sprite : Object { }

    public class Camera : Behaviour { public float nearClipPlane = 0.3f; }

    public enum LightType { Spot, Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }
    public enum LightmapBakeType { Realtime, Baked, Mixed }
    public struct LightBakingOutput { public bool isBaked; public LightmapBakeType lightmapBakeType; }
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float spotAngle = 30f, innerSpotAngle, intensity = 1f, range = 10f;
        public Color color = Color.white;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask = -1, renderingLayerMask = 1;
        public LightBakingOutput bakingOutput;
    }

    public enum AudioRolloffMode { Logarithmic, Linear }
    public sealed class AudioClip : Object
    {
        float[] samples;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>
        /// playOnAwake has no effect in this stub, since no source starts by itself; Unity plays
        /// the clip when such a source is enabled.
        /// </summary>
        public bool loop, playOnAwake = true;
        public float spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, volume = 1f, pitch = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, unlike Unity, where it turns false when a
        /// non-looping clip reaches its end.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
    }

    /// <summary>A blank placeholder mesh: a unit cube around its origin.</summary>
    public sealed class Mesh : Object
    {
        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties;
        /// <summary>A material of the standard shader, with its colour, metallic and smoothness properties.</summary>
        public Material(string name)
        {
            this.name = name;
            properties = new Dictionary<string, object> { ["_Color"] = Color.white, ["_Metallic"] = 0f, ["_Glossiness"] = 0.5f };
        }
        public Material(Material source) { name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public bool HasProperty(string property) => properties.ContainsKey(property);
        /// <summary>
        /// Setting a property adds it, so HasProperty becomes true for any name set here, unlike
        /// Unity, where HasProperty only reports properties of the material's shader.
        /// </summary>
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
    }
}
