/*
 * Defines the immutable building records and the roster of them. The roster is built once into a
 * private dictionary keyed by exact id and is read only through TryGet. CanProduce lists mix
 * kinds: the Construction Yard lists building ids from this roster, while Barracks, War Factory
 * and Airfield list unit ids from UnitDefinitions. Prerequisites defaults to an empty array, but
 * CanProduce has no default and stays null on every entry that does not set it, such as the Power
 * Plant or the Derrick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrystalCommand.Definitions
{
    /// <summary>One building.</summary>
    public sealed class BuildingDefinition
    {
        /// <summary>
        /// Key of the roster dictionary, compared ordinally, so "powerPlant" or "Power Plant" finds
        /// nothing and only "PowerPlant" matches.
        /// </summary>
        public string Id { get; init; }
        public string DisplayName { get; init; }
        /// <summary>
        /// Romanian name, returned by FactionCatalog.DisplayName when it is asked for Romanian.
        /// </summary>
        public string DisplayNameRo { get; init; }
        /// <summary>Buildings the owner must hold before it can be built.</summary>
        public IReadOnlyList<string> Prerequisites { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Credits to build. The neutral Derrick is the one entry with a Cost and BuildTime of 0,
        /// and the only one with NeutralIncome set (120).
        /// </summary>
        public double Cost { get; init; }
        /// <summary>Seconds to build.</summary>
        public double BuildTime { get; init; }
        public double Hp { get; init; }
        public double EnergyProduction { get; init; }
        /// <summary>
        /// Like EnergyProduction, this stays at 0 where an entry does not set it. Only the
        /// Construction Yard and Power Plant produce, and every other player building except the
        /// Derrick consumes.
        /// </summary>
        public double EnergyConsumption { get; init; }
        /// <summary>Grid cells it covers.</summary>
        public int FootprintX { get; init; } = 2;
        /// <summary>
        /// Together with FootprintX, gives 2 by 2 cells to any entry that sets neither. The yard,
        /// Refinery, War Factory and Airfield set 3 by 3, and the Guard Tower 1 by 1.
        /// </summary>
        public int FootprintZ { get; init; } = 2;
        /// <summary>What it trains or builds, in menu order.</summary>
        public IReadOnlyList<string> CanProduce { get; init; }
        /// <summary>Credits per minute paid to whoever holds it; set only on neutral income buildings.</summary>
        public double? NeutralIncome { get; init; }
    }

    /// <summary>The building roster, by id.</summary>
    public static class BuildingDefinitions
    {
        /// <summary>
        /// ToDictionary throws on a repeated Id, and this runs in the static initializer, so a
        /// duplicate makes every use of the class fail with a type initialization error.
        /// </summary>
        private static readonly Dictionary<string, BuildingDefinition> ById = new[]
        {
            new BuildingDefinition { Id = "ConstructionYard", DisplayName = "Construction Yard", DisplayNameRo = "Șantier de construcții",
                Cost = 2500, BuildTime = 30, Hp = 2000, EnergyProduction = 10, FootprintX = 3, FootprintZ = 3,
                CanProduce = new[] { "PowerPlant", "Refinery", "Barracks", "WarFactory", "CommunicationsCenter", "Airfield", "GuardTower" } },
            new BuildingDefinition { Id = "PowerPlant", DisplayName = "Power Plant", DisplayNameRo = "Centrală electrică",
                Cost = 300, BuildTime = 8, Hp = 600, EnergyProduction = 100 },
            new BuildingDefinition { Id = "Refinery", DisplayName = "Refinery", DisplayNameRo = "Rafinărie",
                Prerequisites = new[] { "PowerPlant" },
                Cost = 1500, BuildTime = 20, Hp = 1200, EnergyConsumption = 30, FootprintX = 3, FootprintZ = 3 },
            new BuildingDefinition { Id = "Barracks", DisplayName = "Barracks", DisplayNameRo = "Cazarmă",
                Prerequisites = new[] { "PowerPlant" },
                Cost = 400, BuildTime = 10, Hp = 800, EnergyConsumption = 20,
                CanProduce = new[] { "Rifleman", "RocketSoldier", "Engineer" } },
            new BuildingDefinition { Id = "WarFactory", DisplayName = "War Factory", DisplayNameRo = "Fabrică de armament",
                Prerequisites = new[] { "Refinery" },
                Cost = 2000, BuildTime = 25, Hp = 1500, EnergyConsumption = 40, FootprintX = 3, FootprintZ = 3,
                CanProduce = new[] { "APC", "SupplyTruck", "LightTank", "HeavyTank", "MCV" } },
            new BuildingDefinition { Id = "CommunicationsCenter", DisplayName = "Communications Center", DisplayNameRo = "Centru de comunicații",
                Prerequisites = new[] { "Refinery" },
                Cost = 1000, BuildTime = 15, Hp = 1000, EnergyConsumption = 40 },
            new BuildingDefinition { Id = "Airfield", DisplayName = "Airfield", DisplayNameRo = "Aerodrom",
                Prerequisites = new[] { "CommunicationsCenter" },
                Cost = 1800, BuildTime = 22, Hp = 1200, EnergyConsumption = 50, FootprintX = 3, FootprintZ = 3,
                CanProduce = new[] { "Gunship", "ScoutDrone" } },
            new BuildingDefinition { Id = "GuardTower", DisplayName = "Guard Tower", DisplayNameRo = "Turn de pază",
                Prerequisites = new[] { "Barracks" },
                Cost = 500, BuildTime = 10, Hp = 700, EnergyConsumption = 10, FootprintX = 1, FootprintZ = 1 },
            new BuildingDefinition { Id = "Derrick", DisplayName = "Oil Derrick", DisplayNameRo = "Sondă de petrol",
                Cost = 0, BuildTime = 0, Hp = 500, NeutralIncome = 120 },
        }.ToDictionary(d => d.Id, StringComparer.Ordinal);

        /// <summary>
        /// Returns false for a null id before the lookup, because Dictionary.TryGetValue throws on
        /// a null key. definition is set to null first so the short-circuit path still assigns the
        /// out parameter.
        /// </summary>
        public static bool TryGet(string id, out BuildingDefinition definition)
        {
            definition = null;
            return id != null && ById.TryGetValue(id, out definition);
        }
    }
}
