using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using CrystalCommand.UI;
using UnityEngine;
using Xunit;

namespace CrystalCommand.UI.Tests
{
    /// <summary>Job 21: the headless helpers' rules and branches.</summary>
    public class HelperJobsTests : IDisposable
    {
        public HelperJobsTests() => EngineHost.Reset();

        public void Dispose()
        {
            EngineHost.SetScreen(1920, 1080);
            Screen.fullScreenMode = FullScreenMode.Windowed;
        }

        private sealed class Economy : IHudEconomyView
        {
            public bool IsAvailable { get; set; } = true;
            public double Credits { get; set; }
            /// <summary>
            /// Fixed at zero; none of the tests here read it.
            /// </summary>
            public double MaxStorage => 0d;
            public double EnergyProduced { get; set; }
            public double EnergyConsumed { get; set; }
        }

        [Fact]
        public void ToastThrottlesARepeatLongerThanANewRefusalAndHidesAfterItsDuration()
        {
            var toast = new ToastPresenter(duration: 3f, sameThrottle: 1f, diffThrottle: 0.5f);

            // With duration 3, same throttle 1 and new-refusal throttle 0.5: None is never shown;
            // the repeat at 10.6 is only 0.6 after the first and is dropped; a different refusal
            // at 10.6 is past 0.5 and shows.
            Assert.False(toast.PushRefusal(SafeRefusal.None, UiLocale.En, 10f));
            Assert.True(toast.PushRefusal(SafeRefusal.InsufficientCredits, UiLocale.En, 10f));
            Assert.False(toast.PushRefusal(SafeRefusal.InsufficientCredits, UiLocale.En, 10.6f));
            Assert.True(toast.PushRefusal(SafeRefusal.LimitReached, UiLocale.En, 10.6f));
            Assert.Equal("Limit reached", toast.CurrentText);
            // The last toast started at 10.6, so it is visible until 10.6 + 3 = 13.6: shown at
            // 13.5, gone at 13.7.
            Assert.True(toast.IsVisible(13.5f));
            Assert.False(toast.IsVisible(13.7f));
        }

        [Fact]
        public void PowerShakesRedOnlyInADeficitAndCreditsShowThousands()
        {
            var economy = new Economy { Credits = 12345.9, EnergyProduced = 40, EnergyConsumed = 60 };
            var deficit = HudPresenter.FormatPower(economy, 0f);
            economy.EnergyProduced = 60;
            var even = HudPresenter.FormatPower(economy, 0f);

            Assert.Equal("⚡ 40/60", deficit.Text);
            Assert.True(deficit.Shaking);
            Assert.True(deficit.TextColor.r > deficit.TextColor.g);
            Assert.Equal("⚡ 60/60", even.Text);
            Assert.False(even.Shaking);
            // 12345.9 shows as 12,345, so the fraction is cut rather than rounded.
            Assert.Equal("$ 12,345", HudPresenter.FormatCredits(economy));
            economy.IsAvailable = false;
            // With the economy unavailable both readouts show a dash instead of numbers.
            Assert.Equal("⚡ -", HudPresenter.FormatPower(economy, 0f).Text);
            Assert.Equal("$ -", HudPresenter.FormatCredits(economy));
        }

        [Fact]
        public void SafeAreaFitterAnchorsToTheScreenSafeAreaAndReflowsOnlyWhenItChanges()
        {
            var notch = new Rect(100f, 50f, 1850f, 900f);
            EngineHost.SetScreen(2000, 1000, notch);
            var fitter = new GameObject("Hud", typeof(RectTransform)).AddComponent<SafeAreaFitter>();
            var rt = fitter.GetComponent<RectTransform>();
            int changes = 0;
            fitter.Changed += _ => changes++;
            EngineHost.Step();

            // Insets on a 2000 × 1000 screen are left 100, right 50, bottom 50, top 50; by default
            // the larger side inset is used on both sides, so x runs 100/2000 = 0.05 to 0.95, and
            // y runs 50/1000 = 0.05 to 0.95.
            Assert.Equal(new Vector2(0.05f, 0.05f), rt.anchorMin);
            Assert.Equal(new Vector2(0.95f, 0.95f), rt.anchorMax);
            SafeAreaInsets insets = SafeAreaMath.Insets(notch, new Vector2(2000f, 1000f));
            Assert.Equal((100f, 50f, 50f, 50f), (insets.Left, insets.Right, insets.Bottom, insets.Top));

            EngineHost.Step();
            // A second frame with an unchanged safe area fires no new event.
            Assert.Equal(1, changes);
            fitter.SymmetricHorizontal = false;
            EngineHost.SetScreen(2000, 1000, new Rect(0f, 0f, 1900f, 1000f));
            EngineHost.Step();
            Assert.Equal(2, changes);
            Assert.Equal(new Vector2(0f, 0f), rt.anchorMin);
            // Without the symmetric rule a safe area of 0..1900 by 0..1000 maps to x 0 to 0.95 and
            // y 0 to 1.
            Assert.Equal(new Vector2(0.95f, 1f), rt.anchorMax);
        }

        private static PanelFocusOrder Focus(List<string> focused)
        {
            var order = new PanelFocusOrder();
            // Arguments are a name, a sort order, an availability check and the focus action;
            // Score is never available.
            order.Register("Settings", 3, () => true, () => focused.Add("Settings"));
            order.Register("Build", 1, () => true, () => focused.Add("Build"));
            order.Register("Score", 2, () => false, () => focused.Add("Score"));
            return order;
        }

