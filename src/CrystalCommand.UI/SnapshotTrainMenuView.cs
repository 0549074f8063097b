/*
 * Mutable data holders for the train menu: HudBuildEntry carries one entry's id, name, cost,
 * state, build time and power, and SnapshotTrainMenuView groups entries under an active building
 * id for HudPresenter to read.
 */
using System.Collections.Generic;
using CrystalCommand.Core;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Simple DTO representing a single train menu entry.
    /// </summary>
    public sealed class HudBuildEntry : IHudBuildEntry
    {
        public string DefinitionId { get; set; }

        public string DisplayName { get; set; }

        public double Cost { get; set; }

        public BuildAvailabilityState State { get; set; }

        public double BuildTime { get; set; }

        public double Power { get; set; }

        public HudBuildEntry(string definitionId = "", string displayName = "", double cost = 0, BuildAvailabilityState state = BuildAvailabilityState.Available, double buildTime = 0, double power = 0)
        {
            DefinitionId = definitionId;
            DisplayName = displayName;
            Cost = cost;
            State = state;
            BuildTime = buildTime;
            Power = power;
        }

        public static double PowerOf(BuildingDefinition def)
        {
            // The subtraction binds tighter than ??, so this returns production minus consumption,
            // or 0 when def is null; for example, 20 produced and 5 consumed gives 15.
            return def?.EnergyProduction - def?.EnergyConsumption ?? 0;
        }
    }

    /// <summary>
    /// Headless view representing the train menu state.
    /// </summary>
    public sealed class SnapshotTrainMenuView : IHudTrainMenuView
    {
        public bool IsAvailable { get; set; }

        public long ActiveBuildingId { get; set; }

        public IReadOnlyList<IHudBuildEntry> TrainEntries { get; set; }

        /// <summary>
        /// With all defaults the view is unavailable and has null entries, so ComputeTrainSignature
        /// returns an empty string for it.
        /// </summary>
        public SnapshotTrainMenuView(bool isAvailable = false, long activeBuildingId = 0, IReadOnlyList<IHudBuildEntry> trainEntries = null)
        {
            IsAvailable = isAvailable;
            ActiveBuildingId = activeBuildingId;
            TrainEntries = trainEntries;
        }
    }
}
