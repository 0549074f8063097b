// Stand-in for the Crystal Command match server: the game's simulation runs on its server, which is not rebuilt
// here. This is a plain in-memory match: it keeps one match's state (players with credits, buildings and units with
// positions, owners and teams, production queues that advance with time, unit orders) and applies the commands the
// HUD sends (train, cancel, build and place, sell, repair, unit commands, sandbox tools, training steps). Every view
// it hands out (ViewProjection, PlayerEconomySnapshot, TrainingSnapshot ...) is computed from that state.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CrystalCommand.Contracts;
using CrystalCommand.Core;
using CrystalCommand.Definitions;

namespace CrystalCommand.Match
{
    public sealed class MatchPlayer
    {
        public long Owner;
        public int Team;
        public string Name;
        public Faction Faction;
        public double Credits;
        public int Kills;
        public int Losses;
    }

    public sealed class QueueItem
    {
        public string UnitId;
        public double Paid;
        public double Progress;
    }

    public sealed class MatchEntity
    {
        public long Id;
        public long Owner;
        public int Team;
        public EntityKind Kind;
        public string DefinitionId;
        public double X, Z, Hp, MaxHp;
        public bool Built = true;
        public double BuildProgress = 1;
        public bool Repairing;
        public double? MoveX, MoveZ;
        public long TargetId;
        public UnitStance Stance;
        public double AbilityUntil, AbilityReadyAt;
        public List<QueueItem> Queue = new List<QueueItem>();
        public List<long> Passengers = new List<long>();
        public long CarrierId;
        public SupplyDeployState Deploy;
        public int Decoys;
        public double Pool = 1;
        public double? ChargeEndsAt;
        public bool ReclaimArmed;

        public double HealthFraction => MaxHp > 0 ? Math.Max(0, Hp / MaxHp) : 0;

        public MatchEntity Clone()
        {
            var c = (MatchEntity)MemberwiseClone();
            c.Queue = Queue.Select(q => new QueueItem { UnitId = q.UnitId, Paid = q.Paid, Progress = q.Progress }).ToList();
            c.Passengers = new List<long>(Passengers);
            return c;
        }
    }

    public sealed class LocalMatch
    {
        public const long LocalOwner = 1, EnemyOwner = 2, AllyOwner = 3;
        public const int LocalTeam = 1;
        public const double Sight = 90, BlitzSeconds = 600, StormEvery = 240, StormLength = 60, IncomePerRefinery = 5;
        public const double TowerDamage = 5, TowerRange = 24, DecoyChargeSeconds = 4;
        public const int QueueLimit = 5, UnitLimit = 60, BuildingLimit = 30, DecoySlots = 3;

        private readonly List<MatchEntity> entities = new List<MatchEntity>();
        private readonly Dictionary<long, MatchPlayer> players = new Dictionary<long, MatchPlayer>();
        private readonly Dictionary<string, double> lastCue = new Dictionary<string, double>();
        private readonly IReadOnlyList<(string Name, int Team)> roster;
        private List<MatchEntity> checkpoint;
        private double checkpointCredits;
        private long nextId;
        private ViewProjection projection;
        private int trainedInStep;
        private bool movedInStep;

        /// <param name="roster">A private room's players (name, team), the local player first; none: the stand-in's own.</param>
        public LocalMatch(MatchKind kind, long matchUid = 1, IReadOnlyList<(string Name, int Team)> roster = null)
        {
            Kind = kind;
            MatchUid = matchUid;
            this.roster = roster;
            Start();
        }

