// Stand-in for the Unity engine (UnityEngine): textures, render textures, sprites and image files (PNG read and write), for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    /// <summary>
    /// Base of every texture: a size and a pixel buffer (rows bottom-up, as Unity counts them).
    /// Nothing is uploaded or drawn; the pixels are what was put in.
    /// </summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] px;

        public int width => w;

        public int height => h;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        /// <summary>The pixel buffer, made (all clear) on first use.</summary>
        internal Color32[] Pixels
        {
            get
            {
                if (px == null || px.Length != w * h) px = new Color32[w * h];
                return px;
            }
        }

        internal void Resize(int width, int height)
        {
            w = Math.Max(0, width);
            h = Math.Max(0, height);
            px = new Color32[w * h];
        }

        protected override Object CloneObject()
        {
            var t = (Texture)MemberwiseClone();
            if (px != null) t.px = (Color32[])px.Clone();
            return t;
        }
    }

    /// <summary>A texture whose pixels the mod sets and reads.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// Unity builds mip levels when mipChain is true and uses linear colour space when linear
        /// is true. This stub ignores both arguments and keeps only the base level's pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        internal TextureFormat format { get; }

        /// <summary>A 4x4 all-white texture shared by everyone.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", isAsset = true };
                    for (int i = 0; i < white.Pixels.Length; i++) white.px[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        bool HasAlpha => format != TextureFormat.RGB24;

        Color32 Store(Color32 c)
        {
            if (!HasAlpha) c.a = 255;
            return c;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Pixels[y * w + x] = Store(color);
        }

        public Color[] GetPixels()
        {
            Color32[] p = Pixels;
            var result = new Color[p.Length];
            for (int i = 0; i < p.Length; i++) result[i] = p[i];
            return result;
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            Color32[] p = Pixels;
            if (colors == null || colors.Length != p.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < p.Length; i++) p[i] = Store(colors[i]);
        }

        /// <summary>Nothing to upload: the pixels set are already what reads back.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a rectangle of the active render texture (all clear when none is active) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            Color32[] dst = Pixels;
            for (int y = 0; y < sh; y++)
            {
                int ty = destY + y;
                if (ty < 0 || ty >= h) continue;
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x;
                    if (tx < 0 || tx >= w) continue;
                    Color32 c = default;
                    if (rt != null)
                    {
                        int rx = sx + x, ry = sy + y;
                        if (rx >= 0 && ry >= 0 && rx < rt.width && ry < rt.height) c = rt.Pixels[ry * rt.width + rx];
                    }
                    dst[ty * w + tx] = Store(c);
                }
            }
        }

        int BytesPerPixel => format == TextureFormat.RGB24 ? 3 : 4;

        /// <summary>The pixels as bytes in this texture's format, rows bottom-up.</summary>
        public Il2CppStructArray<byte> GetRawTextureData()
        {
            Color32[] p = Pixels;
            int bpp = BytesPerPixel;
            var data = new byte[p.Length * bpp];
            for (int i = 0; i < p.Length; i++)
            {
                Color32 c = p[i];
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.RGB24: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; break;
                    default: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; break;
                }
            }
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            Color32[] p = Pixels;
            if (data == null || data.Length < p.Length * bpp)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < p.Length; i++)
            {
                int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.RGB24: p[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.ARGB32: p[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    default: p[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        /// <summary>Takes the size (and, for PNG, the pixels) of an image file. False when the bytes are no PNG or JPEG.</summary>
        internal bool Load(byte[] data)
        {
            if (ImageFiles.ReadPng(data, out int pw, out int ph, out Color32[] pixels))
            {
                Resize(pw, ph);
                if (pixels != null) for (int i = 0; i < px.Length; i++) px[i] = Store(pixels[i]);
                return true;
            }
            if (ImageFiles.JpegSize(data, out int jw, out int jh))
            {
                // The size is real; the picture itself is not decoded (nothing is drawn).
                Resize(jw, jh);
                return true;
            }
            return false;
        }
    }

    /// <summary>A texture a camera renders into. Nothing is rendered: its pixels are what was blitted into it.</summary>
    public sealed class RenderTexture : Texture
    {
        /// <summary>A render texture of this size (the depth buffer is not kept: nothing is rendered).</summary>
        public RenderTexture(int width, int height, int depth)
        {
            Resize(width, height);
        }

        /// <summary>The render texture ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>Nothing to allocate on a GPU; the pixel buffer is made on first use.</summary>
        public bool Create() => true;

        /// <summary>Drops the pixels.</summary>
        public void Release() => px = null;

        /// <summary>
        /// Unity hands back a pooled texture when one of the same description is free and honours
        /// the format argument. This stub makes a new render texture on every call and ignores the
        /// format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Unity keeps the released texture in its pool for a later GetTemporary. This stub
            // passes it to DestroyNow, so nothing is reused.
            if (temp != null) DestroyNow(temp);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>A rectangle of a texture, as UI and notifications show it.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect textureRect { get; private set; }

        /// <summary>A sprite showing this rectangle of the texture (the pivot is not kept: nothing is drawn).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture into a render texture, scaled (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // In Unity, a null dest blits to the screen. This stub does nothing when dest is null.
            if (source == null || dest == null) return;
            Color32[] src = source.Pixels, dst = dest.Pixels;
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            if (sw == 0 || sh == 0) { Array.Clear(dst, 0, dst.Length); return; }
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, (int)((y + 0.5f) * sh / dh));
                for (int x = 0; x < dw; x++)
                {
                    int sx = Math.Min(sw - 1, (int)((x + 0.5f) * sw / dw));
                    dst[y * dw + x] = src[sy * sw + sx];
                }
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Resizes the texture to the image and takes its pixels (PNG) or its size only (JPEG).</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            return tex.Load(data);
        }

        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex) => ImageFiles.WritePng(tex.width, tex.height, tex.Pixels);

        /// <summary>Not available here: the stand-in writes PNG only.</summary>
        public static Il2CppStructArray<byte> EncodeToJPG(Texture2D tex, int quality)
        {
            throw new NotSupportedException("EncodeToJPG: the engine stand-in does not encode JPEG (use EncodeToPNG).");
        }
    }

    /// <summary>A minimal PNG reader and writer (8-bit, not interlaced) and a JPEG size reader.</summary>
    internal static class ImageFiles
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static byte[] WritePng(int width, int height, Color32[] pixels)
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);

            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var ihdr = new byte[13];
            PutInt(ihdr, 0, width); PutInt(ihdr, 4, height);
            ihdr[8] = 8; ihdr[9] = 6;
            WriteChunk(png, "IHDR", ihdr);
            WriteChunk(png, "IDAT", z.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void PutInt(byte[] b, int o, int v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static int GetInt(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            PutInt(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            PutInt(c, 0, (int)crc);
            s.Write(c, 0, 4);
        }

        static uint[] crcTable;

        static uint Crc(byte[] b, int off, int len, uint crc)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = off; i < off + len; i++) crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>
        /// Reads a PNG's size, and its pixels (rows bottom-up) when it is 8-bit and not interlaced;
        /// other PNGs give their size with pixels null. False when the bytes are no PNG.
        /// </summary>
        internal static bool ReadPng(byte[] d, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (d.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
            width = GetInt(d, 16); height = GetInt(d, 20);
            int depth = d[24], type = d[25], interlace = d[28];
            var idat = new MemoryStream();
            byte[] palette = null, alpha = null;
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = GetInt(d, p);
                string ct = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                if (len < 0 || p + 12 + len > d.Length) break;
                if (ct == "IDAT") idat.Write(d, p + 8, len);
                else if (ct == "PLTE") { palette = new byte[len]; Array.Copy(d, p + 8, palette, 0, len); }
                else if (ct == "tRNS") { alpha = new byte[len]; Array.Copy(d, p + 8, alpha, 0, len); }
                else if (ct == "IEND") break;
                p += 12 + len;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (depth != 8 || interlace != 0 || channels == 0 || width <= 0 || height <= 0) return true;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
            byte[] r = raw.ToArray();
            int stride = width * channels;
            if (r.Length < (stride + 1) * height) return true;
            var cur = new byte[stride];
            var prev = new byte[stride];
            var result = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = r[y * (stride + 1)];
                Array.Copy(r, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0;
                    int b = prev[i];
                    int c = i >= channels ? prev[i - channels] : 0;
                    int add = filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = height - 1 - y;
                for (int x = 0; x < width; x++)
                {
                    int o = x * channels;
                    Color32 col;
                    switch (type)
                    {
                        case 0: col = new Color32(cur[o], cur[o], cur[o], 255); break;
                        case 2: col = new Color32(cur[o], cur[o + 1], cur[o + 2], 255); break;
                        case 3:
                            {
                                int k = cur[o];
                                bool inPal = palette != null && k * 3 + 2 < palette.Length;
                                col = inPal ? new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], alpha != null && k < alpha.Length ? alpha[k] : (byte)255)
                                            : new Color32(0, 0, 0, 255);
                                break;
                            }
                        case 4: col = new Color32(cur[o], cur[o], cur[o], cur[o + 1]); break;
                        default: col = new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]); break;
                    }
                    result[row * width + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            pixels = result;
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>The size from a JPEG's frame header. False when the bytes are no JPEG.</summary>
        internal static bool JpegSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int p = 2;
            while (p + 4 <= d.Length)
            {
                if (d[p] != 0xFF) { p++; continue; }
                int marker = d[p + 1];
                if (marker == 0xFF) { p++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
                int len = (d[p + 2] << 8) | d[p + 3];
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame && p + 9 <= d.Length)
                {
                    height = (d[p + 5] << 8) | d[p + 6];
                    width = (d[p + 7] << 8) | d[p + 8];
                    return width > 0 && height > 0;
                }
                if (marker == 0xD9 || marker == 0xDA) break;
                p += 2 + len;
            }
            return false;
        }
    }
}
