/*
 * Builds and updates the sidebar's production-queue rows, and maps sidebar tabs to producer
 * building ids and captions. HudQueueRowItem.Create assembles one row's UI objects in code under a
 * given parent. It wires the row's cancel button to a caller-supplied callback and returns handles
 * to the widgets. UpdateProgress later uses those handles to resize and recolor the fill bar,
 * keeping the last progress and blocked flag so repeated identical updates do nothing.
 * HudProductionTabs holds no state: it translates between the three production tabs and building
 * ids and gives each tab's caption.
 */
namespace CrystalCommand.UI
{
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// One production-queue row inside the sidebar (unit name + progress bar + cancel X).
    /// </summary>
    internal sealed class HudQueueRowItem
    {
        /// <summary>
        /// Handles kept after Create returns so UpdateProgress and ApplyFonts can reach the row's
        /// widgets; root is the row object placed under the parent passed to Create.
        /// </summary>
        public GameObject root;
        public Text nameLabel;
        public Image barFill;
        public Button cancelButton;

        /// <summary>
        /// Last applied values; _lastProgress starts at -1, so the first UpdateProgress with any
        /// progress of 0 or more counts as a change and is drawn.
        /// </summary>
        private bool _lastBlocked;
        private float _lastProgress = -1f;

        /// <summary>
        /// Sizes depend on touch: larger cancel button and wider right inset. buildingId,
        /// oneBasedIndex and unitId are only used by the cancel callback and the row's object name.
        /// </summary>
        public static HudQueueRowItem Create(
            RectTransform parent,
            long buildingId,
            int oneBasedIndex,
            string unitId,
            string displayName,
            float rowHeight,
            bool touch,
            Font labelFont,
            Font bodyFont,
            System.Action<long, int, string> onCancel)
        {
            var item = new HudQueueRowItem();

            var rowGo = new GameObject("QueueRow_" + oneBasedIndex, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            rowGo.transform.SetParent(parent, false);
            item.root = rowGo;

            var rowRect = rowGo.GetComponent<RectTransform>();
            // Height is pinned on both the rect and the LayoutElement, with flexibleHeight 0, so a
            // parent layout group neither stretches nor shrinks the row.
            rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, rowHeight);

            var layout = rowGo.GetComponent<LayoutElement>();
            layout.minHeight = rowHeight;
            layout.preferredHeight = rowHeight;
            layout.flexibleHeight = 0f;

            var rowBg = rowGo.GetComponent<Image>();
            rowBg.color = new Color(40f / 255f, 40f / 255f, 48f / 255f, 1f);
            // The background ignores raycasts, so within the row only the cancel button takes
            // clicks.
            rowBg.raycastTarget = false;

            float cancelSize = touch ? 40f : 20f;
            // With a 40 button at 6 from the right edge, the touch button covers 6..46 from the
            // right. The label and bar end at 54-6=48, leaving a 2 gap; the non-touch figures are
            // 6..26 and 28.
            float rightInset = touch ? 54f : 34f;

            // Name label
            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(rowGo.transform, false);
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = new Vector2(0f, 1f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            labelRect.pivot = new Vector2(0f, 1f);
            labelRect.anchoredPosition = new Vector2(6f, touch ? -6f : -2f);
            // Anchors stretch horizontally, so a negative sizeDelta.x makes the width the row
            // width minus rightInset, with the left edge 6 in because the pivot x is 0.
            labelRect.sizeDelta = new Vector2(-rightInset, 16f);
            item.nameLabel = labelGo.GetComponent<Text>();
            item.nameLabel.text = displayName;
            item.nameLabel.fontSize = 11;
            item.nameLabel.alignment = TextAnchor.MiddleLeft;
            item.nameLabel.color = new Color(230f / 255f, 230f / 255f, 230f / 255f, 1f);
            item.nameLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            item.nameLabel.verticalOverflow = VerticalWrapMode.Truncate;
            item.nameLabel.raycastTarget = false;

            // Progress bar background
            var barBackGo = new GameObject("BarBack", typeof(RectTransform), typeof(Image));
            barBackGo.transform.SetParent(rowGo.transform, false);
            var barBackRect = barBackGo.GetComponent<RectTransform>();
            barBackRect.anchorMin = new Vector2(0f, 1f);
            barBackRect.anchorMax = new Vector2(1f, 1f);
            barBackRect.pivot = new Vector2(0f, 1f);
            barBackRect.anchoredPosition = new Vector2(6f, touch ? -28f : -22f);
            barBackRect.sizeDelta = new Vector2(-rightInset, 8f);
            var barBack = barBackGo.GetComponent<Image>();
            barBack.color = new Color(20f / 255f, 20f / 255f, 24f / 255f, 1f);
            barBack.raycastTarget = false;

            // Progress bar fill
            var barFillGo = new GameObject("BarFill", typeof(RectTransform), typeof(Image));
            barFillGo.transform.SetParent(barBackGo.transform, false);
            var barFillRect = barFillGo.GetComponent<RectTransform>();
            // Zero anchor width with zero offsets makes the fill empty but full-height inside
            // BarBack; UpdateProgress widens it by moving anchorMax.x.
            barFillRect.anchorMin = Vector2.zero;
            barFillRect.anchorMax = new Vector2(0f, 1f);
            barFillRect.pivot = new Vector2(0f, 0.5f);
            barFillRect.offsetMin = Vector2.zero;
            barFillRect.offsetMax = Vector2.zero;
            item.barFill = barFillGo.GetComponent<Image>();
            item.barFill.color = new Color(90f / 255f, 200f / 255f, 1f, 1f);
            item.barFill.raycastTarget = false;

            // Cancel button
            var cancelGo = new GameObject("CancelButton", typeof(RectTransform), typeof(Image), typeof(Button));
            cancelGo.transform.SetParent(rowGo.transform, false);
            var cancelRect = cancelGo.GetComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(1f, 0.5f);
            cancelRect.anchorMax = new Vector2(1f, 0.5f);
            cancelRect.pivot = new Vector2(1f, 0.5f);
            cancelRect.anchoredPosition = new Vector2(-6f, 0f);
            cancelRect.sizeDelta = new Vector2(cancelSize, cancelSize);
            var cancelBg = cancelGo.GetComponent<Image>();
            cancelBg.color = new Color(120f / 255f, 40f / 255f, 40f / 255f, 1f);
            cancelBg.raycastTarget = true;
            item.cancelButton = cancelGo.GetComponent<Button>();

            long capturedBuilding = buildingId;
            int capturedIndex = oneBasedIndex;
            string capturedUnit = unitId;
            // The building id, index and unit id are fixed at creation, so a row keeps reporting
            // the same index even if its place in the queue changes; a null onCancel makes clicks
            // do nothing.
            item.cancelButton.onClick.AddListener(() => onCancel?.Invoke(capturedBuilding, capturedIndex, capturedUnit));

            var xGo = new GameObject("X", typeof(RectTransform), typeof(Text));
            xGo.transform.SetParent(cancelGo.transform, false);
            var xRect = xGo.GetComponent<RectTransform>();
            xRect.anchorMin = Vector2.zero;
            xRect.anchorMax = Vector2.one;
            xRect.offsetMin = Vector2.zero;
            xRect.offsetMax = Vector2.zero;
            var xText = xGo.GetComponent<Text>();
            xText.text = "x";
            xText.font = labelFont;
            xText.fontSize = 12;
            xText.fontStyle = FontStyle.Bold;
            xText.alignment = TextAnchor.MiddleCenter;
            xText.color = Color.white;
            // The glyph ignores raycasts so clicks on it land on the button's Image.
            xText.raycastTarget = false;

            item.ApplyFonts(labelFont, bodyFont);
            return item;
        }

        /// <summary>
        /// Only the name label is touched here, and it takes bodyFont; the cancel glyph's font is
        /// set directly in Create.
        /// </summary>
        public void ApplyFonts(Font labelFont, Font bodyFont)
        {
            if (nameLabel != null)
            {
                nameLabel.font = bodyFont;
            }
        }

        public void UpdateProgress(float progress, bool isBlocked)
        {
            // Skips layout and color writes when neither value changed, using approximate float
            // comparison.
            if (Mathf.Approximately(progress, _lastProgress) && isBlocked == _lastBlocked)
            {
                return;
            }

            _lastProgress = progress;
            _lastBlocked = isBlocked;

            if (barFill != null)
            {
                // Progress is clamped: 0.25 fills the left quarter of BarBack, and 1.3 or -0.2
                // give full or empty.
                barFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
                // Blocked items show an orange fill; otherwise the fill goes back to the blue set
                // in Create.
                barFill.color = isBlocked
                    ? new Color(200f / 255f, 120f / 255f, 40f / 255f, 1f)
                    : new Color(90f / 255f, 200f / 255f, 1f, 1f);
            }
        }
    }

