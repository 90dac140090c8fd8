// Stand-in for Unity's textures, materials, renderers, lights, sprites, animation and audio.
// No renderer and no sound: textures know their size (PNG and JPEG are decoded with StbImageSharp),
// materials keep their properties, an AudioSource knows what it plays.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public bool LoadImage(byte[] data)
        {
            try
            {
                // Rows are copied in the order StbImageSharp returns them, top row first, whereas
                // Unity's pixel arrays start at the bottom row.
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                pixels = new Color32[width * height];
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = null;
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            pixels = colors;
        }

        /// <summary>
        /// This does nothing here; in Unity it copies pixels from the active render target into the
        /// texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }

        public void Apply(bool updateMipmaps = true)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public void Release()
        {
        }
    }

    public static class Graphics
    {
        public static void SetRenderTarget(RenderTexture rt)
        {
            RenderTexture.active = rt;
        }

        public static void DrawTexture(Rect screenRect, Texture texture)
        {
        }
    }

    public static class GL
    {
        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity returns null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            foreach (var property in source.properties)
            {
                properties[property.Key] = property.Value;
            }
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        private T Get<T>(string name) { return properties.TryGetValue(name, out var value) ? (T)value : default(T); }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public Color GetColor(string name) { return properties.ContainsKey(name) ? Get<Color>(name) : Color.white; }
        public void SetVector(string name, Vector4 value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public Texture GetTexture(string name) { var texture = Get<Texture>(name); return texture ? texture : null; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        [NonSerialized] private bool ownMaterials;

        public Material sharedMaterial
        {
            get { return sharedMaterials.FirstOrDefault(); }
            set { sharedMaterials = new[] { value }; }
        }

        /// <summary>This renderer's own copies of its materials, made at the first use, as in Unity.</summary>
        public Material[] materials
        {
            get
            {
                if (!ownMaterials)
                {
                    sharedMaterials = sharedMaterials.Select(m => new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    ownMaterials = true;
                }
                return sharedMaterials.ToArray();
            }
        }

        public Material material
        {
            get { return materials.FirstOrDefault(); }
            set { sharedMaterials = new[] { value }; ownMaterials = true; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Light : Behaviour
    {
        public float intensity = 1;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite();
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// <summary>Linear between the keys; the end values hold outside them.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1];
                    var b = keys[i];
                    // Unity shapes the curve between keys with their tangents, which this stub
                    // does not have; here the keys must also be sorted by time.
                    return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class Animator : Behaviour
    {
        internal string state;

        public void CrossFade(string stateName, float normalizedTransitionDuration)
        {
            // The state changes at once and the duration is ignored, whereas Unity blends into the
            // state over that time.
            state = stateName;
        }
    }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        [NonSerialized] private bool playing;

        /// <summary>
        /// This stays true from Play until Stop, because no clip ever ends here; in Unity it turns
        /// false when the clip finishes.
        /// </summary>
        public bool isPlaying { get { return playing && clip; } }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
