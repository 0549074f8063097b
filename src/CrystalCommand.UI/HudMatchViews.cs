/*
 * Adapts a running match, fetched anew through a delegate on each read of M, to the HUD's view
 * interfaces: the local owner's economy, a producer's queue and train menu, the build menu, the
 * selected own building, unit ability and transport data, the versus result, the visible entities
 * for input, and the pointer-over-UI check. FillTrainMenu stores ActiveBuildingId, which
 * QueueItems then reads, so the queue follows the producer chosen by the latest fill. Selection
 * comes from the shared SelectionState, and SelectedOwn narrows it to local-owner entities.
 * HudTopDownCamera maps between world and screen at a fixed scale around a centre point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrystalCommand.Core;
using CrystalCommand.Definitions;
using CrystalCommand.Input;
using CrystalCommand.Match;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CrystalCommand.UI
{
    /// <summary>The view interfaces the HUD start fills from the running match (UiViewModels: "development hosts
    /// provide implementations"): economy, production queue, build menu, selection host, result, visible entities, UI capture.</summary>
    public sealed class HudMatchViews : IHudEconomyView, IHudProductionView, IHudBuildMenuView, IHudSelectionHostView, IMatchResultView,
        IVisibleEntityProvider, IUiCapture
    {
        /// <summary>
        /// Invoked on every read of M, so a restarted or replaced match is seen without rebuilding
        /// these views; members that use ?. or check M give empty or default values when it returns
        /// null.
        /// </summary>
        private readonly Func<LocalMatch> _match;
        private readonly SelectionState _selection;

        public HudMatchViews(Func<LocalMatch> match, SelectionState selection)
        {
            _match = match;
            _selection = selection;
        }

        public HudTopDownCamera Camera { get; } = new HudTopDownCamera();
        /// <summary>Whether the local player hosts the match (only the host restarts it).</summary>
        public bool IsHost { get; set; } = true;
        private LocalMatch M => _match();

        public bool IsAvailable => M != null;

        // Economy of the local player, read live (the panels pace their own refresh).
        public double Credits => M.Player(LocalMatch.LocalOwner).Credits;
        public double MaxStorage => M.MaxStorage(LocalMatch.LocalOwner);
        public double EnergyProduced => M.EnergyProduced(LocalMatch.LocalOwner);
        public double EnergyConsumed => M.EnergyConsumed(LocalMatch.LocalOwner);

        // Production queue of the producer the open tab shows.
        public long ActiveBuildingId { get; private set; }
        /// <summary>
        /// Items are numbered from 1 in queue order, so the first entry has QueueIndex 1. Every
        /// item gets the same blocked flag, the local owner's low-power state.
        /// </summary>
        public IReadOnlyList<IHudProductionItem> QueueItems => (M?.Get(ActiveBuildingId)?.Queue ?? new List<QueueItem>())
            .Select((q, i) => (IHudProductionItem)new Item(q, i + 1, M.LowPower(LocalMatch.LocalOwner))).ToList();

        /// <summary>Points the train menu and the queue at the own producer of this tab: the selected one, else the first.</summary>
        public void FillTrainMenu(SnapshotTrainMenuView train, HudSidebarTab tab)
        {
            // The producer definition id belonging to the open tab.
            string producer = HudProductionTabs.ProducerFor(tab);
            MatchEntity selected = SelectedOwn();
            // A selected own producer of this kind wins if it is built. Otherwise the first built
            // one of the local owner is used, in entity order. Example: with two barracks and the
            // second selected, the second is used; with a war factory selected on the barracks
            // tab, the first barracks is used.
            MatchEntity building = selected != null && selected.DefinitionId == producer && selected.Built ? selected
                : M.Entities.FirstOrDefault(e => e.Owner == LocalMatch.LocalOwner && e.DefinitionId == producer && e.Built);
            // QueueItems reads this value, so FillTrainMenu must run for a tab before its queue is
            // read; it is 0 when the tab has no producer.
            ActiveBuildingId = building?.Id ?? 0L;
            train.IsAvailable = building != null;
            train.ActiveBuildingId = ActiveBuildingId;
            // Null when there is no producer or its definition is unknown. Otherwise each
            // producible id gets an entry coloured by its TrainState.
            train.TrainEntries = building != null && BuildingDefinitions.TryGet(producer, out BuildingDefinition def)
                ? def.CanProduce.Select(id => Entry(id, M.TrainState(LocalMatch.LocalOwner, id))).ToList() : null;
        }

        // Build menu: what the own construction yard builds.
        public IReadOnlyList<IHudBuildEntry> Entries => BuildingDefinitions.TryGet("ConstructionYard", out BuildingDefinition yard)
            ? yard.CanProduce.Select(id => Entry(id, M.BuildState(LocalMatch.LocalOwner, id))).ToList() : null;

        private static IHudBuildEntry Entry(string id, SafeRefusal state)
        {
            // Only None and InsufficientCredits get their own look. Every other refusal, such as a
            // limit, a finished match or a missing prerequisite, shows as Locked.
            BuildAvailabilityState look = state == SafeRefusal.None ? BuildAvailabilityState.Available
                : state == SafeRefusal.InsufficientCredits ? BuildAvailabilityState.Unaffordable : BuildAvailabilityState.Locked;
            // Names use the Romanian table only when the UI locale is Ro.
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            // Unit ids are tried first, and unit entries carry no power figure.
            if (UnitDefinitions.TryGet(id, out UnitDefinition u))
                return new HudBuildEntry(id, FactionCatalog.DisplayName(Faction.Player, id, ro), u.Cost, look, u.BuildTime);
            // An id that is neither a unit nor a building still gets an entry, with cost 0 and
            // build time 0.
            BuildingDefinitions.TryGet(id, out BuildingDefinition b);
            return new HudBuildEntry(id, FactionCatalog.DisplayName(Faction.Player, id, ro), b?.Cost ?? 0, look, b?.BuildTime ?? 0, HudBuildEntry.PowerOf(b));
        }

        public MatchEntity SelectedOwn()
        {
            // Only the Id of the selected key is used for the lookup. The result is null when
            // nothing is selected, there is no match, the entity is gone or it belongs to another
            // owner.
            MatchEntity e = _selection.SelectedBuilding.HasValue ? M?.Get(_selection.SelectedBuilding.Value.Id) : null;
            return e != null && e.Owner == LocalMatch.LocalOwner ? e : null;
        }

        public HudSelectedBuildingView SelectedOwnBuilding()
        {
            MatchEntity e = SelectedOwn();
            // The final flag is true while a repair runs, so it can be stopped, or while Hp is
            // below MaxHp.
            return e == null ? null : new HudSelectedBuildingView(M.Key(e), e.DefinitionId,
                FactionCatalog.DisplayName(Faction.Player, e.DefinitionId, LocaleAdapter.CurrentLocale == UiLocale.Ro), e.Built, e.Repairing,
                e.HealthFraction, M.SellRefund(e), M.RepairCost(e), e.Repairing || e.Hp < e.MaxHp);
        }

        // Selection host.
        public bool TryGetLocalOwner(out long owner)
        {
            // The owner is always the fixed local owner; the return value only tells whether a
            // match exists.
            owner = LocalMatch.LocalOwner;
            return M != null;
        }

        public bool TryGetUnitAbility(EntityKey unit, out UnitAbilitySnapshot ability)
        {
            MatchEntity e = M?.Get(unit.Id);
            // A snapshot is made only for a unit whose definition has an Ability; otherwise
            // ability is null and false is returned.
            ability = e != null && UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition d) && d.Ability != null
                ? new UnitAbilitySnapshot { ActiveUntil = e.AbilityUntil, ReadyAt = e.AbilityReadyAt } : null;
            return ability != null;
        }

        public bool TryGetTransport(EntityKey transport, out TransportSnapshot snapshot)
        {
            MatchEntity e = M?.Get(transport.Id);
            // IsTransport is nullable, and only true counts. Passengers get keys built from this
            // match's MatchUid, and a null Capacity becomes 0.
            snapshot = e != null && UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition d) && d.IsTransport == true
                ? new TransportSnapshot { Passengers = e.Passengers.Select(id => new EntityKey(M.MatchUid, id)).ToList(), Capacity = d.Capacity ?? 0 } : null;
            return snapshot != null;
        }

        // Match result (versus matches; blitz has its own card).
        public MatchOutcome Outcome => M == null || M.Outcome == null || (M.Kind != MatchKind.Pvp && M.Kind != MatchKind.Coop) ? MatchOutcome.None
            : M.Outcome == "victory" ? MatchOutcome.Victory : M.Outcome == "defeat" ? MatchOutcome.Defeat : MatchOutcome.Draw;
        public bool CanRestart => true;
        public string Reason => M?.Reason;
        public int WinnerTeam => M?.WinnerTeam ?? 0;

        // Input side.
        public IEnumerable<IVisibleEntityView> GetVisibleEntities()
            => M == null ? Enumerable.Empty<IVisibleEntityView>() : M.Project(LocalMatch.LocalTeam).Entities.Select(e => (IVisibleEntityView)new Visible(e));

        /// <summary>
        /// Uses the current EventSystem's pointer rather than the given position, and gives false
        /// when no EventSystem exists.
        /// </summary>
        public bool IsPointerOverUi(Vector2 screenPosition) => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        /// <summary>
        /// Values are copied at construction, so a QueueItems list is a snapshot and Progress is
        /// narrowed to float.
        /// </summary>
        private sealed class Item : IHudProductionItem
        {
            public Item(QueueItem q, int index, bool lowPower)
            {
                UnitId = q.UnitId;
                DisplayName = FactionCatalog.DisplayName(Faction.Player, q.UnitId, LocaleAdapter.CurrentLocale == UiLocale.Ro);
                Progress = (float)q.Progress;
                IsBlocked = lowPower;
                QueueIndex = index;
            }

            public string UnitId { get; }
            public string DisplayName { get; }
            public float Progress { get; }
            public bool IsBlocked { get; }
            public int QueueIndex { get; }
        }

        private sealed class Visible : IVisibleEntityView
        {
            private readonly ViewEntityDto _dto;
            public Visible(ViewEntityDto dto) => _dto = dto;
            public EntityKey Key => _dto.Key;
            public long Owner => _dto.Owner;
            public int Team => _dto.Team;
            public EntityKind Kind => _dto.Kind;
            public string DefinitionId => _dto.DefinitionId;
            public WorldPosition Position => _dto.Position;
            /// <summary>
            /// Garrisoned entities count as not alive, so input ignores units inside transports.
            /// </summary>
            public bool IsAlive => _dto.IsAlive && !_dto.IsGarrisoned;
        }
    }

    /// <summary>The strategy camera seen from above: the screen centre looks at (X, Z), <see cref="PixelsPerUnit"/> pixels per world unit.</summary>
    public sealed class HudTopDownCamera : IRtsCamera
    {
        public const float PixelsPerUnit = 2f;
        public double X { get; private set; }
        public double Z { get; private set; }

        public void CenterOn(WorldPosition p)
        {
            // A non-finite position is ignored and the old centre is kept.
            if (!p.IsFinite) return;
            X = p.X;
            Z = p.Z;
        }

        public bool TryWorldToScreen(WorldPosition world, out Vector2 screen)
        {
            // Example: centre (100, 100) on a 1920x1080 screen, world (150, 0, 80) gives x =
            // 50*2+960 = 1060 and y = -20*2+540 = 500. The screen value is set even when false is
            // returned; true needs a finite point inside the screen, edges included.
            screen = new Vector2((float)(world.X - X) * PixelsPerUnit + Screen.width / 2f, (float)(world.Z - Z) * PixelsPerUnit + Screen.height / 2f);
            return world.IsFinite && screen.x >= 0 && screen.y >= 0 && screen.x <= Screen.width && screen.y <= Screen.height;
        }

        public bool TryScreenToGround(Vector2 screen, out WorldPosition ground)
        {
            // This inverts the forward mapping: (1060, 500) gives X = 100+100/2 = 150 and Z =
            // 100-40/2 = 80. Y is always 0, and the result is true for any screen point.
            ground = new WorldPosition(X + (screen.x - Screen.width / 2f) / PixelsPerUnit, 0, Z + (screen.y - Screen.height / 2f) / PixelsPerUnit);
            return true;
        }
    }
}
