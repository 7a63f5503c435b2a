// Stands in for Unity's assets and players of them: Resources, TextAsset, AudioClip, AudioSource, Texture2D, Sprite, Animator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageWriteSharp;
using UnityHost;

namespace UnityEngine
{
    /// <summary>
    /// Unity asset types for a host without devices: Resources.Load returns a registered host
    /// prefab or a component on it, else a text file read from disk and cached by path.
    /// </summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, TextAsset> s_texts = new Dictionary<string, TextAsset>();

        public static Object Load(string path) => Load<Object>(path);
        public static T Load<T>(string path) where T : Object
        {
            if (Engine.s_prefabs.TryGetValue(path, out Object prefab))
            {
                if (prefab is T t) return t;
                if (prefab is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent<T>();
            }
            if (typeof(T).IsAssignableFrom(typeof(TextAsset)) && LoadText(path) is T text) return text;
            // Any path gives a fresh empty clip here, even one with no asset behind it, where
            // Unity returns null.
            if (typeof(T) == typeof(AudioClip)) return (T)(Object)new AudioClip { name = Path.GetFileName(path) };
            return null;
        }

        // From the Resources folder beside the running assembly, as Unity reads Assets/Resources.
        private static TextAsset LoadText(string path)
        {
            if (s_texts.TryGetValue(path, out TextAsset cached)) return cached;
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault() : null;
            if (file == null) return null;
            return s_texts[path] = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes) { this.bytes = bytes; }
        public byte[] bytes { get; }
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
    }

    public class AudioClip : Object { }

    // No sound device: it keeps the last clip played, which lasts no time.
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; private set; }
        /// <summary>
        /// Unity's PlayOneShot leaves clip as it was and its Stop keeps it; here both change it.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => this.clip = clip;
        public void Stop() => clip = null;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        // There is no rendered screen: the read region is black, as an empty frame buffer is.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) m_pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }

        public void Apply() { }

        public byte[] EncodeToJPG() => EncodeToJPG(75);
        public byte[] EncodeToJPG(int quality)
        {
            var stream = new MemoryStream();
            new ImageWriter().WriteJpg(Rows(), width, height, ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        // Unity's rows run bottom-up; image files run top-down.
        private byte[] Rows()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 p = m_pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    data[i] = p.r; data[i + 1] = p.g; data[i + 2] = p.b; data[i + 3] = p.a;
                }
            return data;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name };
    }

    // No clips: Play records the state and every state is over at once.
    public class Animator : Behaviour
    {
        internal string m_state = "";
        public void Play(string stateName) => m_state = stateName;
    }
}
