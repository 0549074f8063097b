/*
 * Checks the account, party, online progress, profile and save-pill panels against real client
 * adapters. The adapters talk to in-process servers that share one IdentityServer. Tests drive the
 * panels the way a player would, by typing and clicking along full object paths and stepping
 * frames, and then read the rendered texts. The local-save tests write to a temporary folder
 * unique to each instance, which Dispose deletes. They reset EngineHost between loads, so only
 * what reached the disk survives.
 */
using System;
using System.IO;
using CrystalCommand.Core;
using CrystalCommand.Networking;
using CrystalCommand.Platform;
using CrystalCommand.Platform.Game;
using CrystalCommand.Servers;
using CrystalCommand.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CrystalCommand.UI.Tests
{
    /// <summary>The account, party, online progress, profile and save-pill panels bound to the clients and their server stand-ins.</summary>
    public class ServicePanelsTests : IDisposable
    {
        /// <summary>
        /// Path prefixes for the sign-in panel: Sign reaches its header and footer, and SignPages
        /// reaches the scrolling pages inside it.
        /// </summary>
        private const string Sign = "Account/IdentitySafeArea/SignInBlocker/SignInPanel/";
        private const string SignPages = Sign + "AccountScroll/Content/";
        private const string Online = "Online/OnlineProgressSafeArea/OnlineProgressBlocker/OnlineProgressPanel/ScrollViewport/Content/";
        /// <summary>
        /// Shared by every adapter and server a test creates, so an account registered through one
        /// client is known to all the others.
        /// </summary>
        private readonly IdentityServer identityServer = new IdentityServer();
        /// <summary>
        /// A GUID keeps the folder of each test instance apart from the others, so parallel runs
        /// cannot read each other's saves.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cc-save-" + Guid.NewGuid().ToString("N"));

        public ServicePanelsTests()
        {
            EngineHost.Reset();
            LocaleAdapter.CurrentLocale = UiLocale.En;
        }

        /// <summary>
        /// Deletes the save folder and everything in it, but only if a test created it.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static string Text(string path) => EngineHost.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// The status line of the identity pages, where each sign-in, sign-out, register or reset
        /// reports its result.
        /// </summary>
        private static string Status => Text(SignPages + "IdentityStatus");

        /// <summary>
        /// Opens a fresh sign-in panel, registers a fixed username with password "secret-1" through
        /// the register form, and returns the recovery codes shown afterwards. Tests that sign in
        /// with "secret-1" depend on that password.
        /// </summary>
        private SignInPanel RegisteredAccount(out string[] codes)
        {
            var panel = new GameObject("Account").AddComponent<SignInPanel>();
            panel.Bind(new IdentityAdapter(identityServer));
            panel.Show();
            EngineHost.Step();
            // The header tab and the footer button share the label "Create account". The tab
            // switches the panel to the register page, and the footer button submits the form.
            EngineHost.Click(Sign + "Header/TabsRow/Create account");
            EngineHost.Type(SignPages + "RegisterPage/RegUsername", "vega");
            EngineHost.Type(SignPages + "RegisterPage/RegPassword", "secret-1");
            EngineHost.Type(SignPages + "RegisterPage/RegConfirmPassword", "secret-1");
            EngineHost.Click(Sign + "Footer/PrimarySlot/Create account");
            EngineHost.Step();
            codes = new string[IdentityServer.RecoveryCodeCount];
            // The code labels are numbered from 1 (Code1 to CodeN), while the array is indexed
            // from 0.
            for (int i = 0; i < codes.Length; i++) codes[i] = Text(SignPages + "RecoveryCodes/RecoveryCodeGrid/Code" + (i + 1) + "/Label");
            return panel;
        }

        /// <summary>
        /// Signs in as the username that RegisteredAccount creates.
        /// </summary>
        private static void SignIn(string password)
        {
            EngineHost.Type(SignPages + "LoginPage/Username", "vega");
            EngineHost.Type(SignPages + "LoginPage/Password", password);
            EngineHost.Click(Sign + "Footer/PrimarySlot/Sign in");
            EngineHost.Step();
        }

        [Fact]
        public void RegisterShowsTheCodesOnceThenSignOutAndSignInAgain()
        {
            SignInPanel panel = RegisteredAccount(out string[] codes);
            Assert.Equal("Account created successfully! Signed in as vega.", Status);
            // Each code is three groups of four characters from a-z and 2-9, joined by hyphens.
            Assert.All(codes, code => Assert.Matches("^[a-z2-9]{4}-[a-z2-9]{4}-[a-z2-9]{4}$", code));
            // Putting the codes into a set drops duplicates, so an equal count means every code is
            // distinct.
            Assert.Equal(codes.Length, new System.Collections.Generic.HashSet<string>(codes).Count);

            EngineHost.Click(Sign + "Footer/PrimarySlot/I have saved the codes");
            panel.Hide();
            panel.Show();
            EngineHost.Step();
            // After the codes are acknowledged and the panel is reopened, no object in the whole
            // tree may still hold a code.
            Assert.DoesNotContain(codes[0], EngineHost.PrintTree());
            Assert.StartsWith("Signed in as vega", Text(SignPages + "AuthenticatedAccount/Label"));

            EngineHost.Click(SignPages + "AuthenticatedAccount/Sign out");
            EngineHost.Step();
            Assert.Equal("You have been signed out.", Status);

            // The wrong password must fail before the right one succeeds, which shows the check
            // compares the password and does not only look for a known username.
            SignIn("wrong-pass");
            Assert.Equal("Username or password is incorrect.", Status);
            SignIn("secret-1");
            Assert.Equal("Signed in successfully as vega!", Status);
        }

        [Fact]
        public void RecoveryCodeResetsThePasswordOnlyOnce()
        {
            RegisteredAccount(out string[] codes);
            EngineHost.Click(Sign + "Footer/PrimarySlot/I have saved the codes");
            EngineHost.Click(SignPages + "AuthenticatedAccount/Sign out");
            // Both attempts use the same code, codes[3]. The first sets "renewed-0", and the
            // second, which asks for "renewed-1", must be rejected because that code is already
            // used.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                EngineHost.Click(SignPages + "LoginPage/Use a recovery code");
                EngineHost.Type(SignPages + "Recovery/RecoveryUsername", "vega");
                EngineHost.Type(SignPages + "Recovery/RecoveryCode", codes[3]);
                EngineHost.Type(SignPages + "Recovery/NewPassword", "renewed-" + attempt);
                EngineHost.Click(Sign + "Footer/PrimarySlot/Reset password");
                EngineHost.Step();
            }
            Assert.Equal("The recovery code is not valid or was already used.", Status);

            // The sign-in checks below prove the outcome: the old password fails and "renewed-0"
            // works, so only the first reset took effect.
            EngineHost.Click(SignPages + "Recovery/Back to sign in");
            SignIn("secret-1");
            Assert.Equal("Username or password is incorrect.", Status);
            SignIn("renewed-0");
            Assert.Equal("Signed in successfully as vega!", Status);
        }

        /// <summary>
        /// Registers an account synchronously on the shared identity server with password
        /// "secret-1", so servers built on it accept the returned adapter's session at once.
        /// </summary>
        private IdentityAdapter Commander(string name)
        {
            var adapter = new IdentityAdapter(identityServer);
            adapter.RegisterAsync(name, "secret-1").GetAwaiter().GetResult();
            return adapter;
        }

        [Fact]
        public void SecondPlayerJoinsByCodeBothReadyAndTheHostLaunches()
        {
            // Two panels on root objects named "Host" and "Guest" share one party server, and the
            // root name tells their paths apart.
            var partyServer = new PartyServer(identityServer);
            IdentityAdapter hostIdentity = Commander("host"), guestIdentity = Commander("guest");
            var host = new GameObject("Host").AddComponent<PartyPanel>();
            var guest = new GameObject("Guest").AddComponent<PartyPanel>();
            host.Bind(new PartyCoordinator(partyServer, hostIdentity));
            guest.Bind(new PartyCoordinator(partyServer, guestIdentity));
            PartyMatchDescriptor launched = null;
            // The host's callback stores the launched descriptor, so the test can inspect what a
            // launch produced.
            host.OnMatchLaunched = d => launched = d;
            host.Show();
            guest.Show();
            EngineHost.Step();
            const string Content = "/PartySafeArea/PartyBlocker/PrivatePartyPanel/ScrollViewport/Content/";

            EngineHost.Click("Host" + Content + "CreateOrJoin/Create private PvP");
            EngineHost.Step();
            string code = EngineHost.Find("Host" + Content + "CurrentRoom/GeneratedInvite").GetComponent<InputField>().text;
            Assert.Matches("^[A-Z2-9]{8}$", code);
            // The guest types the invite in lower case, so joining must accept the code whatever
            // its case.
            EngineHost.Type("Guest" + Content + "CreateOrJoin/InviteInput", code.ToLowerInvariant());
            EngineHost.Click("Guest" + Content + "CreateOrJoin/Join private room");
            // One click on Side puts the guest on Syndicate, as the roster row below shows.
            EngineHost.Click("Guest" + Content + "CurrentRoom/Side");
            EngineHost.Click("Guest" + Content + "CurrentRoom/Ready");
            // The host sees the guest's join, side and ready state only after a refresh and a
            // frame.
            EngineHost.Click("Host" + Content + "Refresh server room");
            EngineHost.Step();
            Assert.Equal("guest · Syndicate", Text("Host" + Content + "CurrentRoom/ServerRoster/Row_1/Name"));
            Assert.Equal("Ready", Text("Host" + Content + "CurrentRoom/ServerRoster/Row_1/Pill/Text"));
            // Launch is refused while the host is not ready. Click returns false and does not
            // throw, so the button is present but cannot be used.
            Assert.False(EngineHost.Click("Host" + Content + "CurrentRoom/Host: launch match"));
            // Find throws ArgumentException for a missing path, so this checks that the guest's
            // panel has no launch button at all.
            Assert.Throws<ArgumentException>(() => EngineHost.Find("Guest" + Content + "CurrentRoom/Host: launch match"));

            EngineHost.Click("Host" + Content + "CurrentRoom/Ready");
            EngineHost.Step();
            Assert.True(EngineHost.Click("Host" + Content + "CurrentRoom/Host: launch match"));

            Assert.NotNull(launched);
            Assert.Equal(MatchKind.Pvp, launched.Kind);
            // Players keep join order, host first, and the host gets team 1 while the guest gets
            // team 2.
            Assert.Equal(new[] { "host", "guest" }, Array.ConvertAll(new[] { launched.Players[0], launched.Players[1] }, p => p.Name));
            Assert.Equal(1, launched.TeamFor(hostIdentity.Account.AccountId));
            Assert.Equal(2, launched.TeamFor(guestIdentity.Account.AccountId));
        }

        [Fact]
        public void LeaderboardShowsTheRecordedPlayersInPagesOf25()
        {
            var profileServer = new MatchProfileServer(identityServer);
            IdentityAdapter viewer = null;
            // Registers 26 commanders and records one coop match each. Commander i gets a match
            // lasting 60·(i+2) seconds, so later commanders earn more XP and rank higher.
            for (int i = 0; i < 26; i++)
            {
                IdentityAdapter player = Commander("cmdr" + i);
                // The first registered commander becomes the viewer. The lambda below reads its
                // session token each time the client needs it.
                viewer = viewer ?? player;
                MatchStamp.TryCreate(i + 1, 7, 0, out MatchStamp stamp);
                profileServer.RecordMatch(stamp, "coop", 60.0 * (i + 2), new[] { player.Account.AccountId }, null);
            }
            var panel = new GameObject("Online").AddComponent<OnlineProgressPanel>();
            panel.Bind(profileServer.Connect(() => viewer.SessionToken));
            panel.ShowLeaderboard();
            EngineHost.Step();

            string first = Text(Online + "OnlineProgressBody");
            // The expected totals rise by 2 XP per commander, from 104 for cmdr0 up to 154 for
            // cmdr25, so rank 1 is the last one registered.
            Assert.StartsWith("Lifetime online XP · not a PvP rating\n1. cmdr25 · Level 2 · 154 XP\n2. cmdr24 · Level 2 · 152 XP\n", first);
            Assert.Contains("25. cmdr1 · Level 2 · 106 XP\n", first);
            // With 25 rows per page, 26 commanders make two pages: ranks 1 to 25, then rank 26
            // alone.
            Assert.Equal("Page 1 of 2 · 26 commanders in loaded Top 50", Text(Online + "LoadedLeaderboardSummary"));

            Assert.True(EngineHost.Click(Online + "Next page"));
            EngineHost.Step();
            Assert.Equal("Lifetime online XP · not a PvP rating\n26. cmdr0 · Level 2 · 104 XP\n", Text(Online + "OnlineProgressBody"));
            // Next page returns false on the last page.
            Assert.False(EngineHost.Click(Online + "Next page"));
        }

        [Fact]
        public void OnlineProfileShowsConfirmedProgressAndTheEndedMatchAward()
        {
            var profileServer = new MatchProfileServer(identityServer);
            IdentityAdapter vega = Commander("vega"), rigel = Commander("rigel");
            MatchStamp.TryCreate(1, 7, 0, out MatchStamp won);
            MatchStamp.TryCreate(2, 7, 0, out MatchStamp brief);
            // Both matches pit the first account against the second, but the 300-second match
            // earns an award and the 60-second one does not.
            profileServer.RecordMatch(won, "pvp", 300.0, new[] { vega.Account.AccountId }, new[] { rigel.Account.AccountId });
            profileServer.RecordMatch(brief, "pvp", 60.0, new[] { vega.Account.AccountId }, new[] { rigel.Account.AccountId });
            var panel = new GameObject("Online").AddComponent<OnlineProgressPanel>();
            panel.Bind(profileServer.Connect(() => vega.SessionToken));
            panel.SetMatchContext(won);
            panel.ShowProfile();
            EngineHost.Step();

            // Only one of the two recorded matches counts as eligible, and its 110 XP puts the
            // profile at level 2.
            Assert.StartsWith("Confirmed online progress\nLevel 2 · 110 lifetime XP\nPvP: 1 eligible matches · 1 wins · 0 losses\n", Text(Online + "OnlineProgressBody"));
            Assert.Equal("+110 XP · Saved for this match", Text(Online + "MatchAwardFeedback"));
            // Moving the match context to the short match changes only the award line, and a frame
            // redraws it.
            panel.SetMatchContext(brief);
            EngineHost.Step();
            Assert.Equal("This match did not qualify for an online XP award.", Text(Online + "MatchAwardFeedback"));
        }

        /// <summary>
        /// Builds a progress store on a file in the test folder, or with no storage when file is
        /// null. It loads the store, then binds a save pill and an open profile panel to it through
        /// lambdas, so later awards appear on the next frame.
        /// </summary>
        private LocalProgressStore Store(string file)
        {
            var store = new LocalProgressStore(file == null ? null : Path.Combine(folder, file));
            store.Load();
            new GameObject("Pill").AddComponent<LocalPersistenceView>().Bind(() => store.Status);
            var profile = new GameObject("Profile").AddComponent<ProfilePanel>();
            // The profile snapshot is built from the store's status, its record and the current
            // locale on every read.
            profile.Bind(() => LocalPersistenceAdapter.ToProfileSnapshot(store.Status, store.Record, LocaleAdapter.CurrentLocale));
            profile.SetOpen(true);
            return store;
        }

        [Fact]
        public void ProfileShowsLevelAndXpFromTheLocalSave()
        {
            // Awards 250 XP, then resets EngineHost so that only what was written to the file
            // reaches the second store.
            Store("progress.sav").Award(250);
            EngineHost.Reset();
            Store("progress.sav");
            EngineHost.Step();

            Assert.Equal("Level 2", Text("Profile/SafeArea/DialogPanel/Level"));
            Assert.Equal("250 XP", Text("Profile/SafeArea/DialogPanel/Xp"));
            // 250 XP at level 2 leaves 150 of the 200 XP that level needs, so the bar fill below
            // is 150 / 200 = 0.75.
            Assert.Equal("150 / 200 XP to the next level", Text("Profile/SafeArea/DialogPanel/ProgressText"));
            Assert.Equal(0.75f, EngineHost.Find("Profile/SafeArea/DialogPanel/ProgressBarBg/BarFill").GetComponent<Image>().fillAmount);
        }

        [Fact]
        public void PillShowsOfflineWithoutStorage()
        {
            // A null file name gives the store no path, and the pill must report that progress is
            // not kept.
            Store(null);
            EngineHost.Step();
            Assert.Equal("Offline — not saved\nStorage unavailable — progress not kept", Text("Pill/LocalPersistenceSafeArea/PersistencePill/PillText"));
        }

        [Fact]
        public void DamagedSaveFallsBackToTheBackupAndANewerSaveIsLeftUntouched()
        {
            LocalProgressStore store = Store("progress.sav");
            // Two separate awards give two saves, so after the second one a backup exists that
            // still holds the 150 XP total.
            store.Award(150);
            store.Award(100);
            // Replaces the main file with hand-written content that claims 99999 XP. The loader
            // rejects it and falls back to the backup's 150 XP, not this total and not the 250
            // saved last.
            File.WriteAllText(Path.Combine(folder, "progress.sav"), "cc-local-progress\nschema=1\nrevision=2\ntotalXp=99999\nchecksum=00\n");
            EngineHost.Reset();
            Store("progress.sav");
            EngineHost.Step();
            Assert.Equal("Saved on this device\nRecovered from backup save", Text("Pill/LocalPersistenceSafeArea/PersistencePill/PillText"));
            Assert.Equal("150 XP", Text("Profile/SafeArea/DialogPanel/Xp"));

            // A file that declares a higher schema number than the store writes.
            string newer = "cc-local-progress\nschema=2\nwhatever\n";
            File.WriteAllText(Path.Combine(folder, "newer.sav"), newer);
            EngineHost.Reset();
            // The award is made but must not be written: the file keeps exactly its original text.
            Store("newer.sav").Award(500);
            EngineHost.Step();
            Assert.Equal("Save not compatible\nSave from a newer version kept untouched — not saving", Text("Pill/LocalPersistenceSafeArea/PersistencePill/PillText"));
            Assert.Equal(newer, File.ReadAllText(Path.Combine(folder, "newer.sav")));
        }
    }
}