    /// <summary>Small helpers mapping sidebar tabs to their producer buildings and labels.</summary>
    public static class HudProductionTabs
    {
        /// <summary>
        /// Tabs without a producer, such as Build, give null.
        /// </summary>
        public static string ProducerFor(HudSidebarTab tab) => tab switch
        {
            HudSidebarTab.Infantry => "Barracks",
            HudSidebarTab.Vehicles => "WarFactory",
            HudSidebarTab.Air => "Airfield",
            _ => null,
        };

        /// <summary>
        /// Case-sensitive ordinal match, so "barracks" fails. On failure, tab is set to Build and
        /// false is returned.
        /// </summary>
        public static bool TryTabForProducer(string buildingId, out HudSidebarTab tab)
        {
            if (string.Equals(buildingId, "Barracks", System.StringComparison.Ordinal))
            {
                tab = HudSidebarTab.Infantry; return true;
            }
            if (string.Equals(buildingId, "WarFactory", System.StringComparison.Ordinal))
            {
                tab = HudSidebarTab.Vehicles; return true;
            }
            if (string.Equals(buildingId, "Airfield", System.StringComparison.Ordinal))
            {
                tab = HudSidebarTab.Air; return true;
            }
            tab = HudSidebarTab.Build;
            return false;
        }

        /// <summary>
        /// Only Build goes through LocaleBindings with the optional locale; the other tabs use
        /// fixed captions, and unlisted values give an empty string.
        /// </summary>
        public static string Label(HudSidebarTab tab, UiLocale? locale = null)
            => tab switch
            {
                HudSidebarTab.Build => LocaleBindings.Text("build", locale),
                HudSidebarTab.Infantry => "INF",
                HudSidebarTab.Vehicles => "VEH",
                HudSidebarTab.Air => "AIR",
                _ => string.Empty,
            };
    }
}