        public MatchKind Kind { get; }
        public long MatchUid { get; }
        public double ServerTime { get; private set; }
        public long Stamp { get; private set; }
        public SandboxOptionsDefinition Options { get; private set; } = new SandboxOptionsDefinition(false, false, false, false);
        /// <summary>"victory", "defeat" or "draw" for the local player once the match is over; null while it runs.</summary>
        public string Outcome { get; private set; }
        /// <summary>Why it ended: a <see cref="MatchEndReasons"/> key.</summary>
        public string Reason { get; private set; }
        public int WinnerTeam { get; private set; }
        public bool StormActive => ServerTime % StormEvery >= StormEvery - StormLength;
        public double BlitzRemaining => Math.Max(0, BlitzSeconds - ServerTime);
        public IReadOnlyList<MatchEntity> Entities => entities;
        public IEnumerable<MatchPlayer> Players => players.Values;
        public int TrainingStep { get; private set; } = 1;
        public int Attempt { get; private set; } = 1;
        public bool TrainingCompleted { get; private set; }
        /// <summary>Alerts for the local player (cue id and place), oldest first.</summary>
        public Queue<(string Cue, WorldPosition At)> Alerts { get; } = new Queue<(string, WorldPosition)>();
        public MapBlueprint Blueprint { get; } = new MapBlueprint
        {
            BlueprintHash = "standin-768", Biome = "temperate", MapWidth = 768, MapHeight = 768, GridWidth = 96, GridHeight = 96,
            BaseSites = new[] { new BaseSite { Position = new WorldPosition(160, 0, 160), ApronSize = 80 }, new BaseSite { Position = new WorldPosition(608, 0, 608), ApronSize = 80 } },
            Obstacles = new[]
            {
                new ObstacleGeometry { Kind = ObstacleKind.BlockingWater, CenterX = 384, CenterZ = 384, SizeX = 768, SizeZ = 24, BlocksNavigation = true },
                new ObstacleGeometry { Kind = ObstacleKind.Bridge, CenterX = 384, CenterZ = 384, SizeX = 40, SizeZ = 30 },
            },
            BlueFields = new[] { new WorldPosition(300, 0, 520) },
        };

        public MatchPlayer Player(long owner) => players.TryGetValue(owner, out MatchPlayer p) ? p : null;

        public MatchEntity Get(long id) => entities.FirstOrDefault(e => e.Id == id);

        /// <summary>How many units or buildings the owner has.</summary>
        public int Count(long owner, EntityKind kind) => entities.Count(e => e.Owner == owner && e.Kind == kind);

        // ---- set-up ----

        private void Start()
        {
            entities.Clear();
            players.Clear();
            lastCue.Clear();
            Alerts.Clear();
            ServerTime = 0;
            Outcome = Reason = null;
            WinnerTeam = 0;
            TrainingStep = 1;
            TrainingCompleted = false;
            trainedInStep = 0;
            movedInStep = false;
            double credits = Kind == MatchKind.Sandbox ? 5000 : 1500;
            AddPlayer(LocalOwner, LocalTeam, "Commander", Faction.Player, credits);
            AddPlayer(EnemyOwner, 2, "Syndicate", Faction.Syndicate, 1500);
            Add(LocalOwner, "ConstructionYard", 160, 160);
            Add(LocalOwner, "PowerPlant", 130, 190);
            bool training = Kind == MatchKind.Training;
            Add(EnemyOwner, "ConstructionYard", training ? 160 : 608, training ? 520 : 608);
            if (training)
            {
                Add(EnemyOwner, "GuardTower", 160, 330);
                for (int i = 0; i < 3; i++) Add(LocalOwner, "Rifleman", 200 + 8 * i, 210);
            }
            else if (Kind == MatchKind.Sandbox)
            {
                Add(LocalOwner, "Refinery", 190, 130);
            }
            else
            {
                Add(LocalOwner, "Refinery", 190, 130);
                Add(LocalOwner, "Barracks", 130, 130);
                Add(LocalOwner, "WarFactory", 195, 195);
                foreach (var (def, x, z) in new[] { ("Rifleman", 220.0, 170.0), ("Rifleman", 228.0, 162.0), ("Rifleman", 236.0, 170.0),
                    ("LightTank", 230.0, 200.0), ("APC", 245.0, 210.0), ("SupplyTruck", 255.0, 180.0), ("Engineer", 215.0, 225.0) })
                    Add(LocalOwner, def, x, z);
                Add(EnemyOwner, "PowerPlant", 640, 580);
                Add(EnemyOwner, "Barracks", 580, 640);
                Add(EnemyOwner, "GuardTower", 560, 560);
                Add(EnemyOwner, "Rifleman", 550, 600);
                Add(EnemyOwner, "Rifleman", 600, 550);
                if (Kind == MatchKind.Coop)
                {
                    AddPlayer(AllyOwner, LocalTeam, "Ally", Faction.Player, 1500);
                    Add(AllyOwner, "ConstructionYard", 160, 608);
                    Add(AllyOwner, "PowerPlant", 190, 640);
                }
            }
            if (roster != null) Seat();
            SaveCheckpoint();
            projection = null;
        }

        /// <summary>A room's match: the local player takes the local seat, each other player the enemy or ally base of their
        /// team while it is free, else a seat of their own; a base no player takes stays the computer's.</summary>
        private void Seat()
        {
            Player(LocalOwner).Name = roster[0].Name;
            var taken = new HashSet<long> { LocalOwner };
            long next = AllyOwner + 1;
            foreach (var (name, team) in roster.Skip(1))
            {
                long seat = team == LocalTeam ? AllyOwner : EnemyOwner;
                if (!taken.Add(seat)) seat = next++;
                if (Player(seat) != null) Player(seat).Name = name;
                else AddPlayer(seat, team, name, team == LocalTeam ? Faction.Player : Faction.Syndicate, 1500);
            }
        }

