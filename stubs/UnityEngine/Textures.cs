// Stand-in for Unity's textures and the GPU side of them: every texture holds RGBA8 pixels per mip
// level on the "GPU", a Texture2D may keep a readable CPU copy that Apply uploads; PNG decoding
// (ImageConversion), render textures with a temporary pool, Graphics.Blit/CopyTexture, SystemInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8_SRGB, R8G8B8A8_SRGB, R8G8B8A8_UNorm, B8G8R8A8_SRGB, B8G8R8A8_UNorm, R8_UNorm,
        RGBA_DXT1_SRGB, RGBA_DXT5_SRGB,
    }

    public enum FormatUsage { Sample = 0, Linear = 1, Render = 3, Blend = 4, GetPixels = 5, SetPixels = 6, ReadPixels = 7 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    public abstract class Texture : Object
    {
        // Pixels on the GPU, RGBA8, one array per mip level.
        internal byte[][] levels = { new byte[4] };
        internal int w = 1, h = 1;

        public virtual int width => w;
        public virtual int height => h;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public int mipmapCount => levels.Length;

        internal static int MipCount(int width, int height) => (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) + 1;
        internal static int MipSize(int size, int level) => Math.Max(1, size >> level);

        internal void Allocate(int width, int height, bool mips)
        {
            w = width; h = height;
            levels = new byte[mips ? MipCount(width, height) : 1][];
            for (int i = 0; i < levels.Length; i++) levels[i] = new byte[MipSize(width, i) * MipSize(height, i) * 4];
        }

        // Each level is the average of 2x2 pixels of the one above.
        internal void BuildMips()
        {
            for (int l = 1; l < levels.Length; l++)
            {
                byte[] src = levels[l - 1], dst = levels[l];
                int sw = MipSize(w, l - 1), sh = MipSize(h, l - 1), dw = MipSize(w, l), dh = MipSize(h, l);
                for (int y = 0; y < dh; y++)
                    for (int x = 0; x < dw; x++)
                        for (int c = 0; c < 4; c++)
                        {
                            int x0 = Math.Min(x * 2, sw - 1), x1 = Math.Min(x * 2 + 1, sw - 1), y0 = Math.Min(y * 2, sh - 1), y1 = Math.Min(y * 2 + 1, sh - 1);
                            int sum = src[(y0 * sw + x0) * 4 + c] + src[(y0 * sw + x1) * 4 + c] + src[(y1 * sw + x0) * 4 + c] + src[(y1 * sw + x1) * 4 + c];
                            dst[(y * dw + x) * 4 + c] = (byte)((sum + 2) / 4);
                        }
            }
        }
    }

    public class Texture2D : Texture
    {
        private TextureFormat _format;
        // The readable CPU copy; null once the texture is no longer readable.
        internal byte[] cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _format = textureFormat;
            Allocate(width, height, mipChain);
            cpu = new byte[width * height * 4];
        }

        public TextureFormat format => _format;
        public bool isReadable => cpu != null;
        public override GraphicsFormat graphicsFormat => _format switch
        {
            TextureFormat.RGB24 => GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.BGRA32 => GraphicsFormat.B8G8R8A8_SRGB,
            TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.DXT1 => GraphicsFormat.RGBA_DXT1_SRGB,
            TextureFormat.DXT5 => GraphicsFormat.RGBA_DXT5_SRGB,
            _ => GraphicsFormat.R8G8B8A8_SRGB,
        };

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (cpu == null) throw new UnityException("Texture '" + name + "' is not readable, Reinitialize can only be called on readable textures.");
            _format = format;
            Allocate(width, height, hasMipMap);
            cpu = new byte[width * height * 4];
            return true;
        }

        // Uploads the CPU copy to the GPU, rebuilding the mip levels when asked.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (cpu == null) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            Array.Copy(cpu, levels[0], levels[0].Length);
            if (updateMipmaps) BuildMips();
            if (makeNoLongerReadable) cpu = null;
        }

        internal void SetDecoded(int width, int height, byte[] rgba, bool mips, bool readable)
        {
            _format = TextureFormat.RGBA32;
            Allocate(width, height, mips);
            Array.Copy(rgba, levels[0], rgba.Length);
            BuildMips();
            cpu = readable ? (byte[])rgba.Clone() : null;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int mipCount { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits; this.mipCount = mipCount;
            useMipMap = mipCount != 1;
            autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private RenderTextureDescriptor _desc;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            _desc = desc;
            Allocate(desc.width, desc.height, desc.useMipMap);
            if (desc.useMipMap && desc.mipCount > 0 && desc.mipCount < levels.Length) Array.Resize(ref levels, desc.mipCount);
        }

        public RenderTextureDescriptor descriptor => _desc;
        public override GraphicsFormat graphicsFormat => _desc.graphicsFormat;
        public bool useMipMap => _desc.useMipMap;
        public bool autoGenerateMips => _desc.autoGenerateMips;

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            RenderTexture rt = Pool.Find(r => r != null && r._desc.Equals(desc));
            if (rt == null) return new RenderTexture(desc);
            Pool.Remove(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp)) Pool.Add(temp);
        }

        public void GenerateMips()
        {
            if (!useMipMap) throw new InvalidOperationException("Cannot generate mips for a RenderTexture that has no mip levels.");
            BuildMips();
        }
    }

    public static class Graphics
    {
        // Draws the source's top level into the render texture, stretched to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) throw new ArgumentNullException(source == null ? nameof(source) : nameof(dest));
            if (!SystemInfo.IsFormatSupported(dest.graphicsFormat, FormatUsage.Render)) throw new InvalidOperationException("RenderTexture format " + dest.graphicsFormat + " can't be rendered to.");
            byte[] src = source.levels[0], dst = dest.levels[0];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    Array.Copy(src, (sy * source.width + sx) * 4, dst, (y * dest.width + x) * 4, 4);
                }
            if (dest.useMipMap && dest.autoGenerateMips) dest.BuildMips();
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (src is RenderTexture && dst is Texture2D && (SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) == 0)
                throw new InvalidOperationException("Graphics.CopyTexture can't copy from a RenderTexture to a Texture on this device.");
            if (srcElement != 0 || dstElement != 0 || srcMip < 0 || dstMip < 0 || srcMip >= src.mipmapCount || dstMip >= dst.mipmapCount)
                throw new ArgumentException("Graphics.CopyTexture called with invalid element or mip level.");
            byte[] from = src.levels[srcMip], to = dst.levels[dstMip];
            if (from.Length != to.Length) throw new ArgumentException("Graphics.CopyTexture called with region not fitting in destination element.");
            Array.Copy(from, to, from.Length);
        }
    }

    public static class SystemInfo
    {
        // What this machine's graphics card can do; whoever plays may change it.
        public static CopyTextureSupport copyTextureSupport { get; set; } =
            CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;

        // Compressed formats can only be sampled; the 8-bit formats can do everything.
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage)
        {
            if (format == GraphicsFormat.None) return false;
            bool compressed = format == GraphicsFormat.RGBA_DXT1_SRGB || format == GraphicsFormat.RGBA_DXT5_SRGB;
            return !compressed || usage == FormatUsage.Sample || usage == FormatUsage.Linear;
        }
    }

    public static class ImageConversion
    {
        // Replaces the texture with the decoded PNG (RGBA32, same mip setting) and uploads it.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!Png.TryDecode(data, out int width, out int height, out byte[] rgba)) return false;
            tex.SetDecoded(width, height, rgba, tex.mipmapCount > 1, true);
            return true;
        }
    }

    // PNG decoding: 8-bit greyscale, RGB, palette, grey+alpha and RGBA images, not interlaced.
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool TryDecode(byte[] data, out int width, out int height, out byte[] rgba)
        {
            width = height = 0;
            rgba = null;
            try { return Decode(data, out width, out height, out rgba); }
            catch (Exception) { return false; }
        }

        private static int Int(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        private static bool Decode(byte[] data, out int width, out int height, out byte[] rgba)
        {
            width = height = 0;
            rgba = null;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int len = Int(data, at);
                string kind = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (kind == "IHDR")
                {
                    width = Int(data, body); height = Int(data, body + 4);
                    depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                }
                else if (kind == "PLTE") palette = data.AsSpan(body, len).ToArray();
                else if (kind == "tRNS") alpha = data.AsSpan(body, len).ToArray();
                else if (kind == "IDAT") idat.Write(data, body, len);
                else if (kind == "IEND") break;
                at = body + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0 || (type == 3 && palette == null)) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] px = raw.ToArray();
            int stride = width * channels;
            if (px.Length < (stride + 1) * height) return false;

            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = px[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int v = px[y * (stride + 1) + 1 + x];
                    int a = x >= channels ? rows[y * stride + x - channels] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int c = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    v += filter switch
                    {
                        1 => a,
                        2 => b,
                        3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    rows[y * stride + x] = (byte)v;
                }
            }

            rgba = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                byte r, g, b, a = 255;
                switch (type)
                {
                    case 0: r = g = b = rows[i]; break;
                    case 2: r = rows[i * 3]; g = rows[i * 3 + 1]; b = rows[i * 3 + 2]; break;
                    case 3:
                        int p = rows[i];
                        r = palette[p * 3]; g = palette[p * 3 + 1]; b = palette[p * 3 + 2];
                        if (alpha != null && p < alpha.Length) a = alpha[p];
                        break;
                    case 4: r = g = b = rows[i * 2]; a = rows[i * 2 + 1]; break;
                    default: r = rows[i * 4]; g = rows[i * 4 + 1]; b = rows[i * 4 + 2]; a = rows[i * 4 + 3]; break;
                }
                rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b; rgba[i * 4 + 3] = a;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