        [Fact]
        public void FocusOrderStepsByOrderSkippingUnavailablePanelsAndWraps()
        {
            var focused = new List<string>();
            PanelFocusOrder order = Focus(focused);

            Assert.True(order.Next());
            Assert.True(order.Next());
            Assert.True(order.Next());
            Assert.True(order.Previous());
            // By order Build (1) comes first, Score (2) is skipped, then Settings (3), wrapping
            // back to Build, and Previous returns to Settings.
            Assert.Equal(new[] { "Build", "Settings", "Build", "Settings" }, focused);
            // An empty order has nothing to focus and reports false.
            Assert.False(new PanelFocusOrder().Next());
        }

        [Fact]
        public void FocusOrderPreviousFromNothingFocusesTheLastPanel()
        {
            var focused = new List<string>();
            PanelFocusOrder order = Focus(focused);

            Assert.True(order.Previous());
            Assert.Equal("Settings", order.Current);
        }

        [Fact]
        public void LabelFitCutsToTheWidthOrCharacterCountWithoutSplittingASurrogatePair()
        {
            Func<string, float> tenPerChar = s => s.Length * 10f;

            // At ten units per character "Construct…" is ten characters, exactly the width of 100;
            // "Barracks" fits whole.
            Assert.Equal("Construct…", LabelFit.FitToWidth("Construction Yard", 100f, tenPerChar));
            Assert.Equal("Barracks", LabelFit.FitToWidth("Barracks", 100f, tenPerChar));
            // The measure throws here, yet the test expects the six-character "Const…" for a width
            // of 60 instead of an exception.
            Assert.Equal("Const…", LabelFit.FitToWidth("Construction Yard", 60f, s => throw new InvalidOperationException()));
            // The emoji takes two UTF-16 units, so keeping three units would split it; the cut
            // falls back to "ab" before the ellipsis.
            Assert.Equal("ab…", LabelFit.Ellipsize("ab\U0001F600cd", 4));
        }

        [Fact]
        public void HitAreasGrowToTheTouchMinimumOnlyAlongFixedAxes()
        {
            // A NaN size counts as below the minimum and becomes 44; 60 is already enough.
            Assert.Equal(new Vector2(44f, 60f), HitAreaUtil.EnsureMinimum(new Vector2(float.NaN, 60f)));

            var rt = new GameObject("Btn", typeof(RectTransform)).GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            // The x anchors stretch across the parent, so -10 is relative and left alone; only the
            // fixed height 20 is raised to 44.
            rt.sizeDelta = new Vector2(-10f, 20f);

            Assert.True(HitAreaUtil.ApplyMinimum(rt));
            Assert.Equal(new Vector2(-10f, 44f), rt.sizeDelta);
            // A second call finds the minimum already met and reports false.
            Assert.False(HitAreaUtil.ApplyMinimum(rt));
        }

        [Fact]
        public void UnitIconsResolveTheSyndicatePictureFirstThenThePlainOne()
        {
            Sprite Pic() => Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
            Sprite apc = Pic(), syndicateApc = Pic(), tank = Pic();
            var set = ScriptableObject.CreateInstance<UnitIconSet>();
            set.SetEntries(new[]
            {
                new UnitIconEntry { Id = "APC", Sprite = apc },
                new UnitIconEntry { Id = "F2_APC", Sprite = syndicateApc },
                new UnitIconEntry { Id = "Tank", Sprite = null },
                new UnitIconEntry { Id = "Tank", Sprite = tank },
            });

            // Syndicate tries the "F2_" prefixed id first; the Player faction gets the plain
            // entry.
            Assert.Same(syndicateApc, UnitIconKeys.Resolve(Faction.Syndicate, "APC", set.Find));
            Assert.Same(apc, UnitIconKeys.Resolve(Faction.Player, "APC", set.Find));
            // Tank has no prefixed entry, so the plain one is used; of the two Tank entries the
            // one with a null sprite does not win.
            Assert.Same(tank, UnitIconKeys.Resolve(Faction.Syndicate, "Tank", set.Find));
            // Lookup is case-sensitive: "apc" finds nothing.
            Assert.Null(set.Find("apc"));
        }

        [Fact]
        public void DesktopResolutionCyclesThroughTheOfferedSizesAndFullscreenToggles()
        {
            EngineHost.SetScreen(1920, 1080);

            // Starting from 1920 × 1080, one step forward gives 1280 × 720; the screen is reset so
            // the step back also starts from 1920 × 1080 and gives 1600 × 900.
            DesktopDisplay.Cycle(1);
            Assert.Equal("1280 × 720", DesktopDisplay.CurrentLabel);
            EngineHost.SetScreen(1920, 1080);
            DesktopDisplay.Cycle(-1);
            Assert.Equal("1600 × 900", DesktopDisplay.CurrentLabel);
            DesktopDisplay.ToggleFullscreen();
            Assert.True(DesktopDisplay.IsFullscreen);
        }

        [Fact]
        public void LocaleFormatFillsSupportedPlaceholdersAndLeavesTheRestLiteral()
        {
            // "%05.1f" pads 3.14159 to 003.1, "%%" gives a percent sign, "%s" takes "ok" and "%d"
            // cuts 7.9 to 7; "%x" is not supported and the last "%d" has no argument left, so both
            // stay as written.
            Assert.Equal("003.1% ok 7 %x %d", LocaleBindings.FormatTemplate("%05.1f%% %s %d %x %d", 3.14159, "ok", 7.9));
        }
    }
}
