using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>The shipped army-unit pictograms, a ScriptableObject so Resources.Load — not
    /// AssetDatabase — resolves it on every build. The asset is generated under Assets/CC/Resources.
    /// An id without an entry resolves to null so callers can fall back.</summary>
    public sealed class UnitIconSet : ScriptableObject
    {
        /// <summary>The non-Editor load path.</summary>
        public const string ResourcePath = "CCUnitIcons";

        /// <summary>The stable repo location a content importer generates.</summary>
        public const string AssetPath = "Assets/CC/Resources/CCUnitIcons.asset";

        /// <summary>
        /// Entries, SetEntries and Find all treat a null array as empty.
        /// </summary>
        [SerializeField] private UnitIconEntry[] entries = Array.Empty<UnitIconEntry>();

        public IReadOnlyList<UnitIconEntry> Entries => entries ?? Array.Empty<UnitIconEntry>();

        /// <summary>The packaged set, or null while no import has run.</summary>
        public static UnitIconSet Load() => Resources.Load<UnitIconSet>(ResourcePath);

        /// <summary>Assigns the generated entry array; null becomes empty.</summary>
        public void SetEntries(UnitIconEntry[] value)
        {
            entries = value ?? Array.Empty<UnitIconEntry>();
        }

        /// <summary>The sprite recorded for exactly this id; null when absent.</summary>
        public Sprite Find(string id)
        {
            // A null or empty id never matches, even against an entry whose Id is empty.
            if (string.IsNullOrEmpty(id) || entries == null) return null;
            for (int i = 0; i < entries.Length; i++)
            {
                // Entries without a sprite are skipped, so a later entry with the same id can
                // still match. Otherwise the first match wins. The comparison is ordinal and
                // case-sensitive.
                if (entries[i].Sprite != null
                    && string.Equals(entries[i].Id, id, StringComparison.Ordinal))
                    return entries[i].Sprite;
            }
            return null;
        }
    }

    /// <summary>An entity id bound to its unit Sprite.</summary>
    [Serializable]
    public struct UnitIconEntry
    {
        public string Id;
        public Sprite Sprite;
    }

    /// <summary>The Soviet/Syndicate vocabulary seam made explicit. Syndicate ids carry the
    /// "F2_" prefix; the bare id is the Soviet/shared reading and the fallback, so a missing
    /// Syndicate picture still shows the plain id's tile.</summary>
    public static class UnitIconKeys
    {
        public const string SyndicatePrefix = "F2_";

        /// <summary>Match order for one unit: faction-prefixed key first, then the plain id.</summary>
        public static IReadOnlyList<string> Candidates(Faction faction, string id)
        {
            if (string.IsNullOrEmpty(id)) return Array.Empty<string>();
            // Other factions, and ids that already carry the prefix, get one candidate, so the
            // prefix is never doubled. For Syndicate, "Tank" yields "F2_Tank" then "Tank".
            if (faction != Faction.Syndicate || id.StartsWith(SyndicatePrefix, StringComparison.Ordinal))
                return new[] { id };
            return new[] { SyndicatePrefix + id, id };
        }

        /// <summary>Resolves a sprite through the lookup: for Syndicate the prefixed id is tried
        /// first, then the plain id; null when the lookup or id is missing.</summary>
        public static Sprite Resolve(Faction faction, string id, Func<string, Sprite> lookup)
        {
            if (lookup == null || string.IsNullOrEmpty(id)) return null;
            // Same order as Candidates, so lookup is called at most twice.
            if (faction == Faction.Syndicate && !id.StartsWith(SyndicatePrefix, StringComparison.Ordinal))
            {
                Sprite prefixed = lookup(SyndicatePrefix + id);
                // A null here falls through to the plain id, so the Soviet or shared sprite stands
                // in.
                if (prefixed != null) return prefixed;
            }
            return lookup(id);
        }
    }
}
