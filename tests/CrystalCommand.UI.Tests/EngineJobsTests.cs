using CrystalCommand.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in is one process-wide world (objects, prefs, time): tests in this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrystalCommand.UI.Tests
{
    /// <summary>Panel-independent jobs run through the engine stand-in's frame loop.</summary>
    public class EngineJobsTests
    {
        public EngineJobsTests() => EngineHost.Reset();

        [Fact]
        public void MenuScrimGivesTheImageItsVignette()
        {
            var canvas = new GameObject("Menu", typeof(RectTransform), typeof(Canvas));
            var scrim = new GameObject("Scrim", typeof(RectTransform), typeof(Image));
            scrim.transform.SetParent(canvas.transform, false);
            Image image = scrim.GetComponent<Image>();

            MenuScrim.Apply(image);
            // One frame is stepped after Apply and before the sprite is read.
            EngineHost.Step();

            Texture2D texture = image.sprite.texture;
            Assert.Equal("MenuScrimVignette", image.sprite.name);
            Assert.Equal(64, texture.width);
            Assert.Equal(Image.Type.Simple, image.type);
            Assert.Equal(Color.white, image.color);
            // Pixels are stored row by row in a 64-wide texture, so index 32 * 64 + 32 = 2080 is
            // row 32, column 32, the centre; index 0 is a corner.
            Color32 centre = texture.GetPixels32()[32 * 64 + 32];
            Color32 corner = texture.GetPixels32()[0];
            Assert.Equal((byte)Mathf.RoundToInt(MenuScrim.CentreAlpha * 255f), centre.a);
            Assert.Equal((byte)Mathf.RoundToInt(MenuScrim.EdgeAlpha * 255f), corner.a);
        }

        [Fact]
        public void BugReportLinkOpensTheContactFormWithVersionAndPlatform()
        {
            WebLink.OpenBugReport();
            // An empty URL must be ignored, since only the bug report link is expected in the
            // list.
            WebLink.OpenUrl("");

            Assert.Equal(new[] { "https://www.game-studio.example/contact/?type=bug&v=1.0.0&platform=LinuxPlayer" }, EngineHost.OpenedUrls);
        }
    }
}
