using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Prerequisite text of a locked build/train card: the names of the buildings a definition needs,
    /// in the current UI language, and the "Requires ..." line the card shows in place of its price.
    /// </summary>
    public static class HudPrerequisiteText
    {
        /// <summary>Buildings a unit needs besides its producer; empty when none or unknown.</summary>
        public static string ForUnit(string unitId)
        {
            return UnitDefinitions.TryGet(unitId, out UnitDefinition def) ? Names(def.Prerequisites) : string.Empty;
        }

        /// <summary>Buildings a building needs; empty when none or unknown.</summary>
        public static string ForBuilding(string buildingId)
        {
            return BuildingDefinitions.TryGet(buildingId, out BuildingDefinition def) ? Names(def.Prerequisites) : string.Empty;
        }

        /// <summary>Display name of a building in the current UI language; the id itself when unknown.</summary>
        public static string BuildingName(string buildingId)
        {
            return FactionCatalog.DisplayName(Faction.Player, buildingId, LocaleAdapter.CurrentLocale == UiLocale.Ro);
        }

        /// <summary>"Requires X, Y" in the given language; empty when there are no names.</summary>
        public static string RequiresLine(string names, UiLocale? locale = null)
        {
            return string.IsNullOrEmpty(names) ? string.Empty : LocaleBindings.Format("requires", locale, names);
        }

        private static string Names(IReadOnlyList<string> buildingIds)
        {
            if (buildingIds == null || buildingIds.Count == 0)
            {
                return string.Empty;
            }
            var names = new string[buildingIds.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = BuildingName(buildingIds[i]);
            }
            return string.Join(", ", names);
        }
    }
}
