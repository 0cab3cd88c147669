/*
 * Applies SafeTags.Transpiler to every declared method of each loaded type named SCP3199AI that
 * calls one of the tag methods SafeTags wraps. Only those methods get patched. The fix then turns
 * on with the number of patched methods as its note.
 */
using HarmonyLib;

namespace GeneralModFixes.Fixes
{
    internal sealed class Scp3199Tag : Fix
    {
        public override string Key => "SCP3199MissingTag";
        public override string Title => "SCP-3199 missing tag";
        public override string Requires => "SCP-3199";
        public override string Description =>
            "SCP-3199 uses a tag the game doesn't have, which stops it from finishing its setup when it spawns.\n" +
            "This skips that tag so the enemy sets up normally.";

        public override void Install(Harmony h)
        {
            // This searches by type name, not by plugin GUID, so every type with that name is
            // covered.
            var types = Util.TypesNamed("SCP3199AI");
            if (types.Count == 0) { Skip("SCP-3199 not installed"); return; }

            int count = 0;
            foreach (var t in types)
                foreach (var m in Util.DeclaredMethods(t))
                    if (Util.Calls(m, SafeTags.IsTagCall))
                    {
                        h.Patch(m, transpiler: new HarmonyMethod(typeof(SafeTags), nameof(SafeTags.Transpiler)));
                        count++;
                    }

            if (count == 0) { Skip("its code no longer uses tags"); return; }
            // Builds the note, for example "1 method" when count is 1 or "3 methods" when it is 3.
            On(count + (count == 1 ? " method" : " methods"));
        }
    }
}
