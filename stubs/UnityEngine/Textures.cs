// Stand-in for Unity's textures on a plain device and renderer: a texture is a size, a format and a
// number of mip levels (pixels are not decoded; ImageConversion reads a picture's size from its PNG
// header), render textures with a temporary pool, Graphics.Blit/CopyTexture checked against what the
// device can do (SystemInfo, which whoever plays may change).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8 }

    public enum FormatUsage { Blend = 4 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    [Flags]
    public enum CopyTextureSupport { Basic = 1, RTToTexture = 16 }

    public abstract class Texture : Object
    {
        private int _w, _h, _mips = 1;
        public int width => _w;
        public int height => _h;
        public int mipmapCount => _mips;
        public abstract GraphicsFormat graphicsFormat { get; }

        // A full mip chain goes down to 1x1; a mip count above 0 cuts it short.
        internal void Allocate(int width, int height, bool mips, int mipCount = 0)
        {
            _w = width; _h = height;
            int full = BitOperations.Log2((uint)Math.Max(width, height)) + 1;
            _mips = !mips ? 1 : mipCount > 0 ? Math.Min(mipCount, full) : full;
        }

        internal (int, int) LevelSize(int level) => (Math.Max(1, _w >> level), Math.Max(1, _h >> level));
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Allocate(width, height, true); }

        // Both 8-bit colour formats are held as sRGB RGBA on this device.
        public override GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Allocate(width, height, hasMipMap);
            return true;
        }

        // Uploads the CPU copy to the device, which keeps no pixels.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int mipCount { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.mipCount = mipCount;
            useMipMap = false; autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        private readonly RenderTextureDescriptor _desc;

        private RenderTexture(RenderTextureDescriptor desc) { _desc = desc; Allocate(desc.width, desc.height, desc.useMipMap, desc.mipCount); }

        public override GraphicsFormat graphicsFormat => _desc.graphicsFormat;

        // A released render texture of the same description is handed out again.
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            RenderTexture rt = Pool.Find(r => r._desc.Equals(desc)) ?? new RenderTexture(desc);
            Pool.Remove(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Pool.Contains(temp)) Pool.Add(temp); }

        public void GenerateMips()
        {
            if (!_desc.useMipMap) throw new InvalidOperationException("Cannot generate mips for a RenderTexture that has no mip levels.");
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) throw new ArgumentNullException(source == null ? nameof(source) : nameof(dest));
            if (!SystemInfo.IsFormatSupported(dest.graphicsFormat, FormatUsage.Blend)) throw new InvalidOperationException("RenderTexture format " + dest.graphicsFormat + " can't be rendered to.");
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (src is RenderTexture && dst is Texture2D && (SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) == 0)
                throw new InvalidOperationException("Graphics.CopyTexture can't copy from a RenderTexture to a Texture on this device.");
            if (srcElement != 0 || dstElement != 0 || srcMip >= src.mipmapCount || dstMip >= dst.mipmapCount || src.LevelSize(srcMip) != dst.LevelSize(dstMip))
                throw new ArgumentException("Graphics.CopyTexture called with invalid element, mip level or region.");
        }
    }

    // What this device can do; whoever plays may change it.
    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.RTToTexture;
        public static readonly HashSet<(GraphicsFormat, FormatUsage)> formatSupport = new HashSet<(GraphicsFormat, FormatUsage)> { (GraphicsFormat.R8G8B8A8_SRGB, FormatUsage.Blend) };

        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => formatSupport.Contains((format, usage));
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // The picture's size comes from the PNG header (IHDR); the texture keeps its mip setting.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(Signature) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            return tex.Reinitialize(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)), TextureFormat.RGBA32, tex.mipmapCount > 1);
        }
    }
}
