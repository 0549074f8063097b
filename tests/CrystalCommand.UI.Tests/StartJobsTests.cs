/*
 * Runs complete HUD jobs through a HudLayoutHost in an EngineHost scene on a 1280×720 screen.
 * Tests move the pointer, click, press hotkeys and step frames, and every screen coordinate they
 * tap depends on that screen size and a user UI scale of 1. Objects are found by path suffix among
 * active objects only, so hidden panels count as absent. Steps that pass 1f as the second argument
 * advance one second per frame: the Blitz test goes from 10:00 to 0:55 in 545 such frames. Dispose
 * deletes the save file and its .bak and .tmp files.
 */
using System;
using System.IO;
using System.Linq;
using CrystalCommand.Core;
using CrystalCommand.Networking;
using CrystalCommand.Platform;
using CrystalCommand.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CrystalCommand.UI.Tests
{
    /// <summary>The HUD jobs as a player meets them: the start object in a scene, frames, clicks and keys.</summary>
    public class StartJobsTests : IDisposable
    {
        private readonly string save = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cc-start-" + Guid.NewGuid().ToString("N") + ".sav");
        /// <summary>
        /// Set by Start. Tests read its Match, camera, hotkeys and servers after the HUD is
        /// running.
        /// </summary>
        private HudLayoutHost hud;

        /// <summary>
        /// Screen size, locale and user scale are fixed before any HUD exists, because the tapped
        /// coordinates and expected texts assume them.
        /// </summary>
        public StartJobsTests()
        {
            EngineHost.Reset();
            EngineHost.SetScreen(1280, 720);
            LocaleAdapter.CurrentLocale = UiLocale.En;
            UiScale.SetUser(1f);
        }

        public void Dispose()
        {
            foreach (string f in new[] { save, save + ".bak", save + ".tmp" }) if (File.Exists(f)) File.Delete(f);
        }

        /// <summary>
        /// Mode and SavePath are set before any frame runs, so the two frames that follow start the
        /// HUD with them.
        /// </summary>
        private void Start(MatchKind mode)
        {
            hud = new GameObject("Hud").AddComponent<HudLayoutHost>();
            hud.Mode = mode;
            hud.SavePath = save;
            EngineHost.Step(2);
        }

        /// <summary>The one active object whose path ends with this.</summary>
        private static GameObject Find(string path) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && Path(t).EndsWith("/" + path, StringComparison.Ordinal)).Select(t => t.gameObject).Single();

        /// <summary>
        /// Same suffix match as Find, but true if any active object matches, so it does not throw
        /// on zero or several.
        /// </summary>
        private static bool Shown(string path) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Any(t => t.gameObject.activeInHierarchy && Path(t).EndsWith("/" + path, StringComparison.Ordinal));

        /// <summary>
        /// Builds the full path from the root down, for example "Hud/…/Card_Rifleman".
        /// </summary>
        private static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

        private static string Text(string path) => Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Some object names contain "/" (such as "Close / cancel request"), and their full path
        /// would break into wrong segments. Such objects are clicked by their bare name. Any other
        /// object is clicked by its full path. A failed click fails the test with the path as the
        /// message.
        /// </summary>
        private static void Click(string path, int frames = 1)
        {
            GameObject go = Find(path);
            Assert.True(go.name.Contains('/') ? EngineHost.Click(go.name) : EngineHost.Click(Path(go.transform)), path);
            EngineHost.Step(frames);
        }

        /// <summary>
        /// A press held for one frame, then a release and two frames to settle. Button 1 gives the
        /// right-click orders that the tests send.
        /// </summary>
        private static void Tap(float x, float y, int button = 0)
        {
            EngineHost.MovePointer(x, y);
            EngineHost.PressPointer(button);
            EngineHost.Step();
            EngineHost.ReleasePointer(button);
            EngineHost.Step(2);
        }

        /// <summary>
        /// Presses, moves one frame later, and releases, which gives a box drag. The final 20
        /// frames let selection and its panel settle.
        /// </summary>
        private static void Drag(float x1, float y1, float x2, float y2)
        {
            EngineHost.MovePointer(x1, y1);
            EngineHost.PressPointer();
            EngineHost.Step();
            EngineHost.MovePointer(x2, y2);
            EngineHost.Step();
            EngineHost.ReleasePointer();
            EngineHost.Step(20);
        }

        /// <summary>
        /// Keeps only the digits, so "$ 5,000" parses as 5000.
        /// </summary>
        private static int Credits() => int.Parse(new string(Text("EconomyPill/Credits").Where(char.IsDigit).ToArray()));

        /// <summary>
        /// The queue bar's fill width is driven by anchorMax.x, so that value is read as the row's
        /// progress fraction.
        /// </summary>
        private static float Bar(int row) => Find("QueueRow_" + row + "/BarBack/BarFill").GetComponent<RectTransform>().anchorMax.x;

        /// <summary>
        /// Picks the building's card, confirms with PlaceButton, then lets seconds frames of one
        /// second each pass for construction.
        /// </summary>
        private void Place(string building, float seconds)
        {
            Click("Card_" + building);
            Click("PlaceButton");
            EngineHost.Step((int)seconds, 1f);
        }

        [Fact]
        public void ProductionTrainsFromTheCardQueuesWithGrowingProgressCancelsWithRefundAndSellsTheSelectedBuilding()
        {
            Start(MatchKind.Pvp);
            // UI clicks and keys depend on the EventSystem that the HUD creates carrying a
            // StandaloneInputModule.
            Assert.NotNull(UnityEngine.EventSystems.EventSystem.current.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>());
            Click("Tab_Infantry");
            Click("Card_Rifleman");
            // A second rifleman makes row 2 of the queue. The 60 frames let row 1 start building
            // before its progress is first read.
            Click("Card_Rifleman", 60);
            float first = Bar(1);
            EngineHost.Step(60);
            Assert.True(Bar(1) > first && first > 0f);
            int before = Credits();
            Click("QueueRow_2/CancelButton", 2);
            Assert.False(Shown("QueueRow_2"));
            // Cancelling row 2 must refund its cost. The range allows the credits to land one
            // higher than the 100 refund.
            Assert.InRange(Credits() - before, 100, 101);

            // A tap at these coordinates selects the player's building, whose sell button then
            // offers $+200.
            Tap(580, 300);
            EngineHost.Step();
            Assert.Equal("$+200", Text("SellButton/Text"));
            before = Credits();
            Click("SellButton", 2);
            Assert.InRange(Credits() - before, 200, 201);
            // After the sale, the player (owner 1) owns no Barracks.
            Assert.DoesNotContain(hud.Match.Entities, e => e.DefinitionId == "Barracks" && e.Owner == 1);

            Click("SidebarCollapseButton");
            Assert.False(Shown("ProductionPanelRoot"));
            Assert.Equal("<", Text("SidebarCollapseButton/Tab/Label"));
        }

        [Fact]
        public void BuildCardPlacesTheBuildingWhichRisesAndUnlocksWhatNeedsIt()
        {
            Start(MatchKind.Pvp);
            // Airfield is locked until a Communications Center exists, as its price slot shows.
            Assert.Equal("Requires Communications Center", Text("Card_Airfield/TextBlock/Price"));
            Tap(760, 380); // a rifleman: the selection panel shows where the placement row lies
            EngineHost.Step(20);
            Click("Card_CommunicationsCenter");
            Assert.True(Find("PlaceButton").GetComponent<Button>().interactable);
            // The tap lands on the Place button's screen position, so placing must work by pointer
            // and not only through Click.
            Tap(678, 34); // on the Place button
            Assert.False(Shown("PlacementConfirmRow"));
            // Placement adds the building at once, but not yet built. The 16 seconds below finish
            // it and unlock Airfield at its $1,800 cost.
            Assert.Contains(hud.Match.Entities, e => e.DefinitionId == "CommunicationsCenter" && !e.Built);
            EngineHost.Step(16, 1f);
            Assert.Equal("$ 1,800", Text("Card_Airfield/TextBlock/Price"));
            Click("Card_Refinery");
            // Cancelling a pending placement hides the confirm row, just as placing does.
            Click("CancelButton");
            Assert.False(Shown("PlacementConfirmRow"));
        }

        [Fact]
        public void EconomyShowsCreditsCapAndPowerLowPowerAndAFullStore()
        {
            Start(MatchKind.Pvp);
            Assert.Equal("/ 5,000", Text("EconomyPill/StorageCap"));
            // Power reads supply over demand: 110 available against 90 used.
            Assert.Equal("PWR 110/90", Text("EconomyPill/Power"));
            Color normal = Find("EconomyPill/StorageCap").GetComponent<Text>().color;
            Place("CommunicationsCenter", 16);
            // The Communications Center raises demand to 130, above the supply of 110, which
            // brings up the low-power badge.
            Assert.Equal("PWR 110/130", Text("EconomyPill/Power"));
            Assert.True(Shown("EconomyPill/LowPowerBadge"));
            // 900 seconds of income fill the store to its 5,000 cap, which changes the cap text's
            // colour.
            EngineHost.Step(900, 1f);
            Assert.Equal("$ 5,000", Text("EconomyPill/Credits"));
            Assert.NotEqual(normal, Find("EconomyPill/StorageCap").GetComponent<Text>().color);
        }

        [Fact]
        public void SelectionShowsUnitsAndSendsAbilityStopScatterAndStance()
        {
            Start(MatchKind.Pvp);
            // A tap here selects a unit whose ability button reads SUPPORT with the R key.
            Tap(830, 400);
            EngineHost.Step(20);
            Assert.Equal("SUPPORT\n[R]", Text("AbilityButton/Text"));
            Assert.True(Shown("FpsButton"));
            var ability = new Vector3[4];
            var fps = new Vector3[4];
            Find("AbilityButton").GetComponent<RectTransform>().GetWorldCorners(ability);
            Find("FpsButton").GetComponent<RectTransform>().GetWorldCorners(fps);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right. So the FPS
            // button's top-right x (index 2) must not pass the ability button's bottom-left x
            // (index 0).
            Assert.True(fps[2].x <= ability[0].x, "the FPS button stands left of the ability button");
            Click("CloseButton", 20);
            Assert.False(hud.Hotkey("I")); // nothing selected: no possession
            Drag(740, 350, 800, 400);
            // The drag box selects three riflemen, and the info text counts them.
            Assert.StartsWith("Selected: 3\n3× Rifleman", Text("SelectionPanelRoot/InfoText"));
            Click("AbilityButton", 20);
            Assert.StartsWith("ACTIVE", Text("AbilityButton/Text"));
            Assert.True(hud.Hotkey("H"));
            // The H hotkey sets HoldFire on every rifleman the player owns, not only one of them.
            Assert.All(hud.Match.Entities.Where(e => e.DefinitionId == "Rifleman" && e.Owner == 1), e => Assert.Equal(UnitStance.HoldFire, e.Stance));
            Assert.True(hud.Hotkey("X"));
            EngineHost.Step(60, 1f);
            // After X and 60 seconds, no rifleman of the player is still standing at (220, 170).
            Assert.DoesNotContain(hud.Match.Entities, e => e.DefinitionId == "Rifleman" && e.Owner == 1 && e.X == 220 && e.Z == 170);
            Click("CloseButton", 20);
            Assert.False(Shown("SelectionPanelRoot"));
        }

        [Fact]
        public void MinimapNeedsRadarAndPowerThenDrawsUnitsMovesTheCameraAndOrders()
        {
            Start(MatchKind.Pvp);
            Place("CommunicationsCenter", 16);
            // The Communications Center alone leaves power short, so the radar reports offline.
            Assert.Equal("RADAR OFFLINE", Text("RadarOffline/Text"));
            // A power plant restores power, and the minimap then draws entities. The ternary gives
            // null when the texture is not a Texture2D, and Assert.Contains would then fail.
            Place("PowerPlant", 9);
            Assert.Contains(Find("MinimapRoot/Entities").GetComponent<RawImage>().texture is Texture2D t ? t.GetPixels32() : null, c => c.a > 0);
            Drag(740, 350, 800, 400);
            // A right-click on the minimap orders the selected riflemen there. After 10 seconds
            // each of them must be past Z = 200.
            Tap(108, 158, 1);
            EngineHost.Step(10, 1f);
            Assert.All(hud.Match.Entities.Where(e => e.DefinitionId == "Rifleman" && e.Owner == 1), e => Assert.True(e.Z > 200));
            // A left tap on the minimap moves the camera to (384, 384) in world coordinates.
            Tap(108, 108);
            var cam = (HudTopDownCamera)hud.RtsCamera;
            Assert.Equal((384.0, 384.0), (cam.X, cam.Z));
        }

        [Fact]
        public void SettingsSwitchLanguageStoreVolumesOpenLinksAndLeave()
        {
            Start(MatchKind.Pvp);
            Click("LauncherButton", 20);
            Click("LanguageRow/BtnLang_RO", 20);
            Assert.Equal(UiLocale.Ro, LocaleAdapter.CurrentLocale);
            Assert.Equal("LIMBĂ", Text("LanguageRow/LanguageLabel"));
            Click("LanguageRow/BtnLang_EN", 20);
            Assert.Equal("LANGUAGE", Text("LanguageRow/LanguageLabel"));
            // Setting the slider's value fires its change event as a user drag would, so the
            // volume is saved under cc.volume.Sfx.
            Find("AudioRow_Sfx/Slider").GetComponent<Slider>().value = 0.4f;
            Click("AudioRow_Bgm/MuteBtn");
            Assert.Equal(0.4f, PlayerPrefs.GetFloat("cc.volume.Sfx", 1f), 3);
            Assert.Equal(1, PlayerPrefs.GetInt("cc.mute.Bgm", 0));
            Click("BtnMusicNext", 20);
            Assert.Equal("Track 2", Text("MusicTitle"));
            Click("BtnReportBug");
            // Single also checks that exactly one URL was opened.
            Assert.Contains("type=bug", EngineHost.OpenedUrls.Single());
            Click("LeaveButton", 2);
            Assert.False(Shown("SettingsPanelRoot"));
            // Leaving the match closes settings and shows the defeat result.
            Assert.Equal("DEFEAT", Text("ResultModal/Title"));
        }

        [Fact]
        public void ScoreboardTogglesWithRowsColouredByRelation()
        {
            // Coop mode gives three rows, for the commander, Syndicate and an ally.
            Start(MatchKind.Coop);
            Assert.True(hud.Hotkey("Tab"));
            EngineHost.Step(20);
            Assert.Equal(new[] { "Commander", "Syndicate", "Ally" }, new[] { 0, 1, 2 }.Select(i => Text("RowsContainer/Row_" + i + "/Col_0")));
            Assert.Equal("1500", Text("Row_0/Col_4"));
            // Column 4 holds a number only for the player's row. The other rows show "—".
            Assert.Equal("—", Text("Row_1/Col_4"));
            // Rows for different relations must differ in colour.
            Assert.NotEqual(Find("Row_0/Col_0").GetComponent<Text>().color, Find("Row_1/Col_0").GetComponent<Text>().color);
            // A second Tab press hides the scoreboard again.
            Assert.True(hud.Hotkey("Tab"));
            EngineHost.Step();
            Assert.False(Shown("RowsContainer"));
        }

        [Fact]
        public void BlitzCountsDownWarnsInTheFinalMinuteThenShowsTheResultAndReplays()
        {
            Start(MatchKind.Blitz);
            Assert.StartsWith("BLITZ 10:00", Text("CountdownText"));
            // 545 seconds of a 10:00 countdown leave 0:55, which falls inside the final-minute
            // warning.
            EngineHost.Step(545, 1f);
            Assert.Contains("Final minute • 0:55", Text("CountdownText"));
            // 60 more seconds pass the limit, and the result card gives the time-expired reason.
            EngineHost.Step(60, 1f);
            Assert.Equal("VICTORY", Text("BlitzResultCard/Title"));
            Assert.Equal("Time expired. Surviving bases decide the result.", Text("BlitzResultCard/Body"));
            // Replay restarts the countdown from 10:00.
            Click("ReplayBtn", 2);
            Assert.StartsWith("BLITZ 10:00", Text("CountdownText"));
        }

        [Fact]
        public void SandboxSwitchesSpawnsCountsAndResetsAfterConfirm()
        {
            Start(MatchKind.Sandbox);
            Click("SandboxLauncher", 20);
            // Free credits stay on through the placement and the reset below.
            Click("Row_FreeCredits/ToggleBtn", 20);
            Assert.Equal("ON", Text("Row_FreeCredits/ToggleBtn/Text"));
            Click("SpawnOwnBtn", 20);
            // Spawning one own unit gives 1 unit against a cap of 60, next to the 3 buildings the
            // sandbox starts with.
            Assert.Equal("Units 1/60 • Buildings 3/30", Text("Counts"));
            Place("Barracks", 1);
            // With free credits on, placing the Barracks leaves credits at 5000.
            Assert.Equal(5000, Credits());
            Click("ResetBtn", 20);
            Click("YesBtn", 20);
            // After the reset, units are back to 0 and buildings stay at 3, while the free-credits
            // option is kept.
            Assert.Equal("Units 0/60 • Buildings 3/30", Text("Counts"));
            Assert.True(hud.Match.Options.FreeCredits);
        }

        [Fact]
        public void TrainingAdvancesFromTheFirstStepAndRestartsAfterConfirm()
        {
            Start(MatchKind.Training);
            Assert.Equal("Step 1 / 5", Text("TrainingCard/Progress"));
            // Selecting units and giving a right-click order completes step 1.
            Drag(700, 440, 770, 480);
            Tap(640, 500, 1);
            EngineHost.Step(20, 1f);
            Assert.Equal("Step 2 / 5", Text("TrainingCard/Progress"));
            hud.Hotkey("Up");
            hud.Hotkey("Up");
            Tap(640, 540, 1); // the outpost
            EngineHost.Step(60, 1f);
            // The Barracks and two riflemen cover the middle steps and reach step 5.
            Place("Barracks", 30);
            Click("Tab_Infantry");
            Click("Card_Rifleman");
            Click("Card_Rifleman");
            EngineHost.Step(30, 1f);
            Assert.Equal("Step 5 / 5", Text("TrainingCard/Progress"));
            // A large box selects the army. The camera moves up and a right-click orders the
            // attack on the enemy base.
            Drag(560, 300, 760, 560);
            for (int i = 0; i < 6; i++) hud.Hotkey("Up");
            Tap(640, 440, 1); // the enemy base
            // the restart question stays open while the base falls; the final report's replay starts a clean run
            Click("MenuBtn", 5);
            Click("RestartBtn", 5);
            EngineHost.Step(200, 1f);
            Click("ReplayBtn", 2);
            Assert.Equal("Step 1 / 5", Text("TrainingCard/Progress"));
            Assert.False(Shown("ConfirmBox"));
            Assert.True(Find("MenuBtn").GetComponent<Button>().interactable);
            // Replay counts as a new attempt: 2 after the first run.
            Assert.Equal(2, hud.Match.Attempt);
            Click("MenuBtn", 20);
            Click("RestartBtn", 20);
            // A confirmed restart from the menu begins attempt 3 at step 1.
            Click("YesBtn", 20);
            Assert.Equal("Step 1 / 5", Text("TrainingCard/Progress"));
            Assert.Equal(3, hud.Match.Attempt);
        }

        [Fact]
        public void MatchResultShowsOutcomeAndReasonAndTheHostRestarts()
        {
            Start(MatchKind.Pvp);
            Assert.False(Shown("ResultModal"));
            // The player (1) surrenders, so the result is a defeat.
            hud.Match.Surrender(1);
            EngineHost.Step();
            Assert.Equal("DEFEAT", Text("ResultModal/Title"));
            Assert.Equal(MatchResultPresenter.GetOutcomeColor(MatchOutcome.Defeat), Find("ResultModal/Title").GetComponent<Text>().color);
            // The reason line comes from the locale entry for surrender.
            Assert.Equal(LocaleAdapter.Get("reason_surrender"), Text("ResultModal/Info"));
            Click("RestartButton", 2);
            Assert.False(Shown("ResultModal"));
            // Restart clears the outcome and hides the modal.
            Assert.Null(hud.Match.Outcome);
        }

        /// <summary>
        /// 605 seconds pass the 600-second Blitz limit, so the result card appears, and leaving it
        /// opens the lobby.
        /// </summary>
        private void Lobby()
        {
            Start(MatchKind.Blitz);
            EngineHost.Step(605, 1f);
            Click("LeaveBtn", 2);
        }

        /// <summary>
        /// Registers an account with password "secret-1" from the lobby's account panel. The inputs
        /// are found by suffix, then typed into by their full paths.
        /// </summary>
        private void Register(string name)
        {
            Click("Online account", 2);
            Click("TabsRow/Create account");
            EngineHost.Type(Path(Find("RegUsername").transform), name);
            EngineHost.Type(Path(Find("RegPassword").transform), "secret-1");
            EngineHost.Type(Path(Find("RegConfirmPassword").transform), "secret-1");
            Click("PrimarySlot/Create account", 2);
        }

        [Fact]
        public void AccountFromTheLobbyRegistersShowsTheCodesOnceAndSignsOut()
        {
            Lobby();
            // Hotkeys return false in the lobby, so Tab does not open the scoreboard there.
            Assert.False(hud.Hotkey("Tab")); // the match HUD's keys rest in the lobby
            Register("vega");
            Assert.Equal("Account created successfully! Signed in as vega.", Text("IdentityStatus"));
            // Code8 is present and matches the recovery-code pattern.
            Assert.Matches("^[a-z2-9]{4}-[a-z2-9]{4}-[a-z2-9]{4}$", Text("RecoveryCodeGrid/Code8/Label"));
            Click("I have saved the codes", 2);
            // After acknowledging, the code grid is gone from the active objects.
            Assert.False(Shown("RecoveryCodeGrid"));
            Click("AuthenticatedAccount/Sign out", 2);
            Assert.True(Shown("LoginPage/Username"));
        }

        /// <summary>
        /// Signs the host in from the lobby and creates a room. A second account joins through the
        /// HUD's own servers with the room's invite and readies on Syndicate. The host then
        /// refreshes, readies and launches. The second account's coordinator is returned so tests
        /// can refresh it.
        /// </summary>
        private PartyCoordinator LaunchedParty()
        {
            Lobby();
            Register("vega");
            Click("I have saved the codes", 2);
            Click("Close / cancel request", 3);
            Click("Create private PvP", 3);
            var friend = new IdentityAdapter(hud.IdentityServer);
            friend.RegisterAsync("rigel", "secret-2").Wait();
            var room = new PartyCoordinator(hud.PartyServer, friend);
            // Wait() makes the join finish before the host refreshes, so the roster includes the
            // second player.
            room.JoinAsync(Find("GeneratedInvite").GetComponent<InputField>().text).Wait();
            room.SetReadyAsync(true, Faction.Syndicate).Wait();
            Click("Refresh server room", 3);
            Click("CurrentRoom/Ready", 3);
            Click("Host: launch match", 3);
            return room;
        }

        [Fact]
        public void PartyLaunchOpensTheMatchHud()
        {
            PartyCoordinator friend = LaunchedParty();
            Assert.False(Shown("PrivatePartyPanel"));
            Assert.Equal("PWR 110/90", Text("EconomyPill/Power"));
            friend.RefreshAsync().Wait();
            // After a refresh, the second player's room holds the same match id as the running HUD
            // match.
            Assert.Equal(friend.Room.Descriptor.Stamp.MatchUid, hud.Match.MatchUid);
            hud.Hotkey("Tab");
            EngineHost.Step(20);
            // The scoreboard lists the host on T1 and the joined player on T2.
            Assert.Equal(new[] { "vega", "T1", "rigel", "T2" }, new[] { "Row_0/Col_0", "Row_0/Col_1", "Row_1/Col_0", "Row_1/Col_1" }.Select(Text));
        }

        [Fact]
        public void OnlineProgressShowsTheMatchAwardAndTheLeaderboard()
        {
            LaunchedParty();
            // The match runs 130 seconds before the surrender, which earns the 44 XP award that
            // the profile checks below.
            EngineHost.Step(130, 1f);
            hud.Match.Surrender(1);
            EngineHost.Step();
            // Escape opens the menu, and true means the key was handled.
            Assert.True(hud.Hotkey("Escape"));
            Click("LeaveButton", 3);
            Click("Online Commander profile", 3);
            Assert.Equal("+44 XP · Saved for this match", Text("MatchAwardFeedback"));
            Click("Online Top Commanders", 3);
            Assert.Contains("rigel", Text("OnlineProgressBody"));
        }

        [Fact]
        public void ProfileAndSavePillShowTheLocalXpAfterAVersusMatch()
        {
            Start(MatchKind.Pvp);
            // The pill reports local saving from the start, because SavePath was set.
            Assert.Equal("Saved on this device", Text("PersistencePill/PillText"));
            EngineHost.Step(130, 1f);
            hud.Match.Surrender(1);
            EngineHost.Step(2);
            Assert.True(hud.Hotkey("P"));
            EngineHost.Step();
            // The local profile holds the same 44 XP after a 130-second match followed by a
            // surrender.
            Assert.Equal("44 XP", Text("DialogPanel/Xp"));
            Assert.True(File.Exists(save));
        }

        [Fact]
        public void BaseAlertShowsWhenTheBaseIsHitAndJumpsTheCameraThere()
        {
            Start(MatchKind.Sandbox);
            Click("SandboxLauncher", 20);
            // Spawning a target causes the base to be hit, which raises the banner that is read
            // after the launcher closes.
            Click("SpawnTargetBtn", 30);
            Click("SandboxLauncher", 2);
            Assert.Equal("Our base is under attack!", Text("BaseAlertBanner/BaseAlertBanner/Label"));
            // The camera moves away first, so the click on the banner must move it back to the
            // base at (160, 160).
            hud.Hotkey("Up");
            hud.Hotkey("Right");
            Click("BaseAlertBanner/BaseAlertBanner");
            var cam = (HudTopDownCamera)hud.RtsCamera;
            Assert.Equal((160.0, 160.0), (cam.X, cam.Z));
            // The banner hides by itself within 300 frames.
            EngineHost.Step(300);
            Assert.False(Shown("BaseAlertBanner/BaseAlertBanner"));
        }

        [Fact]
        public void HoverHintNamesWhatARightClickWouldDo()
        {
            Start(MatchKind.Pvp);
            // Hovering over a unit with nothing selected gives the unit's name.
            EngineHost.MovePointer(760, 380);
            EngineHost.Step(10);
            Assert.Equal("Rifleman", Text("HoverHintCard/HintText"));
            Drag(740, 350, 800, 400);
            // With riflemen selected, the hint names the right-click order: LOAD over this spot
            // and MOVE over open ground.
            EngineHost.MovePointer(810, 460);
            EngineHost.Step(10);
            Assert.Equal("▲ LOAD", Text("HoverHintCard/HintText"));
            EngineHost.MovePointer(600, 600);
            EngineHost.Step(10);
            Assert.Equal("➤ MOVE", Text("HoverHintCard/HintText"));
        }

        [Fact]
        public void DragBoxShowsWhileDraggingAndSelectsWhatItHolds()
        {
            Start(MatchKind.Pvp);
            EngineHost.MovePointer(700, 350);
            EngineHost.PressPointer();
            // The box must already show while the button is held, before the release.
            EngineHost.Step(2);
            EngineHost.MovePointer(820, 420);
            EngineHost.Step(2);
            Assert.True(Shown("SelectionBoxRenderer/DragBox"));
            EngineHost.ReleasePointer();
            EngineHost.Step(20);
            Assert.False(Shown("SelectionBoxRenderer/DragBox"));
            Assert.StartsWith("Selected: 3\n", Text("SelectionPanelRoot/InfoText"));
        }

        [Fact]
        public void IonStormBringsHazeAndJamsTheRadarWhileItLasts()
        {
            Start(MatchKind.Pvp);
            Assert.False(Shown("IonStormEffects/[IonStormHaze]"));
            // The storm starts within 185 seconds.
            EngineHost.Step(185, 1f);
            Assert.True(Shown("[IonStormHaze]/Haze"));
            var corners = new Vector3[4];
            Find("[IonStormHaze]/Haze").GetComponent<RectTransform>().GetWorldCorners(corners);
            // The haze's corners span the whole 1280×720 screen.
            Assert.Equal((0f, 0f, 1280f, 720f), (corners[0].x, corners[0].y, corners[2].x, corners[2].y));
            Assert.Equal("RADAR JAMMED — ION STORM", Text("RadarOffline/Text"));
            // 60 seconds later the storm is over and the radar banner is gone.
            EngineHost.Step(60, 1f);
            Assert.False(Shown("RadarOffline"));
        }
    }
}