        private void AddPlayer(long owner, int team, string name, Faction faction, double credits)
            => players[owner] = new MatchPlayer { Owner = owner, Team = team, Name = name, Faction = faction, Credits = credits };

        private MatchEntity Add(long owner, string def, double x, double z, bool built = true)
        {
            bool unit = UnitDefinitions.TryGet(def, out UnitDefinition ud);
            BuildingDefinitions.TryGet(def, out BuildingDefinition bd);
            var e = new MatchEntity
            {
                Id = ++nextId, Owner = owner, Team = Player(owner)?.Team ?? 0, DefinitionId = def, X = x, Z = z,
                Kind = unit ? EntityKind.Unit : EntityKind.Building, Built = built, BuildProgress = built ? 1 : 0,
                MaxHp = unit ? 60 + ud.Cost / 10 : bd?.Hp ?? 500,
            };
            e.Hp = e.MaxHp;
            entities.Add(e);
            projection = null;
            return e;
        }

        // ---- rules ----

        private bool Holds(long owner, string def) => entities.Any(e => e.Owner == owner && e.DefinitionId == def && e.Built && e.Hp > 0);

        private bool Unlocked(long owner, IEnumerable<string> prerequisites)
            => Options.UnlockTech || prerequisites == null || prerequisites.All(p => Holds(owner, p));

        private bool Pay(long owner, double cost, out double paid)
        {
            MatchPlayer p = Player(owner);
            paid = Options.FreeCredits ? 0 : cost;
            if (p == null || p.Credits < paid) return false;
            p.Credits -= paid;
            return true;
        }

        private static double CostOf(string def)
            => UnitDefinitions.TryGet(def, out UnitDefinition u) ? u.Cost : BuildingDefinitions.TryGet(def, out BuildingDefinition b) ? b.Cost : 0;

        public double MaxStorage(long owner) => 2000 + 3000 * entities.Count(e => e.Owner == owner && e.DefinitionId == "Refinery" && e.Built);

        public double EnergyProduced(long owner) => entities.Where(e => e.Owner == owner && e.Built && e.Kind == EntityKind.Building)
            .Sum(e => BuildingDefinitions.TryGet(e.DefinitionId, out BuildingDefinition b) ? b.EnergyProduction : 0);

        public double EnergyConsumed(long owner) => entities.Where(e => e.Owner == owner && e.Built && e.Kind == EntityKind.Building)
            .Sum(e => BuildingDefinitions.TryGet(e.DefinitionId, out BuildingDefinition b) ? b.EnergyConsumption : 0);

        public bool LowPower(long owner) => EnergyProduced(owner) < EnergyConsumed(owner);

        /// <summary>Whether the owner could build this now (None), or why not.</summary>
        public SafeRefusal BuildState(long owner, string def)
        {
            if (Outcome != null) return SafeRefusal.MatchAlreadyFinished;
            if (!BuildingDefinitions.TryGet(def, out BuildingDefinition bd)) return SafeRefusal.InvalidDefinition;
            if (!Holds(owner, "ConstructionYard") || !Unlocked(owner, bd.Prerequisites)) return SafeRefusal.UpgradeLocked;
            if (Count(owner, EntityKind.Building) >= BuildingLimit) return SafeRefusal.LimitReached;
            return Options.FreeCredits || Player(owner).Credits >= bd.Cost ? SafeRefusal.None : SafeRefusal.InsufficientCredits;
        }

        /// <summary>Whether the owner could train this unit now (None), or why not.</summary>
        public SafeRefusal TrainState(long owner, string unitId)
        {
            if (Outcome != null) return SafeRefusal.MatchAlreadyFinished;
            if (!UnitDefinitions.TryGet(unitId, out UnitDefinition ud) || ud.Producer == null) return SafeRefusal.InvalidDefinition;
            if (!Holds(owner, ud.Producer) || !Unlocked(owner, ud.Prerequisites)) return SafeRefusal.UpgradeLocked;
            if (Count(owner, EntityKind.Unit) >= UnitLimit) return SafeRefusal.LimitReached;
            return Options.FreeCredits || Player(owner).Credits >= ud.Cost ? SafeRefusal.None : SafeRefusal.InsufficientCredits;
        }

        // ---- commands ----

