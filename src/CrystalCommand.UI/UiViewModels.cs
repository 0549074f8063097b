/*
 * Read-only interfaces through which HUD panels read economy figures, selection details,
 * production queues, build and train menus and refusals, without holding the match itself. Members
 * that return a bool with out values follow the Try pattern, and several views report IsAvailable
 * so a panel can tell data is absent.
 */
using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>Thin read-only view adapters; development hosts provide implementations.</summary>
    public interface IHudEconomyView
    {
        bool IsAvailable { get; }
        double Credits { get; }
        double MaxStorage { get; }
        double EnergyProduced { get; }
        double EnergyConsumed { get; }
    }

    public interface IHudSelectionHostView
    {
        /// <summary>
        /// False when there is no local owner; the out value is then not meaningful.
        /// </summary>
        bool TryGetLocalOwner(out long owner);
        bool TryGetUnitAbility(EntityKey unit, out UnitAbilitySnapshot ability);
        bool TryGetTransport(EntityKey transport, out TransportSnapshot snapshot);
    }

    public interface IHudProductionItem
    {
        string UnitId { get; }
        string DisplayName { get; }
        float Progress { get; }
        bool IsBlocked { get; }
        /// <summary>
        /// The position passed back when the player cancels this queued item.
        /// </summary>
        int QueueIndex { get; }
    }

    public interface IHudProductionView
    {
        bool IsAvailable { get; }
        long ActiveBuildingId { get; }
        IReadOnlyList<IHudProductionItem> QueueItems { get; }
    }

    /// <summary>
    /// Per-entry state of a build or train menu entry: available, locked, or not affordable.
    /// </summary>
    public enum BuildAvailabilityState { Available, Locked, Unaffordable }

    public interface IHudBuildEntry
    {
        string DefinitionId { get; }
        string DisplayName { get; }
        double Cost { get; }
        BuildAvailabilityState State { get; }
        double BuildTime { get; }
        double Power { get; }
    }

    public interface IHudBuildMenuView
    {
        bool IsAvailable { get; }
        IReadOnlyList<IHudBuildEntry> Entries { get; }
    }

    public interface IHudTrainMenuView
    {
        bool IsAvailable { get; }
        long ActiveBuildingId { get; }
        IReadOnlyList<IHudBuildEntry> TrainEntries { get; }
    }

    public interface IHudRefusalFeed
    {
        /// <summary>
        /// True when a refusal is reported, with the kind of command it refers to.
        /// </summary>
        bool TryPollRefusal(out SafeRefusal refusal, out CommandKind commandKind);
    }
}
