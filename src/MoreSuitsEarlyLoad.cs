using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using UnityEngine;

namespace GeneralModFixes.Fixes
{
    /// <summary>
    /// More Suits loads every suit picture the moment you join a lobby, which
    /// freezes the game. This starts that load when the game starts, while you
    /// are sitting in the main menu, and when More Suits then asks for a picture
    /// it is usually already decoded and it only has to copy it to the GPU.
    /// </summary>
    internal sealed class MoreSuitsEarlyLoad : Fix
    {
        const string Guid = "x753.More_Suits";

        // How many pictures to load at once.
        const int Parallel = 3;

        /// <summary>
        /// Only the (Texture2D, byte[]) overload is matched. Calls to other LoadImage overloads are
        /// left untouched.
        /// </summary>
        static readonly MethodInfo LoadImage = AccessTools.Method(typeof(ImageConversion), nameof(ImageConversion.LoadImage), new[] { typeof(Texture2D), typeof(byte[]) });
        /// <summary>
        /// Likewise, only the two-bool Apply overload is redirected.
        /// </summary>
        static readonly MethodInfo Apply = AccessTools.Method(typeof(Texture2D), nameof(Texture2D.Apply), new[] { typeof(bool), typeof(bool) });

        static FieldInfo _suitsAdded;

        /// <summary>What each picture is going to be, keyed by how big it is and a hash of its bytes, so it can never
        /// be handed to the wrong decal.</summary>
        static readonly Dictionary<(long, ulong), Ready> Cache = new Dictionary<(long, ulong), Ready>();

        /// <summary>Textures we already decoded, waiting for Apply, keyed by the texture More Suits gave us.</summary>
        static readonly Dictionary<Texture2D, (Texture2D early, byte[] raw)> Pending = new Dictionary<Texture2D, (Texture2D, byte[])>();
        static bool _started;
        static bool _done;
        static float _checkTimer;

        sealed class Ready { public Texture2D Tex; }

        public override string Key => "MoreSuitsEarlyLoad";
        public override string Title => "More Suits lobby freeze";
        public override string Section => "3. Performance";
        public override string Requires => "More Suits";
        public override string Description =>
            "More Suits loads every suit picture at once when you join a lobby, which freezes the game for a few seconds with lots of suits.\n" +
            "This loads them in the background while you're in the main menu instead. Suits look exactly the same.";

