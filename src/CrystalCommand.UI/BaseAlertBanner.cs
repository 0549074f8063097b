/*
 * Builds and runs a HUD alert banner that shows a short message near the top of the canvas for
 * four seconds of unscaled time, pulses its red background, and can move the camera to the alert's
 * world position when clicked. EnsureHierarchy creates the banner objects once, from Awake or on
 * the first Show. Show sets the text, the position and the hide deadline, and Update hides the
 * banner once that deadline passes. Clicks on the banner object go through the relay component to
 * Jump, which calls the callback given to SetJumpAction.
 */
using System;
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    [DisallowMultipleComponent]
    public sealed class BaseAlertBanner : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Measured against unscaled time, so the countdown keeps running while the game is paused
        /// or time-scaled.
        /// </summary>
        public const float ShowSeconds = 4f;

        private static readonly Color BgColor = new Color(0.45f, 0.06f, 0.05f, 0.92f);
        private static readonly Color BorderColor = new Color(1.00f, 0.30f, 0.25f, 1.00f);
        private static readonly Color TextColor = new Color(1.00f, 0.92f, 0.88f, 1.00f);

        private Canvas canvas;
        private GameObject banner;
        private Image background;
        private Text label;
        private Font font;
        /// <summary>
        /// Deadline in unscaled time; once Time.unscaledTime reaches it, Update hides the banner.
        /// </summary>
        private float hideAt;
        /// <summary>
        /// Last valid alert location. It survives a Show with no finite position, so a later
        /// unlocated alert still jumps to the earlier spot.
        /// </summary>
        private WorldPosition? position;
        private Action<WorldPosition> jump;

        public bool IsVisible
        {
            get { return banner != null && banner.activeSelf; }
        }

        public string CurrentText
        {
            get { return label == null ? string.Empty : label.text; }
        }

        public WorldPosition? Position
        {
            get { return position; }
        }

        public void SetJumpAction(Action<WorldPosition> jumpCamera)
        {
            jump = jumpCamera;
        }

        public void SetFonts(Font labelFont, Font bodyFont)
        {
            // labelFont takes priority and bodyFont is the fallback. An existing label is updated
            // now; otherwise the font is used when the hierarchy is built.
            font = labelFont ?? bodyFont;
            if (label != null && font != null)
            {
                label.font = font;
            }
        }

        public void Show(string text, WorldPosition? at)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            EnsureHierarchy();
            if (banner == null)
            {
                return;
            }

            label.text = text;
            // Only a present, finite position replaces the stored one, e.g. Show("a", p) then
            // Show("b", null) still jumps to p.
            position = at.HasValue && at.Value.IsFinite ? at : position;
            // Every Show restarts the full four-second window, even if the banner is already
            // visible.
            hideAt = Time.unscaledTime + ShowSeconds;
            banner.SetActive(true);
            // Moving the banner last among its siblings draws it above them.
            banner.transform.SetAsLastSibling();
        }

        public bool Jump()
        {
            // Returns false without calling anything if the banner is hidden, has no position, or
            // has no callback.
            if (!IsVisible || !position.HasValue || jump == null)
            {
                return false;
            }

            try
            {
                jump(position.Value);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Jump();
        }

        public void Clear()
        {
            // Forgetting the position means a later Show without one cannot jump to a stale
            // location.
            position = null;
            hideAt = 0f;
            if (banner != null)
            {
                banner.SetActive(false);
            }
        }

        private void Awake()
        {
            EnsureHierarchy();
        }

        private void OnDestroy()
        {
            if (banner != null)
            {
                HudCanvasUtil.DestroyOwned(banner);
                banner = null;
            }
        }

        private void EnsureHierarchy()
        {
            if (banner != null)
            {
                return;
            }

            if (HudCanvasUtil.EnsureCanvas(gameObject, out canvas) && canvas != null)
            {
                // The sort order is set only when EnsureCanvas reports success with a non-null
                // canvas.
                canvas.sortingOrder = 11;
            }

            banner = new GameObject(
                "BaseAlertBanner",
                typeof(RectTransform),
                typeof(Image),
                typeof(Outline));
            banner.transform.SetParent(transform, false);

            RectTransform rt = banner.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The top-centre anchor and pivot hang the 380×44 banner 136 units below the parent's
            // top edge.
            rt.anchoredPosition = new Vector2(0f, -136f);
            rt.sizeDelta = new Vector2(380f, 44f);

            background = banner.GetComponent<Image>();
            background.color = BgColor;
            // Clicks land on this image; the relay added below receives them.
            background.raycastTarget = true;

            Outline outline = banner.GetComponent<Outline>();
            outline.effectColor = BorderColor;
            outline.effectDistance = new Vector2(2f, -2f);

            // Clicks hit the child banner object rather than this component's object, so the relay
            // forwards them back to Jump.
            BaseAlertClickRelay relay = banner.AddComponent<BaseAlertClickRelay>();
            relay.Owner = this;

            GameObject labelGo = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(Text));
            labelGo.transform.SetParent(banner.transform, false);

            RectTransform labelRt = labelGo.GetComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(12f, 4f);
            labelRt.offsetMax = new Vector2(-12f, -4f);

            label = labelGo.GetComponent<Text>();
            label.font = font ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = 16;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = TextColor;
            // Keeps the text from blocking clicks meant for the background.
            label.raycastTarget = false;

            // The banner starts hidden; only Show activates it.
            banner.SetActive(false);
        }

        private void Update()
        {
            if (banner == null || !banner.activeSelf)
            {
                return;
            }

            if (hideAt - Time.unscaledTime <= 0f)
            {
                banner.SetActive(false);
                return;
            }

            // pulse swings between 0 and 1 with a period of about 1.05 s (2π/6). The lerp factor
            // pulse*0.5 moves the colour at most halfway toward the brighter red.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            background.color = Color.Lerp(BgColor, new Color(0.70f, 0.10f, 0.08f, 0.95f), pulse * 0.5f);
        }
    }

    internal sealed class BaseAlertClickRelay : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Assigned when the banner creates the relay; while it is null, clicks are ignored.
        /// </summary>
        public BaseAlertBanner Owner;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Owner != null)
            {
                Owner.Jump();
            }
        }
    }
}
