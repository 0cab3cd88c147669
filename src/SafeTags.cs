/*
 * Swaps calls to Unity's tag setters, CompareTag and find-by-tag methods for wrappers that catch
 * UnityException and return a neutral result. Transpiler rewrites each call whose target is in
 * Map, and IsTagCall lets a fix patch only the methods that contain such a call. When a tag fails,
 * it goes into Missing, and later calls with that tag skip Unity altogether. A message is logged
 * once for each distinct tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GeneralModFixes.Fixes;

internal static class SafeTags
{
    /// <summary>
    /// Tags already logged. A null tag is stored under the empty-string key, so it is logged only
    /// once too.
    /// </summary>
    private static readonly HashSet<string> Reported = new HashSet<string>();
    /// <summary>
    /// Tags Unity has rejected. Known checks this set first, so a tag throws only once.
    /// </summary>
    private static readonly HashSet<string> Missing = new HashSet<string>();

    static readonly MethodInfo GoSetTag = AccessTools.PropertySetter(typeof(UnityEngine.GameObject), nameof(UnityEngine.GameObject.tag));
    static readonly MethodInfo CSetTag = AccessTools.PropertySetter(typeof(UnityEngine.Component), nameof(UnityEngine.Component.tag));
    static readonly MethodInfo GoCompare = AccessTools.Method(typeof(UnityEngine.GameObject), nameof(UnityEngine.GameObject.CompareTag), new[] { typeof(string) });
    static readonly MethodInfo CCompare = AccessTools.Method(typeof(UnityEngine.Component), nameof(UnityEngine.Component.CompareTag), new[] { typeof(string) });
    static readonly MethodInfo FindAll = AccessTools.Method(typeof(UnityEngine.GameObject), nameof(UnityEngine.GameObject.FindGameObjectsWithTag), new[] { typeof(string) });
    static readonly MethodInfo FindOne = AccessTools.Method(typeof(UnityEngine.GameObject), nameof(UnityEngine.GameObject.FindGameObjectWithTag), new[] { typeof(string) });
    /// <summary>
    /// It shares FindOneWith as its replacement because it takes a string and returns one
    /// GameObject.
    /// </summary>
    static readonly MethodInfo FindWithTag = AccessTools.Method(typeof(UnityEngine.GameObject), "FindWithTag", new[] { typeof(string) });

    /// <summary>
    /// Built on first use by Map and then reused for every lookup and transpile.
    /// </summary>
    private static Dictionary<MethodInfo, MethodInfo> _map;

    private static bool Known(string tag)
    {
        // A null tag never counts as known, so it reaches Unity on every call.
        if (tag == null || !Missing.Contains(tag)) return false;
        // The counter rises once in Report when a tag first fails and again for each later call
        // skipped here.
        DiagnosticsTelemetry.MissingTagsCaught++;
        return true;
    }

    private static Dictionary<MethodInfo, MethodInfo> Map => _map ??= new()
    {
        [GoSetTag] = AccessTools.Method(typeof(SafeTags), nameof(SetTag)),
        [CSetTag] = AccessTools.Method(typeof(SafeTags), nameof(SetTagC)),
        [GoCompare] = AccessTools.Method(typeof(SafeTags), nameof(Compare)),
        [CCompare] = AccessTools.Method(typeof(SafeTags), nameof(CompareC)),
        [FindAll] = AccessTools.Method(typeof(SafeTags), nameof(FindAllWith)),
        [FindOne] = AccessTools.Method(typeof(SafeTags), nameof(FindOneWith)),
        [FindWithTag] = AccessTools.Method(typeof(SafeTags), nameof(FindOneWith)),
    };

    public static bool IsTagCall(MethodInfo m) => m != null && Map.ContainsKey(m);

    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        // An instance call already has its target object on the stack, so the static wrapper takes
        // it as its first parameter. Labels and blocks are copied so branches and exception
        // regions still point at the swapped call.
        foreach (var i in code)
            if (i.operand is MethodInfo m && Map.TryGetValue(m, out var repl))
                yield return new CodeInstruction(OpCodes.Call, repl)
                    { labels = i.labels, blocks = i.blocks };
            else
                yield return i;
    }

    private static void Report(string tag, Exception e)
    {
        DiagnosticsTelemetry.MissingTagsCaught++;
        if (tag != null) Missing.Add(tag);
        // HashSet.Add returns false for a tag already there, which keeps repeats out of the log.
        if (Reported.Add(tag ?? ""))
            Plugin.Log.LogInfo("A mod used the tag \"" + tag
                + "\", which doesn't exist in the game. Skipped it instead of erroring. (" + e.Message + ")");
    }

    public static void SetTag(UnityEngine.GameObject go, string tag)
    {
        if (Known(tag)) return;
        try { go.tag = tag; } catch (UnityEngine.UnityException e) { Report(tag, e); }
    }

    public static void SetTagC(UnityEngine.Component c, string tag)
    {
        if (Known(tag)) return;
        try { c.tag = tag; } catch (UnityEngine.UnityException e) { Report(tag, e); }
    }

    public static bool Compare(UnityEngine.GameObject go, string tag)
    {
        // A missing tag can match no object, so the comparison reports false.
        if (Known(tag)) return false;
        try { return go.CompareTag(tag); }
        catch (UnityEngine.UnityException e) { Report(tag, e); return false; }
    }

    public static bool CompareC(UnityEngine.Component c, string tag)
    {
        if (Known(tag)) return false;
        try { return c.CompareTag(tag); }
        catch (UnityEngine.UnityException e) { Report(tag, e); return false; }
    }

    public static UnityEngine.GameObject[] FindAllWith(string tag)
    {
        // It returns an empty array, never null, so callers that loop over the result still work.
        if (Known(tag)) return Array.Empty<UnityEngine.GameObject>();
        try { return UnityEngine.GameObject.FindGameObjectsWithTag(tag); }
        catch (UnityEngine.UnityException e) { Report(tag, e); return Array.Empty<UnityEngine.GameObject>(); }
    }

    public static UnityEngine.GameObject FindOneWith(string tag)
    {
        // It returns null, the same as a valid tag with no object that has it.
        if (Known(tag)) return null;
        try { return UnityEngine.GameObject.FindGameObjectWithTag(tag); }
        catch (UnityEngine.UnityException e) { Report(tag, e); return null; }
    }
}