        public SafeRefusal Train(long owner, long buildingId, string unitId)
        {
            MatchEntity b = Get(buildingId);
            if (b == null || b.Owner != owner || !b.Built || !BuildingDefinitions.TryGet(b.DefinitionId, out BuildingDefinition bd)
                || bd.CanProduce == null || !bd.CanProduce.Contains(unitId)) return SafeRefusal.InvalidDefinition;
            SafeRefusal state = TrainState(owner, unitId);
            if (state != SafeRefusal.None) return state;
            if (b.Queue.Count >= QueueLimit) return SafeRefusal.LimitReached;
            Pay(owner, CostOf(unitId), out double paid);
            b.Queue.Add(new QueueItem { UnitId = unitId, Paid = paid });
            return SafeRefusal.None;
        }

        /// <summary>Removes the queue entry (1-based) if it still holds this unit, and refunds what was paid.</summary>
        public bool Cancel(long owner, long buildingId, int oneBasedIndex, string unitId)
        {
            MatchEntity b = Get(buildingId);
            if (b == null || b.Owner != owner || oneBasedIndex < 1 || oneBasedIndex > b.Queue.Count) return false;
            QueueItem item = b.Queue[oneBasedIndex - 1];
            if (unitId != null && item.UnitId != unitId) return false;
            b.Queue.RemoveAt(oneBasedIndex - 1);
            Player(owner).Credits += item.Paid;
            return true;
        }

        /// <summary>Places a building; it rises over its build time.</summary>
        public SafeRefusal Place(long owner, string def, double x, double z)
        {
            SafeRefusal state = BuildState(owner, def);
            if (state != SafeRefusal.None) return state;
            Pay(owner, CostOf(def), out _);
            Add(owner, def, x, z, built: false);
            return SafeRefusal.None;
        }

        public double SellRefund(MatchEntity e) => Math.Floor(CostOf(e.DefinitionId) * 0.5 * e.HealthFraction);

        public double RepairCost(MatchEntity e) => Math.Ceiling(CostOf(e.DefinitionId) * 0.25 * (1 - e.HealthFraction));

        public bool Sell(long owner, long id)
        {
            MatchEntity e = Get(id);
            if (e == null || e.Owner != owner || e.Kind != EntityKind.Building || e.DefinitionId == "ConstructionYard") return false;
            Player(owner).Credits += SellRefund(e);
            entities.Remove(e);
            projection = null;
            return true;
        }

        /// <summary>Starts or stops repairing a damaged own building.</summary>
        public bool Repair(long owner, long id)
        {
            MatchEntity e = Get(id);
            if (e == null || e.Owner != owner || e.Kind != EntityKind.Building || (!e.Repairing && e.Hp >= e.MaxHp)) return false;
            e.Repairing = !e.Repairing;
            return true;
        }

        private IEnumerable<MatchEntity> OwnUnits(long owner, IEnumerable<long> ids)
            => (ids ?? Array.Empty<long>()).Select(Get).Where(e => e != null && e.Owner == owner && e.Kind == EntityKind.Unit && e.Hp > 0);

        /// <summary>Right-click order: attack an enemy at the point, board an own transport there, or move there.</summary>
        public bool Order(long owner, IEnumerable<long> unitIds, WorldPosition at)
        {
            List<MatchEntity> units = OwnUnits(owner, unitIds).ToList();
            if (units.Count == 0 || Outcome != null) return false;
            MatchEntity target = entities.Where(e => e.Hp > 0 && Dist(e, at.X, at.Z) <= 12 && !units.Contains(e))
                .OrderBy(e => Dist(e, at.X, at.Z)).FirstOrDefault();
            foreach (MatchEntity u in units)
            {
                u.TargetId = target != null && (Hostile(u, target) || IsTransport(target) && target.Owner == owner) ? target.Id : 0;
                u.MoveX = u.TargetId == 0 ? at.X : (double?)null;
                u.MoveZ = u.TargetId == 0 ? at.Z : (double?)null;
            }
            return true;
        }

