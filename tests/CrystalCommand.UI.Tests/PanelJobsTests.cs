/*
 * Drives production, minimap and scaling panels through EngineHost frames, then checks their text,
 * callbacks and scale factors. Each test builds a panel on a new GameObject and binds it to a
 * lambda or a small view. EngineHost.Step then lets the panel build or refresh before the
 * assertions read its objects by path.
 */
using System.Collections.Generic;
using CrystalCommand.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CrystalCommand.UI.Tests
{
    /// <summary>Panels bound to small views, run through the engine stand-in's frame loop.</summary>
    public class PanelJobsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with an empty EngineHost
        /// and the English texts its assertions expect.
        /// </summary>
        public PanelJobsTests()
        {
            EngineHost.Reset();
            LocaleAdapter.CurrentLocale = UiLocale.En;
        }

        /// <summary>
        /// A child name without a slash is looked up under the card's TextBlock, so "Name" reads
        /// TextBlock/Name; "Icon/Fallback" is used as given.
        /// </summary>
        private static string CardText(string card, string child) =>
            EngineHost.Find(card).transform.Find(child.Contains('/') ? child : "TextBlock/" + child).GetComponent<Text>().text;

        private static ProductionPanel VehiclesTab(List<string> trained)
        {
            var panel = new GameObject("Sidebar").AddComponent<ProductionPanel>();
            var train = new SnapshotTrainMenuView(true, 7, new IHudBuildEntry[] { new HudBuildEntry("APC", "APC", 600) });
            // trained.Add records each definition id the panel asks to train. The last callback
            // ignores its argument.
            panel.Bind(null, train, trained.Add, (int _) => { });
            panel.SelectTab(HudSidebarTab.Vehicles);
            // One frame lets the panel build the Vehicles cards before callers read them.
            EngineHost.Step();
            return panel;
        }

        [Fact]
        public void UnitCardsShowDefinitionNameCostAndLockedStateAndTrainOnClick()
        {
            var trained = new List<string>();
            VehiclesTab(trained);

            Assert.Equal("APC", CardText("Card_APC", "Name"));
            Assert.Equal("$ 600", CardText("Card_APC", "Price"));
            Assert.Equal("APC", CardText("Card_APC", "Icon/Fallback"));
            // Heavy Tank has no entry in the view, yet it gets a card whose price slot shows the
            // lock requirement instead of a cost.
            Assert.Equal("Heavy Tank", CardText("Card_HeavyTank", "Name"));
            Assert.Equal("Requires Communications Center", CardText("Card_HeavyTank", "Price"));

            Assert.True(EngineHost.Click("Card_APC"));
            Assert.Equal(new[] { "APC" }, trained);
        }

        [Fact]
        public void PanelTextsFollowTheCurrentLocale()
        {
            VehiclesTab(new List<string>());
            Assert.Equal("QUEUE", EngineHost.Find("QueueTitle").GetComponent<Text>().text);

            LocaleAdapter.CurrentLocale = UiLocale.Ro;
            // Only the locale changes here, so the next frame alone must redraw the queue title
            // and the lock text in Romanian.
            EngineHost.Step();

            Assert.Equal("COADĂ", EngineHost.Find("QueueTitle").GetComponent<Text>().text);
            Assert.Equal("Necesită Centru de comunicații", CardText("Card_HeavyTank", "Price"));
        }

        [Fact]
        public void MinimapDropsTheStormStaticWhenNoProjectionComes()
        {
            var view = new CrystalCommand.Core.ViewProjection { Storm = new CrystalCommand.Core.StormSnapshot { Active = true } };
            // Bind takes a lambda that reads view on every call, so setting view to null later
            // makes the panel receive null.
            new GameObject("Minimap").AddComponent<MinimapPanel>().Bind(() => view);
            bool jammed() => System.Linq.Enumerable.Any(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None),
                t => t.name == "RadarStatic" && t.gameObject.activeInHierarchy);
            EngineHost.Step(2);
            Assert.True(jammed());
            view = null;
            EngineHost.Step(2, 1f);
            Assert.False(jammed());
        }

        [Fact]
        public void UiScaleStepSavesAndRescalesEveryConstantPixelSizeCanvas()
        {
            EngineHost.SetScreen(3840, 2160);
            var owned = new GameObject("BuildMenu").AddComponent<BuildPanel>().GetComponent<CanvasScaler>();
            var fixedSize = new GameObject("Menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).GetComponent<CanvasScaler>();
            fixedSize.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The scale steps upward unless it already sits at the maximum, so the clamp can never
            // swallow the change.
            int direction = UiScale.User < UiScale.Max ? 1 : -1;
            float expected = UiScale.Clamp(UiScale.User + direction * UiScale.Step);

            UiScale.StepBy(direction);

            Assert.Equal(expected, PlayerPrefs.GetFloat(UiScale.PrefKey, 0f));
            // On this 3840×2160 screen the panel's own scaler is expected at twice the user scale.
            // The scaler in ScaleWithScreenSize mode keeps a scaleFactor of 1.
            Assert.Equal(2f * expected, owned.scaleFactor, 4);
            Assert.Equal(1f, fixedSize.scaleFactor);
        }
    }
}
