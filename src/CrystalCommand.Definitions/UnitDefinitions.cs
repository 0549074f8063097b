/*
 * Defines the immutable unit records and the roster of them, built once into a private ordinal
 * dictionary and read through TryGet. Producer names a building id from BuildingDefinitions, and
 * Prerequisites lists further building ids. The Heavy Tank, for example, needs a War Factory to
 * train it plus a Communications Center. The decoy has no producer. Ability, IsTransport and
 * Capacity stay null on every entry that does not set them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrystalCommand.Core;

namespace CrystalCommand.Definitions
{
    /// <summary>The timed ability of a unit.</summary>
    public sealed class UnitAbilityDefinition
    {
        /// <summary>
        /// The record carries only the ability kind. In the roster the Rifleman gets Sprint, while
        /// the APC and Light Tank get Turbo.
        /// </summary>
        public UnitAbilityKind Name { get; init; }
    }

    /// <summary>One trainable unit.</summary>
    public sealed class UnitDefinition
    {
        /// <summary>
        /// Roster key, matched ordinally. The decoy's key is taken from SupplyConfig.DecoyId
        /// instead of a literal, so it follows that constant.
        /// </summary>
        public string Id { get; init; }
        public string DisplayName { get; init; }
        public string DisplayNameRo { get; init; }
        /// <summary>The building that trains it; null for units only made in the field (decoys).</summary>
        public string Producer { get; init; }
        /// <summary>Buildings the owner must hold, besides the producer, before it can be trained.</summary>
        public IReadOnlyList<string> Prerequisites { get; init; } = Array.Empty<string>();
        public double Cost { get; init; }
        /// <summary>Seconds to train.</summary>
        public double BuildTime { get; init; }
        /// <summary>
        /// A Damage of 0 appears on the Engineer, Supply Truck, MCV, Scout Drone and decoy.
        /// </summary>
        public double Damage { get; init; }
        public double Range { get; init; }
        public double Speed { get; init; }
        /// <summary>
        /// Null on every unit except the Rifleman, APC and Light Tank.
        /// </summary>
        public UnitAbilityDefinition Ability { get; init; }
        /// <summary>
        /// Nullable rather than false: only the APC sets it, to true, with a Capacity of 5, and
        /// every other entry leaves both null.
        /// </summary>
        public bool? IsTransport { get; init; }
        /// <summary>Passenger seats of a transport.</summary>
        public int? Capacity { get; init; }
    }

    /// <summary>The unit roster, by id.</summary>
    public static class UnitDefinitions
    {
        /// <summary>
        /// A repeated Id makes ToDictionary throw inside the static initializer, which breaks every
        /// later use of the class, including lookups through FactionCatalog.
        /// </summary>
        private static readonly Dictionary<string, UnitDefinition> ById = new[]
        {
            new UnitDefinition { Id = "Rifleman", DisplayName = "Rifleman", DisplayNameRo = "Pușcaș", Producer = "Barracks",
                Cost = 100, BuildTime = 5, Damage = 12, Range = 18, Speed = 5,
                Ability = new UnitAbilityDefinition { Name = UnitAbilityKind.Sprint } },
            new UnitDefinition { Id = "RocketSoldier", DisplayName = "Rocket Soldier", DisplayNameRo = "Soldat cu rachete", Producer = "Barracks",
                Cost = 300, BuildTime = 7, Damage = 35, Range = 24, Speed = 4 },
            new UnitDefinition { Id = "Engineer", DisplayName = "Engineer", DisplayNameRo = "Inginer", Producer = "Barracks",
                Cost = 500, BuildTime = 10, Damage = 0, Range = 2, Speed = 5 },
            new UnitDefinition { Id = "APC", DisplayName = "APC", DisplayNameRo = "Transportor blindat", Producer = "WarFactory",
                Cost = 600, BuildTime = 12, Damage = 15, Range = 18, Speed = 9, IsTransport = true, Capacity = 5,
                Ability = new UnitAbilityDefinition { Name = UnitAbilityKind.Turbo } },
            new UnitDefinition { Id = "SupplyTruck", DisplayName = "Supply Truck", DisplayNameRo = "Camion de aprovizionare", Producer = "WarFactory",
                Cost = 800, BuildTime = 14, Damage = 0, Range = 0, Speed = 7 },
            new UnitDefinition { Id = "LightTank", DisplayName = "Light Tank", DisplayNameRo = "Tanc ușor", Producer = "WarFactory",
                Cost = 700, BuildTime = 12, Damage = 30, Range = 22, Speed = 8,
                Ability = new UnitAbilityDefinition { Name = UnitAbilityKind.Turbo } },
            new UnitDefinition { Id = "HeavyTank", DisplayName = "Heavy Tank", DisplayNameRo = "Tanc greu", Producer = "WarFactory",
                Prerequisites = new[] { "CommunicationsCenter" },
                Cost = 1200, BuildTime = 20, Damage = 60, Range = 26, Speed = 5 },
            new UnitDefinition { Id = "MCV", DisplayName = "MCV", DisplayNameRo = "Vehicul de construcție", Producer = "WarFactory",
                Prerequisites = new[] { "CommunicationsCenter" },
                Cost = 2500, BuildTime = 30, Damage = 0, Range = 0, Speed = 4 },
            new UnitDefinition { Id = "Gunship", DisplayName = "Gunship", DisplayNameRo = "Elicopter de atac", Producer = "Airfield",
                Cost = 1500, BuildTime = 18, Damage = 45, Range = 28, Speed = 14 },
            new UnitDefinition { Id = "ScoutDrone", DisplayName = "Scout Drone", DisplayNameRo = "Dronă de recunoaștere", Producer = "Airfield",
                Cost = 400, BuildTime = 8, Damage = 0, Range = 0, Speed = 18 },
            new UnitDefinition { Id = SupplyConfig.DecoyId, DisplayName = "Decoy", DisplayNameRo = "Momeală", Producer = null,
                Cost = 75, BuildTime = 4, Damage = 0, Range = 0, Speed = 5 },
        }.ToDictionary(d => d.Id, StringComparer.Ordinal);

        /// <summary>
        /// Null ids return false before the dictionary is asked, because TryGetValue throws on a
        /// null key. The out parameter is cleared first so that path assigns it too.
        /// </summary>
        public static bool TryGet(string id, out UnitDefinition definition)
        {
            definition = null;
            return id != null && ById.TryGetValue(id, out definition);
        }
    }
}