        public override void Install(Harmony h)
        {
            var asm = Util.PluginAssembly(Guid);
            if (asm == null) { Skip("More Suits not installed"); return; }

            // Where the GPU can copy straight from a render texture into a texture. If it cannot, the fix
            // simply does not install.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) == 0) { Skip("this graphics card can't copy textures that way"); return; }

            foreach (var t in Util.SafeTypes(asm))
            {
                // If several types declare a static bool SuitsAdded, the last one found is used.
                var f = t.GetField("SuitsAdded", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (f != null && f.FieldType == typeof(bool)) _suitsAdded = f;
            }

            int done = 0;
            foreach (var t in Util.SafeTypes(asm))
                foreach (var m in Util.DeclaredMethods(t))
                    if (Util.Calls(m, x => x == LoadImage))
                    {
                        h.Patch(m, transpiler: new HarmonyMethod(typeof(MoreSuitsEarlyLoad), nameof(Transpiler)));
                        done++;
                    }

            if (done == 0) { Skip("More Suits changed how it loads pictures"); return; }

            // If the suits were already loaded, leave it alone.
            if (SuitsAlreadyAdded()) { Skip("suits were already loaded"); return; }

            On();
            _started = true;
            Plugin.Instance.StartCoroutine(Preload());
        }

        static bool SuitsAlreadyAdded()
        {
            try { return _suitsAdded != null && (bool)_suitsAdded.GetValue(null); }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // The switch: LoadImage and Apply calls go through the two
        // substitutions below.
        // ------------------------------------------------------------------

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var load = AccessTools.Method(typeof(MoreSuitsEarlyLoad), nameof(LoadImageEarly));
            var apply = AccessTools.Method(typeof(MoreSuitsEarlyLoad), nameof(ApplyEarly));

            foreach (var i in code)
            {
                // The static replacements take the texture as their first argument, matching what
                // the original call already has on the stack. Labels and blocks are copied so
                // branches and exception regions that pointed at the old call still land on the
                // new one.
                if (i.operand is MethodInfo m && m == LoadImage)
                    yield return new CodeInstruction(OpCodes.Call, load) { labels = i.labels, blocks = i.blocks };
                else if (i.operand is MethodInfo m2 && m2 == Apply)
                    yield return new CodeInstruction(OpCodes.Call, apply) { labels = i.labels, blocks = i.blocks };
                else
                    yield return i;
            }
        }

        /// <summary>
        /// Every .png in each "moresuits" folder under the plugin directory and in its "advanced" subfolder.
        /// If there are none, this is simply empty and the fix installs and then has nothing to do.
        /// </summary>
        static List<string> SuitImages()
        {
            var list = new List<string>();
            try
            {
                foreach (var dir in Directory.GetDirectories(BepInEx.Paths.PluginPath, "moresuits", SearchOption.AllDirectories))
                {
                    list.AddRange(Directory.GetFiles(dir, "*.png"));
                    var adv = Path.Combine(dir, "advanced");
                    if (Directory.Exists(adv)) list.AddRange(Directory.GetFiles(adv, "*.png"));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("More Suits early loading: couldn't list suit pictures: " + e.Message); }
            return list;
        }

        // ------------------------------------------------------------------
        // Background load, a few pictures at a time.
        // ------------------------------------------------------------------

        static IEnumerator Preload()
        {
            var files = SuitImages();
            int next = 0;
            var running = new List<IEnumerator>();

            // Runs until every file is started and finished. With Parallel = 3 and 10 files, the
            // first frame starts 3 loads and a new one starts as each finishes.
            while (next < files.Count || running.Count > 0)
            {
                if (SuitsAlreadyAdded()) { foreach (var r in running) ((IDisposable)r).Dispose(); break; } // More Suits got there first, nothing left to gain

                while (running.Count < Parallel && next < files.Count)
                    running.Add(LoadOne(files[next++]));

                // Walks backwards so RemoveAt doesn't skip the next entry.
                for (int i = running.Count - 1; i >= 0; i--)
                    if (!running[i].MoveNext()) running.RemoveAt(i);

                yield return null;
            }

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo($"More Suits early loading: {DiagnosticsTelemetry.SuitImagesPreloaded} of {files.Count} pictures ready.");
        }

        static IEnumerator LoadOne(string path)
        {
            // Hash first, on a worker thread, so both the key and the size are known before anything else happens.
            var hash = Task.Run(() => { var b = File.ReadAllBytes(path); return ((long)b.Length, Fnv(b)); });

            UnityEngine.Networking.UnityWebRequest req;
            // nonReadable keeps no CPU copy of the pixels. That is why ApplyEarly moves them with
            // GPU blits and copies instead of SetPixels.
            try { req = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(new Uri(path).AbsoluteUri, nonReadable: true); }
            catch { yield break; }

            try
            {
                var op = req.SendWebRequest();
                while (!op.isDone || !hash.IsCompleted) yield return null;

                // A yield break inside this try, or Preload disposing this loader while it waits,
                // still runs the finally, so the request is disposed on every exit after it was created.
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success || hash.IsFaulted) yield break;
                var tex = UnityEngine.Networking.DownloadHandlerTexture.GetContent(req);
                if (tex == null) yield break;
                tex.name = "GMF_preload_" + Path.GetFileNameWithoutExtension(path);

                // The key is the file's content, not its path. Two files with identical bytes
                // share one entry, and the second decoded copy is destroyed here.
                if (Cache.ContainsKey(hash.Result)) { UnityEngine.Object.Destroy(tex); yield break; } // the same file listed twice
                Cache[hash.Result] = new Ready { Tex = tex };
                DiagnosticsTelemetry.SuitImagesPreloaded++;
            }
            finally { req.Dispose(); }
        }

        /// <summary>FNV-1a. It only has to be short and identical for identical bytes.</summary>
        static ulong Fnv(byte[] data)
        {
            // The standard 64-bit FNV-1a starting value and multiplier. Keys live only in memory
            // for one run.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < data.Length; i++) { h ^= data[i]; h *= 1099511628211UL; }
            return h;
        }

        // ------------------------------------------------------------------
        // The two substitutions.
        // ------------------------------------------------------------------

        public static bool LoadImageEarly(Texture2D tex, byte[] data)
        {
            try
            {
                // The key is recomputed from the bytes More Suits passes in. It only matches when
                // those are the whole file that LoadOne hashed. For example, a 40,000-byte png
                // gives (40000, Fnv(bytes)) both times.
                if (_started && tex != null && data != null && Cache.TryGetValue(((long)data.Length, Fnv(data)), out var r) && r.Tex != null)
                {
                    // Give the game's texture the decoded picture's size, then park the finished texture until
                    // Apply is called on it.
                    tex.Reinitialize(r.Tex.width, r.Tex.height, TextureFormat.ARGB32, true);
                    Pending[tex] = (r.Tex, data);
                    // Ownership moves to Pending, so each preloaded texture is used at most once
                    // and Update won't destroy it. A later call with the same bytes does a normal
                    // load.
                    r.Tex = null;
                    return true;
                }
            }
            catch { }
            return ImageConversion.LoadImage(tex, data);
        }

        /// <summary>
        /// Normal Apply(), except the pixels and the mip chain come from the decoded picture on the GPU. Any
        /// problem at all falls back to the normal load of the original bytes.
        /// </summary>
        public static void ApplyEarly(Texture2D tex, bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (tex == null || !Pending.TryGetValue(tex, out var p)) { tex.Apply(updateMipmaps, makeNoLongerReadable); return; }
            Pending.Remove(tex);

            RenderTexture rt = null;
            try
            {
                // Blit draws into a render texture of this format, so the format must be usable as
                // a blend target.
                if (!SystemInfo.IsFormatSupported(tex.graphicsFormat, UnityEngine.Experimental.Rendering.FormatUsage.Blend))
                    throw new Exception("texture format " + tex.graphicsFormat + " can't be rendered to here");

                // Real pixels first, then every level from the card's own filter. CopyTexture replaces the level
                // wholesale.
                tex.Apply(false, makeNoLongerReadable);

                rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(tex.width, tex.height, tex.graphicsFormat, 0, tex.mipmapCount)
                {
                    useMipMap = tex.mipmapCount > 1,
                    autoGenerateMips = false
                });
                Graphics.Blit(p.early, rt);
                // autoGenerateMips is off, so mips are built once, after the Blit has filled level
                // 0.
                if (tex.mipmapCount > 1) rt.GenerateMips();

                // Each level is copied to the same level. A 512x512 picture has 10 levels, 512
                // down to 1.
                for (int m = 0; m < tex.mipmapCount; m++)
                    Graphics.CopyTexture(rt, 0, m, tex, 0, m);

                DiagnosticsTelemetry.SuitImagesUsedEarly++;
            }
            catch (Exception e)
            {
                DiagnosticsTelemetry.SuitImagesFallback++;
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("More Suits early loading, using normal loading for one picture: " + e.Message);
                // Falls back to the bytes saved in Pending. Errors from this second attempt are
                // swallowed.
                try { ImageConversion.LoadImage(tex, p.raw); tex.Apply(updateMipmaps, makeNoLongerReadable); } catch { }
            }
            finally
            {
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // The early texture is destroyed on success and failure alike. Its Pending entry
                // was removed above.
                UnityEngine.Object.Destroy(p.early);
            }
        }

        // ------------------------------------------------------------------
        // Let go of the unused pictures once More Suits has added its suits.
        // ------------------------------------------------------------------

        public override void Update()
        {
            if (_done) return;
            _checkTimer -= Time.unscaledDeltaTime;
            if (_checkTimer > 0f) return;
            // Checks every 2 seconds of unscaled time, so pausing or a changed timeScale doesn't
            // delay it. The timer starts at zero, so the first Update checks at once.
            _checkTimer = 2f;
            if (!SuitsAlreadyAdded()) return;

            _done = true;
            int released = 0;
            foreach (var r in Cache.Values)
                if (r.Tex != null) { UnityEngine.Object.Destroy(r.Tex); r.Tex = null; released++; }
            Cache.Clear();
            Plugin.Log.LogInfo($"More Suits early loading: {DiagnosticsTelemetry.SuitImagesUsedEarly} pictures were ready in time, " +
                               $"{DiagnosticsTelemetry.SuitImagesFallback} loaded normally, {released} weren't needed.");
        }
    }
}
