using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Tags;
using HarmonyLib;
using UnityEngine;

namespace GeneralModFixes.Fixes
{
    // Wesley's Interiors registers two room connection rules with DunGen when its plugin starts.
    // When the mod is installed but its plugin didn't start, this adds those two rules to DunGen's
    // custom connection rules, so the interiors still generate with them.
    internal sealed class WesleyInteriorRules : Fix
    {
        public override string Key => "WesleysInteriorRules";
        public override string Title => "Wesley's Interiors room rules";
        public override string Requires => "Wesley's Interiors";
        public override string Description =>
            "Part of Wesley's Interiors (\"Wesley's interior shenanigans\") can't start in the current game version, " +
            "so some of its room connection rules are missing.\nThis adds those rules back, unchanged.";

        /// <summary>
        /// Must match the mod's plugin GUID exactly, since it is the key looked up in BepInEx's
        /// loaded plugin list.
        /// </summary>
        private const string Guid = "MW.MagicWesleyInteriors";

        /// <summary>
        /// Created once and kept across calls, so Rules.Add checks the shared list for these same
        /// instances on every scene load.
        /// </summary>
        private static DunGen.TileConnectionRule _citadel;
        private static DunGen.TileConnectionRule _armory;

        private static readonly Tag DungRoom = new Tag(8886);
        private static readonly Tag DungTransRoom = new Tag(8887);
        private static readonly Tag NormRoom = new Tag(8888);
        private static readonly Tag CatRoom = new Tag(8889);
        private static readonly Tag Hall = new Tag(38843);

        private static readonly List<Tag> GrandDoorwayTags = new List<Tag>
        {
            new Tag(7770), new Tag(7771), new Tag(7772), new Tag(7773), new Tag(7774),
        };

        public override void Install(Harmony h)
        {
            // A missing entry means the mod isn't installed at all, so there are no rules to
            // restore.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) { Skip("Wesley's Interiors not installed"); return; }
            // started, then its scripts are there and the rules are done already
            if (info.Instance != null) { Skip("it started fine on its own"); return; }

            // Added here too, because OnSceneLoaded only adds the rules once the fix is active and
            // another scene loads.
            Rules.Add();
            On();
        }

        // Added again on each scene load; Add skips rules that are already in the list.
        public override void OnSceneLoaded() { if (Active) Rules.Add(); }

        private static class Rules
        {
            public static void Add()
            {
                _citadel ??= new DunGen.TileConnectionRule(Citadel);
                _armory ??= new DunGen.TileConnectionRule(Armory);

                // A static list that every dungeon generation reads; entries stay in it until
                // something removes them.
                var list = DunGen.DoorwayPairFinder.CustomConnectionRules;
                if (!list.Contains(_citadel)) list.Add(_citadel);
                if (!list.Contains(_armory)) list.Add(_armory);

                // Set even when both rules were already listed, so the flag tracks this fix being
                // active.
                DiagnosticsTelemetry.WesleyRulesActive = true;
            }

            // denies a NormRoom tile leading to a CatRoom tile, a DungRoom tile leading to a DungTransRoom
            // tile, and a Hall doorway meeting another Hall doorway; everything else is passed through
            private static DunGen.TileConnectionRule.ConnectionResult Citadel(ProposedConnection c)
            {
                var prefab = c.PreviousTile?.PrefabTile;
                var next = c.NextTile?.PrefabTile;
                var doorway = c.PreviousDoorway?.DoorwayComponent;
                var nextDoorway = c.NextDoorway?.DoorwayComponent;
                // If any tile or doorway is missing, neither verdict is given and the decision is
                // left to other rules.
                if (prefab == null || next == null || doorway == null || nextDoorway == null) return DunGen.TileConnectionRule.ConnectionResult.Passthrough;

                // Tile tags are checked in one direction only, previous to next, so a CatRoom tile
                // leading to a NormRoom tile is not denied here.
                bool deny = (prefab.Tags.HasTag(NormRoom) && next.Tags.HasTag(CatRoom))
                           || (prefab.Tags.HasTag(DungRoom) && next.Tags.HasTag(DungTransRoom))
                           || (doorway.Tags.HasTag(Hall) && nextDoorway.Tags.HasTag(Hall));

                return deny ? DunGen.TileConnectionRule.ConnectionResult.Deny : DunGen.TileConnectionRule.ConnectionResult.Passthrough;
            }

            // a doorway carrying any of the grand-door tags only connects to a doorway carrying the same tag
            private static DunGen.TileConnectionRule.ConnectionResult Armory(ProposedConnection c)
            {
                var doorway = c.PreviousDoorway?.DoorwayComponent;
                var nextDoorway = c.NextDoorway?.DoorwayComponent;
                if (doorway == null || nextDoorway == null) return DunGen.TileConnectionRule.ConnectionResult.Passthrough;

                foreach (var tag in doorway.Tags)
                {
                    if (!GrandDoorwayTags.Contains(tag)) continue;
                    // Every grand-door tag on this doorway must also be on the next one. A doorway
                    // with two such tags only connects to one carrying both.
                    if (!nextDoorway.Tags.HasTag(tag)) return DunGen.TileConnectionRule.ConnectionResult.Deny;
                }

                // Passthrough rather than an allow, so other rules still get to decide.
                return DunGen.TileConnectionRule.ConnectionResult.Passthrough;
            }
        }
    }
}
