// Stand-in for the dungeon generator the game builds its interiors with: tags on tiles and
// doorways, proposed connections between them, and the custom rules that judge them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DunGen.Tags
{
    public class Tag : IEquatable<Tag>
    {
        public int ID;

        public Tag(int id)
        {
            ID = id;
        }

        public bool Equals(Tag other) => !(other is null) && other.ID == ID;
        public override bool Equals(object obj) => Equals(obj as Tag);
        public override int GetHashCode() => ID;
    }

    public class TagContainer : IEnumerable<Tag>
    {
        public List<Tag> Tags = new List<Tag>();

        public bool HasTag(Tag tag) => Tags.Contains(tag);
        public IEnumerator<Tag> GetEnumerator() => Tags.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace DunGen
{
    using DunGen.Tags;

    public class Tile : MonoBehaviour
    {
        public TagContainer Tags = new TagContainer();
    }

    public class Doorway : MonoBehaviour
    {
        public TagContainer Tags = new TagContainer();
    }

    public class TileProxy
    {
        public Tile PrefabTile;

        public TileProxy(Tile prefabTile)
        {
            PrefabTile = prefabTile;
        }
    }

    public class DoorwayProxy
    {
        public TileProxy TileProxy;
        public Doorway DoorwayComponent;

        public DoorwayProxy(TileProxy tileProxy, Doorway doorwayComponent)
        {
            TileProxy = tileProxy;
            DoorwayComponent = doorwayComponent;
        }
    }

    public class ProposedConnection
    {
        public DoorwayProxy PreviousDoorway;
        public DoorwayProxy NextDoorway;
        public TileProxy PreviousTile => PreviousDoorway?.TileProxy;
        public TileProxy NextTile => NextDoorway?.TileProxy;

        public ProposedConnection(DoorwayProxy previousDoorway, DoorwayProxy nextDoorway)
        {
            PreviousDoorway = previousDoorway;
            NextDoorway = nextDoorway;
        }
    }

    public class TileConnectionRule
    {
        public enum ConnectionResult
        {
            Allow,
            Deny,
            Passthrough,
        }

        public delegate ConnectionResult TileConnectionDelegate(ProposedConnection connection);

        public TileConnectionDelegate ConnectionDelegate;
        public int Priority;

        public TileConnectionRule(TileConnectionDelegate connectionDelegate, int priority = 0)
        {
            ConnectionDelegate = connectionDelegate;
            Priority = priority;
        }
    }

    public class DoorwayPairFinder
    {
        // Rules mods add for the generator to consult on every proposed connection.
        public static List<TileConnectionRule> CustomConnectionRules = new List<TileConnectionRule>();

        // The generator's check on a proposed connection: the custom rules by priority, the first
        // that does not pass through decides; if none decides, the doorways connect.
        public static bool IsValidDoorwayPairing(DoorwayProxy previousDoorway, DoorwayProxy nextDoorway)
        {
            var proposed = new ProposedConnection(previousDoorway, nextDoorway);
            // This stub consults only the custom rules, and any pair connects when none of them
            // decides; DunGen's own check also tests whether the two doorways' sockets can
            // connect.
            foreach (TileConnectionRule rule in CustomConnectionRules.OrderByDescending(r => r.Priority))
            {
                TileConnectionRule.ConnectionResult result = rule.ConnectionDelegate(proposed);
                if (result != TileConnectionRule.ConnectionResult.Passthrough) return result == TileConnectionRule.ConnectionResult.Allow;
            }
            return true;
        }
    }
}
