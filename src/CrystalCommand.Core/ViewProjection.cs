using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CrystalCommand.Core
{
    /// <summary>What one viewer sees of the match at one server tick; filled by whoever runs the match.</summary>
    public sealed class ViewProjection
    {
        public ReadOnlyCollection<ViewEntityDto> Entities { get; set; }
        /// <summary>Server time in seconds.</summary>
        public double ServerTime { get; set; }
        /// <summary>Own engineers whose reclaim order is armed.</summary>
        public IReadOnlyList<EntityKey> OwnReclaimArmed { get; set; }
        public IReadOnlyList<ViewSupplyTruckDto> SupplyTrucks { get; set; }
        public StormSnapshot Storm { get; set; }
        public int ViewerTeam { get; set; }
        /// <summary>Tick stamp of this projection.</summary>
        public long Stamp { get; set; }
        public IReadOnlyList<BridgeSnapshot> Bridges { get; set; }
        public IReadOnlyList<ControlPointSnapshot> ControlPoints { get; set; }
    }

    public sealed class ViewEntityDto
    {
        public EntityKey Key { get; set; }
        /// <summary>Owning player; 0 is neutral.</summary>
        public long Owner { get; set; }
        /// <summary>Owner's team; 0 or less is neutral.</summary>
        public int Team { get; set; }
        public EntityKind Kind { get; set; }
        public string DefinitionId { get; set; }
        public Faction Faction { get; set; }
        public bool IsGarrisoned { get; set; }
        /// <summary>Veterancy rank, 0 to 2.</summary>
        public int Rank { get; set; }
        public double HealthFraction { get; set; }
        public WorldPosition Position { get; set; }
        public bool IsBuilt { get; set; }
        public bool IsAlive { get; set; }
    }

    public sealed class ViewSupplyTruckDto
    {
        public EntityKey Truck { get; set; }
        public bool IsOwn { get; set; }
        public SupplyDeployState State { get; set; }
        /// <summary>Supply pool left, 0..1.</summary>
        public double PoolFraction { get; set; }
        /// <summary>Decoys on board.</summary>
        public int Cargo { get; set; }
        public int CargoSlots { get; set; }
        /// <summary>Server time the decoy being charged is done; null when none charges.</summary>
        public double? ChargeEndsAt { get; set; }
    }

    public sealed class StormSnapshot
    {
        public bool Active { get; set; }
    }

    public sealed class BridgeSnapshot
    {
        public WorldPosition Center { get; set; }
        public double SizeX { get; set; }
        public double SizeZ { get; set; }
        public bool Destroyed { get; set; }
    }

    public sealed class ControlPointSnapshot
    {
        public WorldPosition Center { get; set; }
        /// <summary>Holding team; 0 or less when nobody holds it.</summary>
        public int OwnerTeam { get; set; }
        public bool Contested { get; set; }
    }

    public sealed class UnitAbilitySnapshot
    {
        /// <summary>Server time the running ability ends.</summary>
        public double ActiveUntil { get; set; }
        /// <summary>Server time the ability can be used again.</summary>
        public double ReadyAt { get; set; }
    }

    public sealed class TransportSnapshot
    {
        public IReadOnlyList<EntityKey> Passengers { get; set; }
        public int Capacity { get; set; }
    }

    public sealed class PlayerEconomySnapshot
    {
        public double Credits { get; set; }
        public double MaxStorage { get; set; }
        public double EnergyProduced { get; set; }
        public double EnergyConsumed { get; set; }
    }

    public sealed class TrainingSnapshot
    {
        public bool Valid { get; set; }
        public bool HasScenario { get; set; }
        public string RunId { get; set; }
        public int Attempt { get; set; }
        /// <summary>Current step, 1 to <see cref="StepCount"/>.</summary>
        public int CurrentStep { get; set; }
        /// <summary>Step 2 has reached its target and now asks for the attack.</summary>
        public bool NeedAttack { get; set; }
        public bool Completed { get; set; }
        public bool Retrying { get; set; }
        public bool ResetFailed { get; set; }
        public bool HasPendingReset { get; set; }

        /// <summary>Steps of the training scenario (texts training_step1.. in the locale definitions).</summary>
        public const int StepCount = 5;
    }
}
