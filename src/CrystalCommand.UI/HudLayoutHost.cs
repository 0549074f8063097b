/*
 * Builds and runs the in-game HUD over a locally simulated LocalMatch. Start creates the canvas,
 * an event system, a camera, the shared view adapter and every panel, wires each panel's callbacks
 * to the match and the sign-in, party and profile services, and then calls StartMatch. Every frame
 * Update advances the match, pushes views to panels, drains match alerts and tracks a pending
 * building placement, and LateUpdate turns world clicks into a building pick or a move order.
 * Restarting, leaving to the lobby and launching a party match all pass through StartMatch and
 * SetHudVisible, which rebind desktop input and choose which mode panels show. Reward runs once
 * per finished match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrystalCommand.Core;
using CrystalCommand.Definitions;
using CrystalCommand.Input;
using CrystalCommand.Match;
using CrystalCommand.Networking;
using CrystalCommand.Platform;
using CrystalCommand.Platform.Game;
using CrystalCommand.Presentation;
using CrystalCommand.Servers;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CrystalCommand.UI
{
    /// <summary>Relation of a scored unit's owner to the viewer.</summary>
    public enum HudScoreRelation { Own, Friendly, Enemy, Neutral }

    /// <summary>Top-level tabs of the HUD sidebar.</summary>
    public enum HudSidebarTab { Build, Infantry, Vehicles, Air }

    /// <summary>
    /// The four requests HUD panels make of the host; HudLayoutHost answers each through its
    /// LocalMatch as the local owner.
    /// </summary>
    public interface IHudActionIngress
    {
        void RequestPlaceBuilding(string definitionId);
        void RequestProduceUnit(long buildingId, string unitId);
        void RequestCancelProduction(long buildingId, int queueIndex, string unitId);
        void RequestRestartMatch();
    }

    /// <summary>
    /// The start of the HUD: creates the canvas and every panel, binds each to the running match and the services,
    /// and wires the hooks the panels expose. The match mode is set on the object, as a scene sets it.
    /// </summary>
    public sealed class HudLayoutHost : MonoBehaviour, IHudActionIngress
    {
        /// <summary>The match this scene runs: Pvp, Coop, Blitz, Sandbox or Training.</summary>
        public MatchKind Mode = MatchKind.Pvp;

        /// <summary>The file the local progress is saved in (the player's data folder); none keeps it in memory only.</summary>
        public string SavePath;

        /// <summary>The servers the online clients talk to; in-memory stand-ins are made for those not set.</summary>
        public IdentityServer IdentityServer;
        public PartyServer PartyServer;
        public MatchProfileServer ProfileServer;

        /// <summary>
        /// Every command this host issues to the match is sent under this owner id.
        /// </summary>
        private const long Me = LocalMatch.LocalOwner;
        /// <summary>
        /// The sandbox spawn tool steps through these by _spawnIndex and spawns the current one.
        /// </summary>
        private static readonly string[] SpawnUnits = { "Rifleman", "RocketSoldier", "LightTank", "HeavyTank", "Gunship" };
        /// <summary>
        /// Only names: the settings panel shows Tracks[_track], and its previous and next buttons
        /// step _track with wraparound.
        /// </summary>
        private static readonly string[] Tracks = { "Track 1", "Track 2", "Track 3" };

        /// <summary>
        /// One selection shared by desktop input, the selection panel, minimap orders and world
        /// clicks; StartMatch clears it.
        /// </summary>
        private readonly SelectionState _selection = new SelectionState();
        /// <summary>
        /// The minimap's fog, repainted only when the projection stamp changes.
        /// </summary>
        private readonly FogView _fog = new FogView();
        /// <summary>
        /// Refilled every frame by FillTrainMenu for the active sidebar tab and read by the
        /// production panel.
        /// </summary>
        private readonly SnapshotTrainMenuView _trainView = new SnapshotTrainMenuView();
        /// <summary>
        /// Created once; it reads _match through a lambda, so it follows every match that
        /// StartMatch swaps in.
        /// </summary>
        private HudMatchViews _views;
        private LocalMatch _match;
        /// <summary>
        /// Gates Update, LateUpdate and most hotkeys; false while the lobby shows.
        /// </summary>
        private bool _hudVisible;
        /// <summary>
        /// The definition being placed, or null when no placement is running; _placeAt is the
        /// candidate spot.
        /// </summary>
        private string _placing;
        private WorldPosition _placeAt;
        /// <summary>
        /// Where the left button went down, compared at release to tell a click from a drag.
        /// </summary>
        private Vector2 _pressAt;
        /// <summary>
        /// _spawnCount toggles between 1 and 5 from the sandbox panel.
        /// </summary>
        private int _spawnIndex, _spawnCount = 1, _track;
        private bool _musicStopped;

        private DesktopActions _desktop;
        private ProductionPanel _production;
        private BuildPanel _build;
        private PlacementConfirmBar _placement;
        private EconomyHud _economy;
        private SelectionPanel _selectionPanel;
        private MinimapPanel _minimap;
        private SettingsPanel _settings;
        private ScorePanel _score;
        private BlitzPanel _blitz;
        private SandboxPanel _sandbox;
        private TrainingPanel _training;
        private MatchResult _result;
        private BaseAlertBanner _alert;
        private IonStormEffects _storm;

        private IdentityAdapter _identity;
        private PartyCoordinator _partyRoom;
        private LocalProgressStore _store;
        private PartyMatchDescriptor _partyMatch;
        /// <summary>
        /// _inLobby makes Update reopen the party panel; _rewarded keeps Reward to one run per
        /// match.
        /// </summary>
        private bool _inLobby, _rewarded;
        private SignInPanel _signIn;
        private PartyPanel _party;
        private ProfilePanel _profile;
        private OnlineProgressPanel _online;

        public LocalMatch Match => _match;
        public IRtsCamera RtsCamera => _views?.Camera;

        private void Start()
        {
            // The first match comes from the inspector Mode; StartMatch later replaces it for
            // restarts and party matches.
            _match = new LocalMatch(Mode);
            HudCanvasUtil.EnsureCanvas(gameObject, out _);
            // UI clicks need an EventSystem, so one is made only when the scene has none.
            if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            Camera cam = Camera.main ?? new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
            // The views take a getter rather than the match itself, so panels bound now still see
            // a match created later.
            _views = new HudMatchViews(() => _match, _selection);
            _desktop = gameObject.AddComponent<DesktopActions>();

            // Under the one HUD canvas a later panel draws and takes clicks over an earlier one: the panels are made in the
            // order of the sorting order each gives a canvas of its own (none 0, HoverHint 8, SelectionPanel and Minimap 10,
            // BaseAlertBanner 11, Sandbox 14, Score 20, SelectionBox 25, Settings 30, Party 35, PlacementConfirmBar,
            // Profile and OnlineProgress 40, LocalPersistenceView 45, SignIn 50).
            _production = Panel<ProductionPanel>("ProductionPanel");
            _build = Panel<BuildPanel>("BuildPanel");
            _economy = Panel<EconomyHud>("EconomyHud");
            _blitz = Panel<BlitzPanel>("BlitzPanel");
            _training = Panel<TrainingPanel>("TrainingPanel");
            _result = Panel<MatchResult>("MatchResult");
            // Hover hints are bound once here and never rebound, so this panel is not kept in a
            // field.
            Panel<HoverHint>("HoverHint").Bind(_desktop, _views, _views.Camera, _views);
            _selectionPanel = Panel<SelectionPanel>("SelectionPanel");
            _minimap = Panel<MinimapPanel>("MinimapPanel");
            _alert = Panel<BaseAlertBanner>("BaseAlertBanner");
            _sandbox = Panel<SandboxPanel>("SandboxPanel");
            _score = Panel<ScorePanel>("ScorePanel");
            Panel<SelectionBoxRenderer>("SelectionBoxRenderer").Bind(_desktop);
            _settings = Panel<SettingsPanel>("SettingsPanel");
            _party = Panel<PartyPanel>("PartyPanel");
            _placement = Panel<PlacementConfirmBar>("PlacementConfirmBar");
            _profile = Panel<ProfilePanel>("ProfilePanel");
            _online = Panel<OnlineProgressPanel>("OnlineProgressPanel");
            // The save status pill is bound further down, after the progress store has loaded.
            LocalPersistenceView savePill = Panel<LocalPersistenceView>("LocalPersistenceView");
            _signIn = Panel<SignInPanel>("SignInPanel");
            // The haze is a screen canvas of its own behind the HUD: its object stands outside the HUD canvas.
            _storm = new GameObject("IonStormEffects").AddComponent<IonStormEffects>();
            _storm.Bind(cam);

            // Loads the icon asset on each call and returns null when it is missing, so panels can
            // fall back; the kind argument is not used and every lookup uses Faction.Player.
            Func<string, string, Sprite> icons = (kind, id) =>
            {
                UnitIconSet set = UnitIconSet.Load();
                return set == null ? null : UnitIconKeys.Resolve(Faction.Player, id, set.Find);
            };
            _production.SetEconomyView(_views);
            _build.SetEconomyView(_views);
            _minimap.SetEconomyView(_views);
            // Both callbacks read ActiveBuildingId at click time, so they act on the building
            // selected then.
            _production.Bind(_views, _trainView, unitId => RequestProduceUnit(_views.ActiveBuildingId, unitId),
                (index, unitId) => RequestCancelProduction(_views.ActiveBuildingId, index, unitId));
            _production.BindBuildingActions(_views.SelectedOwnBuilding, key => _match.Sell(Me, key.Id), key => _match.Repair(Me, key.Id));
            _production.SetIconResolver(icons);
            // The build panel shows only with the HUD visible and the Build tab active, the same
            // rule SetHudVisible applies.
            _production.SetTabChangedHandler(tab => _build.SetVisible(_hudVisible && tab == HudSidebarTab.Build));
            _production.SetSidebarCollapsedHandler(_build.SetSidebarCollapsed);
            _build.Bind(_views, RequestPlaceBuilding);
            _build.SetIconResolver(icons);
            _placement.Bind(PlaceBuilding, EndPlacement);
            // Commands from the selection panel always go to the match as the local owner.
            _selectionPanel.Bind(() => _match.Project(LocalMatch.LocalTeam), _selection, (kind, payload) => _match.Command(Me, kind, payload));
            _selectionPanel.SetHostView(_views);
            _selectionPanel.OnRequestPossession = key => CenterOn(key);
            _minimap.Bind(() =>
            {
                // The fog is painted when the minimap redraws, for the projection it draws.
                ViewProjection view = _match.Project(LocalMatch.LocalTeam);
                // The repaint asks VisibilityGrid for the same 48×48 size that Apply is given, and
                // skips work when the stamp has not moved.
                if (_fog.AppliedStamp != view.Stamp)
                    _fog.Apply(48, 48, _match.VisibilityGrid(LocalMatch.LocalTeam, 48, 48), view.Stamp, LocalMatch.LocalTeam);
                return view;
            });
            _minimap.SetCameraAction(p => _views.Camera.CenterOn(p));
            // A minimap order sends every selected unit to the clicked point.
            _minimap.SetOrderAction(p => _match.Order(Me, _selection.SelectedUnits.Select(k => k.Id), p));
            _minimap.SetFogView(_fog);
            _minimap.SetHostView(_views);
            _minimap.SetCameraView(_views.Camera);
            _score.Bind(() => _match.Project(LocalMatch.LocalTeam));
            _score.SetScoreSource(ScoreRows);
            // Outside Blitz the remaining time is NaN; BlitzResult likewise returns null then.
            _blitz.Bind(() => _match.Kind == MatchKind.Blitz ? _match.BlitzRemaining : double.NaN, BlitzResult, RequestRestartMatch, ShowLobby);
            _sandbox.Bind(() => _match.Options, o => _match.SetOptions(o), () => _match.ResetScene(), ShowLobby);
            _sandbox.SetCounts(() => _match.Count(Me, EntityKind.Unit), () => _match.Count(Me, EntityKind.Building),
                LocalMatch.UnitLimit, LocalMatch.BuildingLimit);
            // Spawn tools: the unit name is localized for Ro, one button steps the unit with
            // wraparound, another toggles the count between 1 and 5, and the last two spawn for
            // self or for the enemy owner.
            _sandbox.SetSpawnTools(() => FactionCatalog.DisplayName(Faction.Player, SpawnUnits[_spawnIndex], LocaleAdapter.CurrentLocale == UiLocale.Ro),
                () => _spawnIndex = (_spawnIndex + 1) % SpawnUnits.Length, () => _spawnCount, () => _spawnCount = _spawnCount == 1 ? 5 : 1,
                () => Spawn(Me), () => Spawn(LocalMatch.EnemyOwner));
            _training.Bind(() => _match.Training(), RequestRestartMatch, ShowLobby);
            _training.BindRetry(() => _match.RetryStep());
            _result.Bind(_views, RequestRestartMatch);
            _alert.SetJumpAction(p => _views.Camera.CenterOn(p));
            // Only "ro", in any case, selects Romanian; any other code becomes English. Volumes
            // live under "cc.volume." plus the group and default to 1.
            _settings.Bind(() => LocaleAdapter.CurrentLocale == UiLocale.Ro ? "ro" : "en",
                loc => LocaleAdapter.CurrentLocale = string.Equals(loc, "ro", StringComparison.OrdinalIgnoreCase) ? UiLocale.Ro : UiLocale.En,
                g => PlayerPrefs.GetFloat("cc.volume." + g, 1f), (g, v) => PlayerPrefs.SetFloat("cc.volume." + g, v));
            // Mute is stored as an int, 1 for muted and 0 otherwise, under "cc.mute." plus the
            // group.
            _settings.SetMuteHandlers(g => PlayerPrefs.GetInt("cc.mute." + g, 0) == 1, (g, m) => PlayerPrefs.SetInt("cc.mute." + g, m ? 1 : 0));
            // The previous-track step adds Length before subtracting so it never goes negative:
            // track 0 becomes (0+3-1)%3 = 2.
            _settings.SetMusicHandlers(() => Tracks[_track], () => _musicStopped, () => _track = (_track + Tracks.Length - 1) % Tracks.Length,
                () => _musicStopped = !_musicStopped, () => _track = (_track + 1) % Tracks.Length);
            // The quality is stored as its int value under "cc.graphics"; an unset key reads as 0.
            _settings.SetGraphicsHandlers(() => (GraphicsQuality)PlayerPrefs.GetInt("cc.graphics", 0), t => PlayerPrefs.SetInt("cc.graphics", (int)t));
            _settings.SetFullscreenHandlers(() => DesktopDisplay.Available, () => DesktopDisplay.IsFullscreen, DesktopDisplay.ToggleFullscreen);
            _settings.SetLeaveAction(Leave);

            // Services: the sign-in, private-room and match/profile servers are in-memory stand-ins here.
            IdentityServer ??= new IdentityServer();
            PartyServer ??= new PartyServer(IdentityServer);
            ProfileServer ??= new MatchProfileServer(IdentityServer);
            _identity = new IdentityAdapter(IdentityServer);
            _partyRoom = new PartyCoordinator(PartyServer, _identity);
            _store = new LocalProgressStore(SavePath);
            // Loaded before the save pill and the profile panel are bound, since both read its
            // status and record.
            _store.Load();
            savePill.Bind(() => _store.Status);
            _profile.Bind(() => LocalPersistenceAdapter.ToProfileSnapshot(_store.Status, _store.Record, LocaleAdapter.CurrentLocale));
            // The connection gets a token getter, so it reads the current session token whenever
            // it needs one.
            _online.Bind(ProfileServer.Connect(() => _identity.SessionToken));
            _signIn.Bind(_identity);
            _party.Bind(_partyRoom);
            _party.OnAccountRequested = _signIn.Show;
            _party.OnProfileRequested = _online.ShowProfile;
            _party.OnLeaderboardRequested = _online.ShowLeaderboard;
            _party.OnMatchLaunched = LaunchPartyMatch;

            // The first match starts last, because StartMatch calls into panels and services bound
            // above.
            StartMatch(_match);
        }

        /// <summary>
        /// Makes a child object stretched to fill the HUD and adds the panel to it; creation order
        /// sets which panel draws on top.
        /// </summary>
        private T Panel<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return go.AddComponent<T>();
        }

        /// <summary>Runs a new match under the HUD and shows the panels its mode uses.</summary>
        private void StartMatch(LocalMatch match)
        {
            _match = match;
            // Mode follows the match kind, so SetHudVisible and Update pick the panels and pause
            // rule of this match.
            Mode = match.Kind;
            _rewarded = false;
            _inLobby = false;
            // Clearing stops keys from the previous match from staying selected.
            _selection.Clear();
            _desktop.Bind(match.MatchUid, new PlayerIdentity(Me, LocalMatch.LocalTeam), _selection, _views, _views.Camera, _views);
            _minimap.SetBlueprint(match.Blueprint);
            // The same point RequestPlaceBuilding uses when no construction yard exists.
            _views.Camera.CenterOn(new WorldPosition(160, 0, 160));
            // Panels are reset before they are shown, so no state of the last match appears.
            ResetPanels();
            SetHudVisible(true);
        }

        private void ResetPanels()
        {
            // Ends any placement in progress before the new match starts.
            EndPlacement();
            _production.ResetMatchLifecycle();
            _build.ResetMatchLifecycle();
            _economy.ResetMatchLifecycle();
            _selectionPanel.ResetMatchLifecycle();
            _minimap.ResetMatchLifecycle();
            _settings.ResetMatchLifecycle();
            _score.ResetMatchLifecycle();
            _blitz.ResetMatchLifecycle();
            _sandbox.ResetMatchLifecycle();
            _training.ResetMatchLifecycle();
            _storm.ResetMatchLifecycle();
            _alert.Clear();
        }

        private void SetHudVisible(bool visible)
        {
            _hudVisible = visible;
            _production.SetVisible(visible);
            _build.SetVisible(visible && _production.ActiveTab == HudSidebarTab.Build);
            _economy.SetVisible(visible);
            _selectionPanel.SetVisible(visible);
            _minimap.SetVisible(visible);
            // Hiding the HUD closes the score table; showing it does not reopen the table.
            if (!visible) _score.SetOpen(false);
            _settings.SetVisible(visible);
            _blitz.SetVisible(visible && Mode == MatchKind.Blitz);
            _sandbox.SetVisible(visible && Mode == MatchKind.Sandbox);
            _training.SetVisible(visible && Mode == MatchKind.Training);
            _result.gameObject.SetActive(visible);
            // Desktop input is bound only while the HUD shows, so clicks in the lobby never reach
            // the match.
            if (visible) _desktop.Bind(_match.MatchUid, new PlayerIdentity(Me, LocalMatch.LocalTeam), _selection, _views, _views.Camera, _views);
            else _desktop.Unbind();
        }

        private void Update()
        {
            // In the lobby the party panel returns on the next frame once it and the sign-in,
            // online and profile panels are all closed.
            if (_inLobby && !_party.IsOpen && !_signIn.IsOpen && !_online.IsOpen && !_profile.IsOpen) _party.Show();
            if (_match == null || !_hudVisible) return;
            // Only Sandbox and Training pause while settings are open; versus matches keep
            // running.
            bool paused = (Mode == MatchKind.Sandbox || Mode == MatchKind.Training) && _settings.IsOpen;
            _settings.SetPaused(paused);
            if (!paused) _match.Advance(Time.deltaTime);
            _economy.Bind(_views); // each frame: the pill shows a payment or refund at once (its own refresh waits 0.2 s)
            _views.FillTrainMenu(_trainView, _production.ActiveTab);
            _build.SetTopInset(_production.ContentTopInset);
            MatchEntity selected = _views.SelectedOwn();
            // With no own selection the id passed is 0 and the definition is null.
            _production.NotifySelectedBuilding(selected?.DefinitionId, selected?.Id ?? 0L);
            _storm.SetActive(_match.StormActive);
            // The first frame with an outcome pays the reward; _rewarded stops repeats.
            if (_match.Outcome != null && !_rewarded) Reward();
            // All alerts queued this frame are drained; each shows on the banner and pings the
            // minimap.
            while (_match.Alerts.Count > 0)
            {
                var (cue, at) = _match.Alerts.Dequeue();
                _alert.Show(LocaleBindings.CueAlertText(cue), at);
                _minimap.ShowAlert(at);
            }
            if (_placing != null)
            {
                // The spot moves only while the pointer is over ground and not over UI; otherwise
                // the last spot is kept.
                if (!_views.IsPointerOverUi(UnityEngine.Input.mousePosition) && _views.Camera.TryScreenToGround(UnityEngine.Input.mousePosition, out WorldPosition ground))
                    _placeAt = ground;
                _placement.Present(true, CanPlace(), 148f, _minimap.ReservedWidth);
            }
        }

        /// <summary>World clicks the desktop input leaves to the start: a click on an own building selects it,
        /// a right click orders the selected units to the ground point.</summary>
        private void LateUpdate()
        {
            if (!_hudVisible) return;
            Vector2 mouse = UnityEngine.Input.mousePosition;
            // The press is recorded before the UI and ground checks, so the release test compares
            // against any press.
            if (UnityEngine.Input.GetMouseButtonDown(0)) _pressAt = mouse;
            if (_views.IsPointerOverUi(mouse) || !_views.Camera.TryScreenToGround(mouse, out WorldPosition ground)) return;
            // A release within the drag threshold, with no units selected, picks the first own
            // building whose centre lies within BuildingRadius of the ground point on both axes, a
            // square test.
            if (UnityEngine.Input.GetMouseButtonUp(0) && Vector2.Distance(_pressAt, mouse) < DesktopActions.DragThreshold
                && _selection.SelectedUnits.Count == 0)
            {
                MatchEntity building = _match.Entities.FirstOrDefault(e => e.Owner == Me && e.Kind == EntityKind.Building
                    && Math.Abs(e.X - ground.X) <= PickRadius.BuildingRadius && Math.Abs(e.Z - ground.Z) <= PickRadius.BuildingRadius);
                if (building != null) _selection.SelectBuilding(_match.Key(building));
            }
            // A right-button release over ground sends every selected unit there.
            if (UnityEngine.Input.GetMouseButtonUp(1) && _selection.SelectedUnits.Count > 0)
                _match.Order(Me, _selection.SelectedUnits.Select(k => k.Id), ground);
        }

        /// <summary>Hotkeys the player presses over the HUD; the match HUD's act only while it shows. True when handled.</summary>
        public bool Hotkey(string key)
        {
            // P works even while the HUD is hidden, for example in the lobby.
            if (key == "P") { _profile.Toggle(); return true; }
            if (!_hudVisible) return false;
            switch (key)
            {
                case "Tab": _score.Toggle(); return true;
                case "Escape": _settings.Toggle(); return true;
                // The selection panel's result is returned, so a key it cannot use counts as
                // unhandled.
                case "R": return _selectionPanel.RequestAbility();
                case "V": return _selectionPanel.RequestUnload();
                case "I": return _selectionPanel.RequestFpsPossession();
                case "S": return _selectionPanel.RequestStop();
                case "X": return _selectionPanel.RequestScatter();
                case "A": return _selectionPanel.RequestStance(UnitStance.Aggressive);
                case "G": return _selectionPanel.RequestStance(UnitStance.Guard);
                case "H": return _selectionPanel.RequestStance(UnitStance.HoldFire);
                case "Up": case "Down": case "Left": case "Right":
                    HudTopDownCamera cam = _views.Camera;
                    // Each arrow pans 40 world units: Left from X 160 centres the camera at X 120.
                    cam.CenterOn(new WorldPosition(cam.X + (key == "Left" ? -40 : key == "Right" ? 40 : 0), 0, cam.Z + (key == "Down" ? -40 : key == "Up" ? 40 : 0)));
                    return true;
                default: return false;
            }
        }

        public void RequestPlaceBuilding(string definitionId)
        {
            // Only UpgradeLocked stops placement mode here; other refusals still enter it and keep
            // CanPlace false.
            if (_match.BuildState(Me, definitionId) == SafeRefusal.UpgradeLocked) return;
            _placing = definitionId;
            MatchEntity yard = _match.Entities.FirstOrDefault(e => e.Owner == Me && e.DefinitionId == "ConstructionYard");
            int n = _match.Count(Me, EntityKind.Building);
            // The default spot steps round the yard by building count n: n=0 gives X −30 and Z −30
            // from the yard, and n=5 gives X +0 and Z −50. Without a yard, 160 is used.
            _placeAt = new WorldPosition((yard?.X ?? 160) + 30 * (n % 4 - 1), 0, (yard?.Z ?? 160) - 30 - 20 * (n / 4));
            _build.SetPlacementActive(definitionId);
        }

        public void RequestProduceUnit(long buildingId, string unitId) => _match.Train(Me, buildingId, unitId);

        public void RequestCancelProduction(long buildingId, int queueIndex, string unitId) => _match.Cancel(Me, buildingId, queueIndex, unitId);

        public void RequestRestartMatch()
        {
            // The same match object is restarted and passed back through StartMatch, which resets
            // flags, selection and panels.
            _match.Restart();
            StartMatch(_match);
        }

        /// <summary>
        /// Placement needs no refusal and no building of any owner within 12 units on both axes of
        /// the spot.
        /// </summary>
        private bool CanPlace() => _placing != null && _match.BuildState(Me, _placing) == SafeRefusal.None
            && !_match.Entities.Any(e => e.Kind == EntityKind.Building && Math.Abs(e.X - _placeAt.X) < 12 && Math.Abs(e.Z - _placeAt.Z) < 12);

        private void PlaceBuilding()
        {
            // Placement stays open when the match refuses the spot, so the player can move and
            // confirm again.
            if (CanPlace() && _match.Place(Me, _placing, _placeAt.X, _placeAt.Z) == SafeRefusal.None) EndPlacement();
        }

        private void EndPlacement()
        {
            _placing = null;
            _build.SetPlacementActive(null);
            _placement.Hide();
        }

        private void Spawn(long owner)
        {
            // Spawns at the ground under the screen centre.
            _views.Camera.TryScreenToGround(new Vector2(Screen.width / 2f, Screen.height / 2f), out WorldPosition centre);
            _match.Spawn(owner, SpawnUnits[_spawnIndex], _spawnCount, centre);
        }

        private void CenterOn(EntityKey key)
        {
            // A unit that no longer exists is ignored.
            MatchEntity e = _match.Get(key.Id);
            if (e != null) _views.Camera.CenterOn(new WorldPosition(e.X, 0, e.Z));
        }

        /// <summary>
        /// Credits are shown only in the local player's row; this source yields Own, Friendly or
        /// Enemy, never Neutral.
        /// </summary>
        private IReadOnlyList<HudScoreRow> ScoreRows() => _match.Players.Select(p => new HudScoreRow(p.Name, p.Team, p.Kills, p.Losses,
            p.Owner == Me ? (long)p.Credits : (long?)null,
            p.Owner == Me ? HudScoreRelation.Own : p.Team == LocalMatch.LocalTeam ? HudScoreRelation.Friendly : HudScoreRelation.Enemy)).ToList();

        private string BlitzResult()
        {
            if (_match.Kind != MatchKind.Blitz || _match.Outcome == null) return null;
            // TimeUp maps to "timeout", Surrender to "abandon" and any other reason to "bases",
            // giving for example "victory:timeout".
            string reason = _match.Reason == Contracts.MatchEndReasons.TimeUp ? "timeout" : _match.Reason == Contracts.MatchEndReasons.Surrender ? "abandon" : "bases";
            return _match.Outcome + ":" + reason;
        }

        /// <summary>Settings' leave: a running versus match is surrendered (its result shows); otherwise back to the lobby.</summary>
        private void Leave()
        {
            // Surrendering sets an outcome, so the result panel shows instead of leaving at once;
            // a second Leave then goes to the lobby.
            if (_match.Outcome == null && (Mode == MatchKind.Pvp || Mode == MatchKind.Coop || Mode == MatchKind.Blitz)) _match.Surrender(Me);
            else ShowLobby();
        }

        /// <summary>Back to the lobby: the private-room panel, from which a party match is launched.</summary>
        private void ShowLobby()
        {
            SetHudVisible(false);
            _inLobby = true;
            _party.Show();
        }

        private void LaunchPartyMatch(PartyMatchDescriptor match)
        {
            _party.Hide();
            _partyMatch = match;
            // This client counts as host when there is no room or it owns the room.
            _views.IsHost = _partyRoom.Room == null || _partyRoom.Room.HostOwner == _partyRoom.OwnOwner;
            _online.SetMatchContext(null);
            // The match holds the room's players on their teams as this client sees them: its own team is the local one.
            int mine = match.TeamFor(_partyRoom.OwnOwner);
            StartMatch(new LocalMatch(match.Kind, match.Stamp.MatchUid, match.Players.OrderBy(p => p.Owner != _partyRoom.OwnOwner)
                .Select(p => (p.Name, match.TeamFor(p.Owner) == mine ? LocalMatch.LocalTeam : 2)).ToList()));
        }

        /// <summary>A finished versus match gives XP: 100 for a win, 40 otherwise, plus 2 per full minute up to 30, when it
        /// lasted two minutes. It is saved locally; a party match is reported to the profile server as well.</summary>
        private void Reward()
        {
            // Set first so the mode check and the early returns still mark the match as rewarded.
            _rewarded = true;
            if (Mode == MatchKind.Sandbox || Mode == MatchKind.Training) return;
            // A match shorter than MinMatchSeconds earns 0 XP and nothing is awarded.
            long xp = _match.ServerTime < LocalProgress.MinMatchSeconds ? 0 : LocalProgress.MatchXp(_match.Outcome == "victory", _match.ServerTime);
            if (xp > 0) _store.Award(xp);
            if (_partyMatch == null) return;
            long me = _partyRoom.OwnOwner;
            // winner is the own team on victory, its negation on defeat and 0 otherwise: with
            // myTeam 1 a defeat gives −1, and the winners are every player not on team 1.
            int myTeam = _partyMatch.TeamFor(me), winner = _match.Outcome == "victory" ? myTeam : _match.Outcome == "defeat" ? -myTeam : 0;
            var winners = _partyMatch.Players.Where(p => winner != 0 && (winner > 0 ? _partyMatch.TeamFor(p.Owner) == winner : _partyMatch.TeamFor(p.Owner) != myTeam)).Select(p => p.Owner).ToList();
            // On any other outcome winner is 0, so both lists are empty.
            var losers = _partyMatch.Players.Select(p => p.Owner).Where(o => winner != 0 && !winners.Contains(o)).ToList();
            ProfileServer.RecordMatch(_partyMatch.Stamp, _partyMatch.Mode, _match.ServerTime, winners, losers);
            // Gives the online panel the stamp of the match just reported.
            _online.SetMatchContext(_partyMatch.Stamp);
        }
    }
}