        public bool Command(long owner, CommandKind kind, CommandPayload payload)
        {
            if (payload == null || Outcome != null) return false;
            List<MatchEntity> units = OwnUnits(owner, payload.UnitIds).ToList();
            switch (kind)
            {
                case CommandKind.Stop:
                    foreach (MatchEntity u in units) { u.MoveX = u.MoveZ = null; u.TargetId = 0; }
                    return units.Count > 0;
                case CommandKind.Scatter:
                    foreach (MatchEntity u in units)
                    {
                        double a = u.Id * 2.399;
                        u.TargetId = 0;
                        u.MoveX = Clamp(u.X + 20 * Math.Cos(a));
                        u.MoveZ = Clamp(u.Z + 20 * Math.Sin(a));
                    }
                    return units.Count > 0;
                case CommandKind.SetStance:
                    foreach (MatchEntity u in units) u.Stance = payload.Stance ?? u.Stance;
                    return units.Count > 0;
                case CommandKind.UnitsAbility:
                    foreach (MatchEntity u in units) UseAbility(u, payload.Ability);
                    return units.Count > 0;
                case CommandKind.Unload:
                    MatchEntity carrier = payload.Target.HasValue ? Get(payload.Target.Value.Id) : null;
                    if (carrier == null || carrier.Owner != owner) return false;
                    if (SupplyConfig.IsDecoy(carrier.DefinitionId))
                    {
                        MatchEntity truck = entities.FirstOrDefault(t => t.Owner == owner && SupplyConfig.IsTruck(t.DefinitionId)
                            && t.Decoys < DecoySlots && Dist(t, carrier.X, carrier.Z) <= 20);
                        if (truck == null) return false;
                        truck.Decoys++;
                        entities.Remove(carrier);
                        projection = null;
                        return true;
                    }
                    if (SupplyConfig.IsTruck(carrier.DefinitionId))
                    {
                        for (; carrier.Decoys > 0; carrier.Decoys--) Add(owner, SupplyConfig.DecoyId, carrier.X + 6 * carrier.Decoys, carrier.Z - 6);
                        return true;
                    }
                    return Release(carrier);
                case CommandKind.Ungarrison:
                    bool any = false;
                    foreach (MatchEntity u in units) any |= u.CarrierId != 0 ? Release(Get(u.CarrierId)) : Release(u);
                    return any;
            }
            return false;
        }

        private void UseAbility(MatchEntity u, string ability)
        {
            UnitDefinitions.TryGet(u.DefinitionId, out UnitDefinition def);
            if (ability == "DeployMcv" && u.DefinitionId == "MCV")
            {
                entities.Remove(u);
                Add(u.Owner, "ConstructionYard", u.X, u.Z);
            }
            else if (ability == "Reclaim" && u.DefinitionId == "Engineer") u.ReclaimArmed = !u.ReclaimArmed;
            else if (ability == "LoadDecoy" && SupplyConfig.IsTruck(u.DefinitionId))
            {
                if (u.ChargeEndsAt == null && u.Decoys < DecoySlots && u.Pool > 0 && Pay(u.Owner, CostOf(SupplyConfig.DecoyId), out _))
                    u.ChargeEndsAt = ServerTime + DecoyChargeSeconds;
            }
            else if (ability == null && SupplyConfig.IsTruck(u.DefinitionId))
            {
                u.Deploy = u.Deploy == SupplyDeployState.Deployed ? SupplyDeployState.Mobile : SupplyDeployState.Deployed;
                u.MoveX = u.MoveZ = null;
            }
            else if (ability == null && def?.Ability != null && ServerTime >= u.AbilityReadyAt)
            {
                u.AbilityUntil = ServerTime + 5;
                u.AbilityReadyAt = ServerTime + 30;
            }
            projection = null;
        }

        private bool Release(MatchEntity carrier)
        {
            if (carrier == null || carrier.Passengers.Count == 0) return false;
            int i = 0;
            foreach (MatchEntity p in carrier.Passengers.Select(Get).Where(p => p != null))
            {
                p.CarrierId = 0;
                p.X = carrier.X + 5 * ++i;
                p.Z = carrier.Z - 5;
            }
            carrier.Passengers.Clear();
            projection = null;
            return true;
        }

        // ---- match control ----

        public void Surrender(long owner)
        {
            if (Outcome == null) End(owner == LocalOwner ? "defeat" : "victory", MatchEndReasons.Surrender, owner == LocalOwner ? 2 : LocalTeam);
        }

        public void Restart()
        {
            Attempt++;
            Start();
        }

        public void SetOptions(SandboxOptionsDefinition options)
        {
            Options = options ?? Options;
            projection = null;
        }

        /// <summary>Sandbox: brings the scene back to its start; the sandbox switches stay.</summary>
        public void ResetScene() => Start();

        /// <summary>Sandbox: puts units of one side at a point.</summary>
        public int Spawn(long owner, string unitId, int count, WorldPosition at)
        {
            int made = 0;
            for (; made < count && UnitDefinitions.TryGet(unitId, out _) && Count(owner, EntityKind.Unit) < UnitLimit; made++)
                Add(owner, unitId, Clamp(at.X + 6 * (made % 5)), Clamp(at.Z + 6 * (made / 5)));
            return made;
        }

