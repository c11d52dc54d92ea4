// Stand-in for UnityEngine's value types, Time, Random, Physics, rendering and texture classes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new() { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
        public static int RoundToInt(float value) => (int)MathF.Round(value, MidpointRounding.ToEven);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// time and unscaledTime move only through Advance, both by fixedDeltaTime, so they always
        /// stay equal here; Unity advances them every frame and scales time by timeScale.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        internal static void Advance() { time += fixedDeltaTime; unscaledTime += fixedDeltaTime; }
    }

    /// <summary>Unity's global generator, an xorshift128 seeded by InitState.</summary>
    public static class Random
    {
        private static uint x = 123456789, y = 362436069, z = 521288629, w = 88675123;

        public static void InitState(int seed)
        {
            x = (uint)seed;
            y = x * 1812433253u + 1;
            z = y * 1812433253u + 1;
            w = z * 1812433253u + 1;
        }

        private static uint Next()
        {
            uint t = x ^ (x << 11);
            (x, y, z) = (y, z, w);
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        /// <summary>The maximum is excluded; an empty range gives the minimum.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class CapsuleCollider : Collider { }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> IgnoredPairs = new();

        private static (int, int) Key(Object a, Object b) =>
            a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add(Key(collider1, collider2));
            else IgnoredPairs.Remove(Key(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => IgnoredPairs.Contains(Key(collider1, collider2));
        /// <summary>The stand-in's layer collision matrix lets every layer collide.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = Array.Empty<Material>();
        /// <summary>True while the renderer draws.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Texture
    {
        public readonly int width, height;
        private Color32[] pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// format and mipChain are ignored and no mip levels are kept, unlike Unity, which stores
        /// the texture in the given format and builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// This stub's Apply only drops the pixel array when makeNoLongerReadable is set and
        /// ignores updateMipmaps; Unity's Apply also uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public static class Shader
    {
        /// <summary>
        /// Ids are ordinal string hashes, so two different names can share an id, unlike Unity,
        /// which gives each property name its own id.
        /// </summary>
        public static int PropertyToID(string name) => StringComparer.Ordinal.GetHashCode(name);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> properties = new();
        public Material(Material source) { name = source.name; foreach (var pair in source.properties) properties[pair.Key] = pair.Value; }
        public Material(string name, params string[] properties)
        {
            this.name = name;
            foreach (var property in properties) this.properties[Shader.PropertyToID(property)] = null;
        }
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public Texture GetTexture(int id) => properties.TryGetValue(id, out var value) ? value as Texture : null;
        public void SetTexture(int id, Texture texture) => properties[id] = texture;
        public void SetColor(int id, Color color) => properties[id] = color;
    }

    public static class SystemInfo
    {
        /// <summary>The host is a player's machine: it renders with Vulkan.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
