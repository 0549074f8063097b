using CrystalCommand.Definitions;

namespace CrystalCommand.Core
{
    /// <summary>Names of the sides and their rosters. Both sides field the same roster; the Syndicate
    /// only differs in its name. Lives beside the definitions it reads.</summary>
    public static class FactionCatalog
    {
        public static string FactionName(Faction faction, bool romanian)
        {
            if (faction == Faction.Syndicate) return romanian ? "Sindicatul" : "Syndicate";
            return romanian ? "Sovieticii" : "Soviets";
        }

        /// <summary>Display name of a unit or building in the language asked for; the id itself when unknown.</summary>
        public static string DisplayName(Faction faction, string definitionId, bool romanian)
        {
            if (TryUnit(faction, definitionId, out UnitDefinition unit))
                return romanian ? unit.DisplayNameRo : unit.DisplayName;
            if (TryBuilding(faction, definitionId, out BuildingDefinition building))
                return romanian ? building.DisplayNameRo : building.DisplayName;
            return definitionId ?? string.Empty;
        }

        public static bool TryUnit(Faction faction, string definitionId, out UnitDefinition definition)
            => UnitDefinitions.TryGet(definitionId, out definition);

        public static bool TryBuilding(Faction faction, string definitionId, out BuildingDefinition definition)
            => BuildingDefinitions.TryGet(definitionId, out definition);
    }
}