        /// <summary>Training: the current step starts over from the state it began with.</summary>
        public void RetryStep()
        {
            Attempt++;
            entities.Clear();
            entities.AddRange(checkpoint.Select(e => e.Clone()));
            Player(LocalOwner).Credits = checkpointCredits;
            trainedInStep = 0;
            movedInStep = false;
            projection = null;
        }

        private void SaveCheckpoint()
        {
            checkpoint = entities.Select(e => e.Clone()).ToList();
            checkpointCredits = Player(LocalOwner).Credits;
        }

        private void End(string outcome, string reason, int winnerTeam)
        {
            Outcome = outcome;
            Reason = reason;
            WinnerTeam = winnerTeam;
            foreach (MatchEntity b in entities) b.Queue.Clear();
        }

        // ---- time ----

        public void Advance(double dt)
        {
            if (!(dt > 0)) return;
            ServerTime += dt;
            Stamp++;
            projection = null;
            if (Outcome != null) return;
            double pace = Kind == MatchKind.Blitz ? 2 : 1;
            foreach (MatchPlayer p in players.Values)
            {
                int refineries = entities.Count(e => e.Owner == p.Owner && e.DefinitionId == "Refinery" && e.Built);
                double cap = MaxStorage(p.Owner);
                if (p.Credits < cap) p.Credits = Math.Min(cap, p.Credits + refineries * IncomePerRefinery * (Kind == MatchKind.Blitz ? 3 : 1) * dt);
            }
            foreach (MatchEntity e in entities.ToList())
            {
                if (e.Kind == EntityKind.Building) AdvanceBuilding(e, dt, pace);
                else AdvanceUnit(e, dt);
            }
            foreach (MatchEntity dead in entities.Where(e => e.Hp <= 0).ToList()) Remove(dead);
            CheckEnd();
            if (Kind == MatchKind.Training) AdvanceTraining();
        }

        private void AdvanceBuilding(MatchEntity e, double dt, double pace)
        {
            BuildingDefinitions.TryGet(e.DefinitionId, out BuildingDefinition bd);
            if (!e.Built)
            {
                e.BuildProgress = Options.Instant ? 1 : e.BuildProgress + dt * pace / Math.Max(0.1, bd?.BuildTime ?? 1);
                e.Built = e.BuildProgress >= 1;
                return;
            }
            if (e.Queue.Count > 0 && UnitDefinitions.TryGet(e.Queue[0].UnitId, out UnitDefinition ud))
            {
                QueueItem item = e.Queue[0];
                item.Progress = Options.Instant ? 1 : item.Progress + dt * pace * (LowPower(e.Owner) ? 0.5 : 1) / Math.Max(0.1, ud.BuildTime);
                if (item.Progress >= 1)
                {
                    e.Queue.RemoveAt(0);
                    int n = Count(e.Owner, EntityKind.Unit);
                    Add(e.Owner, item.UnitId, Clamp(e.X + 14 + 5 * (n % 4)), Clamp(e.Z - 14 - 5 * (n / 4 % 4)));
                    if (e.Owner == LocalOwner) trainedInStep++;
                }
            }
            if (e.Repairing)
            {
                double heal = Math.Min(e.MaxHp - e.Hp, e.MaxHp * 0.05 * dt);
                double cost = CostOf(e.DefinitionId) * 0.25 * heal / e.MaxHp;
                if (heal <= 0 || !Pay(e.Owner, cost, out _)) e.Repairing = false;
                else e.Hp += heal;
            }
            if (e.DefinitionId == "GuardTower") Fire(e, TowerDamage, TowerRange, dt);
        }

