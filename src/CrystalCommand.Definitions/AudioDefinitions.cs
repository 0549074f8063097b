/*
 * Lists the known audio cue ids in an ordinal set and answers membership. Contains returns false
 * for null before reaching the set, and matching is case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace CrystalCommand.Definitions
{
    /// <summary>The audio cues the game plays.</summary>
    public static class AudioDefinitions
    {
        private static readonly HashSet<string> CueIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "BaseAttacked",
            "AllyAttacked",
            "HarvesterAttacked",
            "UnitReady",
            "ConstructionComplete",
            "LowPower",
        };

        public static bool Contains(string cueId) => cueId != null && CueIds.Contains(cueId);
    }
}
