// Stand-in for the host engine (Unity): textures with real pixel storage, sprites and PNG loading. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        readonly bool mipChain;
        Color[][] levels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            this.mipChain = mipChain;
            Reinitialize(width, height);
        }
        /// <summary>Resizes the texture; every level starts transparent black.</summary>
        internal void Reinitialize(int w, int h)
        {
            width = w; height = h;
            int n = 1;
            if (mipChain) while ((Math.Max(w, h) >> n) > 0) n++;
            levels = new Color[n][];
            for (int m = 0; m < n; m++) levels[m] = new Color[Math.Max(1, w >> m) * Math.Max(1, h >> m)];
        }
        public int mipmapCount => levels.Length;
        int W(int m) => Math.Max(1, width >> m);
        int H(int m) => Math.Max(1, height >> m);

        public void SetPixel(int x, int y, Color c) => levels[0][Wrap(y, height) * width + Wrap(x, width)] = c;
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
        public void SetPixels(Color[] px) => SetPixels(px, 0);
        public void SetPixels(Color[] px, int miplevel)
        {
            if (px.Length != levels[miplevel].Length) throw new ArgumentException("Texture2D.SetPixels: size mismatch");
            px.CopyTo(levels[miplevel], 0);
        }
        public void SetPixels32(Color32[] px, int miplevel = 0) => SetPixels(Array.ConvertAll(px, c => (Color)c), miplevel);
        public Color32[] GetPixels32(int miplevel = 0) => Array.ConvertAll(levels[miplevel], c => (Color32)c);
        /// <summary>Regenerates each lower mip level as the 2x2 average of the one above it, when asked to.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // makeNoLongerReadable is ignored here, so the pixels stay readable, unlike Unity,
            // where they can no longer be read back afterwards.
            if (!updateMipmaps) return;
            for (int m = 1; m < levels.Length; m++)
                for (int y = 0; y < H(m); y++)
                    for (int x = 0; x < W(m); x++)
                    {
                        Color s = default;
                        for (int k = 0; k < 4; k++)
                            s += levels[m - 1][Math.Min(y * 2 + k / 2, H(m - 1) - 1) * W(m - 1) + Math.Min(x * 2 + k % 2, W(m - 1) - 1)];
                        levels[m][y * W(m) + x] = s / 4f;
                    }
        }

        static Texture2D white, black;
        public static Texture2D whiteTexture => white ? white : white = Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ? black : black = Filled("UnityBlack", Color.black);
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < 16; i++) t.levels[0][i] = c;
            return t;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG header and fills the texture with opaque mid grey (nothing is decoded).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only data with a PNG header passes here, while Unity also loads JPG data, which
            // returns false in this stub.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Reinitialize(Int(16), Int(20));
            var px = new Color[tex.width * tex.height];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0.5f, 0.5f, 0.5f, 1f);
            tex.SetPixels(px);
            tex.Apply();
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored, unlike Unity, whose sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}