        private void AdvanceUnit(MatchEntity u, double dt)
        {
            if (u.CarrierId != 0) return;
            UnitDefinitions.TryGet(u.DefinitionId, out UnitDefinition ud);
            double speed = (ud?.Speed ?? 5) * (u.AbilityUntil > ServerTime ? 1.5 : 1) * dt;
            MatchEntity target = u.TargetId != 0 ? Get(u.TargetId) : null;
            if (u.TargetId != 0 && (target == null || target.Hp <= 0)) u.TargetId = 0;
            if (target != null && !Hostile(u, target))
            {
                MoveToward(u, target.X, target.Z, speed);
                if (Dist(u, target.X, target.Z) <= 5 && target.Passengers.Count < ((UnitDefinitions.TryGet(target.DefinitionId, out UnitDefinition td) ? td.Capacity : 0) ?? 0))
                {
                    target.Passengers.Add(u.Id);
                    u.CarrierId = target.Id;
                    u.TargetId = 0;
                }
            }
            else if (target != null && Dist(u, target.X, target.Z) > (ud?.Range ?? 0)) MoveToward(u, target.X, target.Z, speed);
            else if (u.MoveX.HasValue)
            {
                MoveToward(u, u.MoveX.Value, u.MoveZ.Value, speed);
                if (Dist(u, u.MoveX.Value, u.MoveZ.Value) < 0.5)
                {
                    u.MoveX = u.MoveZ = null;
                    if (u.Owner == LocalOwner) movedInStep = true;
                }
            }
            if (ud != null && ud.Damage > 0 && u.Stance != UnitStance.HoldFire) Fire(u, ud.Damage, ud.Range, dt);
            if (u.ChargeEndsAt <= ServerTime)
            {
                u.ChargeEndsAt = null;
                u.Decoys++;
                u.Pool = Math.Max(0, u.Pool - 0.1);
            }
        }

        private void Fire(MatchEntity shooter, double damage, double range, double dt)
        {
            MatchEntity target = Get(shooter.TargetId);
            if (target == null || !Hostile(shooter, target) || Dist(shooter, target.X, target.Z) > range)
                target = entities.Where(e => e.Hp > 0 && e.CarrierId == 0 && Hostile(shooter, e) && Dist(shooter, e.X, e.Z) <= range)
                    .OrderBy(e => Dist(shooter, e.X, e.Z)).FirstOrDefault();
            if (target == null) return;
            target.Hp -= damage * dt;
            if (target.Hp <= 0 && Player(shooter.Owner) != null) Player(shooter.Owner).Kills++;
            if (target.Owner == LocalOwner && target.Kind == EntityKind.Building) Alert("BaseAttacked", target);
            else if (target.Owner == LocalOwner && SupplyConfig.IsTruck(target.DefinitionId)) Alert("HarvesterAttacked", target);
            else if (target.Team == LocalTeam && target.Owner != LocalOwner && target.Kind == EntityKind.Building) Alert("AllyAttacked", target);
        }

        private void Alert(string cue, MatchEntity at)
        {
            if (lastCue.TryGetValue(cue, out double last) && ServerTime - last < 10) return;
            lastCue[cue] = ServerTime;
            Alerts.Enqueue((cue, new WorldPosition(at.X, 0, at.Z)));
        }

        private void Remove(MatchEntity dead)
        {
            if (Player(dead.Owner) != null) Player(dead.Owner).Losses++;
            Release(dead);
            entities.Remove(dead);
        }

        private void CheckEnd()
        {
            if (Kind == MatchKind.Sandbox || Kind == MatchKind.Training) return;
            int own = entities.Count(e => e.Kind == EntityKind.Building && e.Team == LocalTeam);
            int enemy = entities.Count(e => e.Kind == EntityKind.Building && e.Team > 0 && e.Team != LocalTeam);
            if (own == 0 || enemy == 0) End(own > 0 ? "victory" : "defeat", MatchEndReasons.BaseDestroyed, own > 0 ? LocalTeam : 2);
            else if (Kind == MatchKind.Blitz && BlitzRemaining <= 0)
                End(own > enemy ? "victory" : own < enemy ? "defeat" : "draw", MatchEndReasons.TimeUp, own > enemy ? LocalTeam : own < enemy ? 2 : 0);
        }

        private void AdvanceTraining()
        {
            if (TrainingCompleted) return;
            MatchEntity outpost = entities.FirstOrDefault(e => e.Owner == EnemyOwner && e.DefinitionId == "GuardTower");
            bool done = TrainingStep switch
            {
                1 => movedInStep,
                2 => outpost == null,
                3 => Holds(LocalOwner, "Barracks"),
                4 => trainedInStep >= 2,
                _ => !entities.Any(e => e.Owner == EnemyOwner && e.DefinitionId == "ConstructionYard"),
            };
            if (!done) return;
            if (TrainingStep == TrainingSnapshot.StepCount) TrainingCompleted = true;
            else TrainingStep++;
            trainedInStep = 0;
            movedInStep = false;
            SaveCheckpoint();
        }

        /// <summary>Step 2 has its squad at the outpost and asks for the attack.</summary>
        public bool NeedAttack
        {
            get
            {
                MatchEntity outpost = entities.FirstOrDefault(e => e.Owner == EnemyOwner && e.DefinitionId == "GuardTower");
                return TrainingStep == 2 && outpost != null && entities.Any(e => e.Owner == LocalOwner && e.Kind == EntityKind.Unit && Dist(e, outpost.X, outpost.Z) <= 60);
            }
        }

