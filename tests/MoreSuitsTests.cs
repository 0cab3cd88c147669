/*
 * Tests the fix that loads More Suits pictures ahead of time. PNG files are generated in the
 * plugins tree, and then a game run or an installed MoreSuitsEarlyLoad preloads them over frames.
 * When the mod adds its suits, each preloaded picture is either used or replaced by a normal load.
 * Results are read from DiagnosticsTelemetry counters and log lines. SystemInfo capabilities are
 * changed mid-test to make the fix stand down, and the finally block restores them and removes the
 * created folder so later tests in the shared collection see a normal device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using GeneralModFixes;
using GeneralModFixes.Fixes;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("game")]
public class MoreSuitsTests
{
    private readonly Game _game;
    public MoreSuitsTests(Game game) { _game = game; }

    // A small RGB picture whose rows start from the seed, so pictures of one size still differ.
    private static byte[] Png(int width, int height, byte seed)
    {
        // s collects the whole file; Chunk appends to it, so chunks land in the order they are
        // called.
        var s = new MemoryStream();
        void Chunk(string type, byte[] body)
        {
            // The CRC covers the four-letter chunk type and the body but not the length field, as
            // PNG requires.
            byte[] all = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            uint crc = 0xFFFFFFFF;
            // Bitwise CRC-32 with the reflected polynomial. (uint)-(int)(crc & 1) is all ones when
            // the low bit is set and zero otherwise, so the polynomial is XORed in only then,
            // without a branch.
            foreach (byte b in all) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            // Each chunk is written as its body length in big-endian order, then the type and
            // body, then the inverted CRC.
            s.Write(BigEndian((uint)body.Length)); s.Write(all); s.Write(BigEndian(~crc));
        }
        // The fixed eight-byte PNG signature.
        s.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Header body: width and height, then bit depth 8, colour type 2 (RGB), and default
        // compression, filter and interlace; each pixel is therefore three bytes.
        Chunk("IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            for (int y = 0; y < height; y++) { z.WriteByte(0); for (int x = 0; x < width * 3; x++) z.WriteByte((byte)(seed + x + y)); }
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", new byte[0]);
        return s.ToArray();
    }

    /// <summary>
    /// Most significant byte first: BigEndian(300) gives 0,0,1,44.
    /// </summary>
    private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>
    /// Creates any missing folders first, since the pictures go into folders that don't exist yet.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    [Fact]
    public void SuitPicturesPreloadedInTheMenuAreTakenOnceEachOnJoiningALobby()
    {
        string root = Game.NewRoot(config: "[1. General]\nDebugLog = true\n");
        string dir = Path.Combine(root, "plugins", "Suits", "moresuits");
        byte[] red = Png(64, 32, 1);
        Write(Path.Combine(dir, "red.png"), red);
        // Identical bytes under a second name, so only the contents can tell them apart.
        Write(Path.Combine(dir, "red again.png"), red);
        // A third file in a subfolder with a different size and seed: three files, two distinct
        // contents.
        Write(Path.Combine(dir, "advanced", "green.png"), Png(32, 32, 3));

        string log = Game.RunStart(root);
        Assert.Contains("More Suits lobby freeze: on", log);
        // The same file under two names is preloaded once, and only one of the two loads takes it.
        int ready = log.IndexOf("More Suits early loading: 2 of 3 pictures ready.");
        int summary = log.IndexOf("More Suits early loading: 2 pictures were ready in time, 0 loaded normally, 0 weren't needed.");
        // Both lines must appear, with the summary after the ready line; the whole log is the
        // failure message.
        Assert.True(ready >= 0 && summary > ready, log);
    }

    [Fact]
    public void PicturesLoadNormallyWhenChangedOrUndrawableAndTheFixSkipsWhenItCantHelp()
    {
        Frames.Step(); // a lobby that other tests left waiting to start starts now, not during the preload
        Type mod = Chainloader.PluginInfos["x753.More_Suits"].Instance.GetType();
        FieldInfo added = mod.GetField("SuitsAdded");
        // Maps picture name to loaded texture; the final size check reads it.
        var pictures = (Dictionary<string, Texture2D>)mod.GetField("Pictures").GetValue(null);
        string dir = Path.Combine(_game.Root, "plugins", "Branches", "moresuits");
        // Every size is different, so each texture's final size shows which file it was loaded
        // from.
        var sizes = new[] { (8, 4), (16, 16), (2, 2), (5, 3), (1, 1) };
        for (int i = 0; i < sizes.Length; i++) Write(Path.Combine(dir, "pic" + i + ".png"), Png(sizes[i].Item1, sizes[i].Item2, (byte)i));
        // This format and usage pair is removed later so the device can no longer draw into that
        // format.
        var blend = (GraphicsFormat.R8G8B8A8_SRGB, FormatUsage.Blend);
        var fix = new MoreSuitsEarlyLoad();
        try
        {
            // Suits already added when the fix installs, or a device that can't copy a render texture
            // into a texture: More Suits is left alone.
            added.SetValue(null, true);
            // With SuitsAdded set, installing finds nothing left to speed up.
            fix.Install(Plugin.Harmony);
            Assert.Equal("not needed (suits were already loaded)", fix.Status);
            added.SetValue(null, false);
            SystemInfo.copyTextureSupport = CopyTextureSupport.Basic;
            // Basic alone lacks RTToTexture, so the second install stands down for that reason
            // instead.
            fix.Install(Plugin.Harmony);
            Assert.Equal("not needed (this graphics card can't copy textures that way)", fix.Status);
            // Restores the flag so the third install turns on.
            SystemInfo.copyTextureSupport |= CopyTextureSupport.RTToTexture;

            // Three at a time, each request done on a later frame than it was sent.
            int before = DiagnosticsTelemetry.SuitImagesPreloaded, frames = 0, most = 0;
            fix.Install(Plugin.Harmony);
            Assert.Equal("on", fix.Status);
            // Installing preloads nothing by itself; the counter rises only as frames are stepped.
            Assert.Equal(before, DiagnosticsTelemetry.SuitImagesPreloaded);
            // Steps frames until all five are preloaded or ten seconds pass; the sleep gives
            // pending requests time to complete between frames.
            for (var clock = Stopwatch.StartNew(); DiagnosticsTelemetry.SuitImagesPreloaded < before + 5 && clock.ElapsedMilliseconds < 10000; frames++)
            {
                int was = DiagnosticsTelemetry.SuitImagesPreloaded;
                Frames.Step();
                most = Math.Max(most, DiagnosticsTelemetry.SuitImagesPreloaded - was);
                Thread.Sleep(5);
            }
            Assert.Equal(before + 5, DiagnosticsTelemetry.SuitImagesPreloaded);
            // Five pictures at no more than three a time take two batches, and neither finishes on
            // the frame that sent it, so fewer than three frames would mean the limits were
            // broken.
            Assert.True(frames >= 3 && most <= 3, frames + " frames, at most " + most + " in one");

            // pic1 changes after the preload; the device can no longer draw into the others' format.
            sizes[1] = (32, 8);
            // Same name, new size and seed, written after the preload finished.
            Write(Path.Combine(dir, "pic1.png"), Png(32, 8, 9));
            SystemInfo.formatSupport.Remove(blend);
            int fallback = DiagnosticsTelemetry.SuitImagesFallback, early = DiagnosticsTelemetry.SuitImagesUsedEarly;
            SceneManager.LoadScene("SampleSceneRelay");
            Frames.Step();
            Assert.True((bool)added.GetValue(null));
            // Four pictures count as fallbacks and none as used early. The size loop below
            // confirms every texture, the changed pic1 included, matches its current file.
            Assert.Equal(fallback + 4, DiagnosticsTelemetry.SuitImagesFallback);
            Assert.Equal(early, DiagnosticsTelemetry.SuitImagesUsedEarly);
            for (int i = 0; i < sizes.Length; i++) Assert.Equal(sizes[i], (pictures["pic" + i].width, pictures["pic" + i].height));
        }
        finally
        {
            // Puts back the removed format support and the copy flag even if an assertion failed.
            SystemInfo.formatSupport.Add(blend);
            SystemInfo.copyTextureSupport |= CopyTextureSupport.RTToTexture;
            // Deletes the Branches folder, the parent of dir, with everything written under it.
            Directory.Delete(Path.GetDirectoryName(dir), true);
        }
    }
}