        // ---- views ----

        public bool Sees(int team, double x, double z)
            => Options.RevealFog || entities.Any(e => e.Team == team && e.Hp > 0 && Dist(e, x, z) <= Sight);

        /// <summary>Row-major visibility grid of one team, true where it sees.</summary>
        public bool[] VisibilityGrid(int team, int width, int height)
        {
            var grid = new bool[width * height];
            double cx = Blueprint.MapWidth / width, cz = Blueprint.MapHeight / height;
            foreach (MatchEntity e in entities.Where(e => e.Team == team && e.Hp > 0))
                for (int z = Math.Max(0, (int)((e.Z - Sight) / cz)); z < Math.Min(height, (int)((e.Z + Sight) / cz) + 1); z++)
                    for (int x = Math.Max(0, (int)((e.X - Sight) / cx)); x < Math.Min(width, (int)((e.X + Sight) / cx) + 1); x++)
                        grid[z * width + x] |= Dist(e, (x + 0.5) * cx, (z + 0.5) * cz) <= Sight;
            if (Options.RevealFog) Array.Fill(grid, true);
            return grid;
        }

        /// <summary>What a team sees now; the same object until the match changes.</summary>
        public ViewProjection Project(int team)
        {
            if (projection != null && projection.ViewerTeam == team) return projection;
            List<MatchEntity> seen = entities.Where(e => e.Team == team || Sees(team, e.X, e.Z)).ToList();
            projection = new ViewProjection
            {
                Entities = new ReadOnlyCollection<ViewEntityDto>(seen.Select(e => new ViewEntityDto
                {
                    Key = Key(e), Owner = e.Owner, Team = e.Team, Kind = e.Kind, DefinitionId = e.DefinitionId,
                    Faction = Player(e.Owner)?.Faction ?? Faction.Player, IsGarrisoned = e.CarrierId != 0,
                    HealthFraction = e.HealthFraction, Position = new WorldPosition(e.X, 0, e.Z), IsBuilt = e.Built, IsAlive = e.Hp > 0,
                }).ToList()),
                ServerTime = ServerTime,
                OwnReclaimArmed = seen.Where(e => e.Owner == LocalOwner && e.ReclaimArmed).Select(Key).ToList(),
                SupplyTrucks = seen.Where(e => SupplyConfig.IsTruck(e.DefinitionId)).Select(e => new ViewSupplyTruckDto
                {
                    Truck = Key(e), IsOwn = e.Owner == LocalOwner, State = e.Deploy, PoolFraction = e.Pool, Cargo = e.Decoys,
                    CargoSlots = DecoySlots, ChargeEndsAt = e.ChargeEndsAt,
                }).ToList(),
                Storm = new StormSnapshot { Active = StormActive },
                ViewerTeam = team,
                Stamp = Stamp,
                Bridges = Blueprint.Obstacles.Where(o => o.Kind == ObstacleKind.Bridge)
                    .Select(o => new BridgeSnapshot { Center = new WorldPosition(o.CenterX, 0, o.CenterZ), SizeX = o.SizeX, SizeZ = o.SizeZ }).ToList(),
                ControlPoints = Array.Empty<ControlPointSnapshot>(),
            };
            return projection;
        }

        public TrainingSnapshot Training() => Kind != MatchKind.Training ? new TrainingSnapshot() : new TrainingSnapshot
        {
            Valid = true, HasScenario = true, RunId = "training-" + MatchUid, Attempt = Attempt, CurrentStep = TrainingStep,
            NeedAttack = NeedAttack, Completed = TrainingCompleted,
        };

        public EntityKey Key(MatchEntity e) => new EntityKey(MatchUid, e.Id);

        private static bool IsTransport(MatchEntity e) => UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition d) && d.IsTransport == true;

        private static bool Hostile(MatchEntity a, MatchEntity b) => a.Team > 0 && b.Team > 0 && a.Team != b.Team;

        private static double Dist(MatchEntity e, double x, double z) => Math.Sqrt((e.X - x) * (e.X - x) + (e.Z - z) * (e.Z - z));

        private static double Clamp(double v) => Math.Max(0, Math.Min(768, v));

        private static void MoveToward(MatchEntity u, double x, double z, double step)
        {
            double d = Dist(u, x, z);
            if (d <= step) { u.X = x; u.Z = z; return; }
            u.X += (x - u.X) * step / d;
            u.Z += (z - u.Z) * step / d;
        }
    }
}
