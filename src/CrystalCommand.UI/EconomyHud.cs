/*
 * Shows the player's credits, storage cap and power balance in a pill-shaped bar at the top of the
 * screen, reading values only through a bound IHudEconomyView. Awake or the first Refresh builds
 * the canvas, safe-area root, pill and text nodes once, and Update then calls Refresh every frame.
 * Each Refresh copies the view into a private snapshot and updates the safe area and locale when
 * they change. Text is re-formatted at most every 0.2 seconds and only written when it differs,
 * while the power pulse and layout are applied every frame. Dispose (also run from OnDestroy)
 * stops all of this and destroys the built hierarchy.
 */
using System;
using System.Collections.Generic;
using CrystalCommand.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// 上部の経済 HUD。所持 Credits・保管上限・電力収支を読み取り専用で表示する。
    /// 値は <see cref="IHudEconomyView"/> から得、シム状態を直接読んだり可変にしたりしない。
    /// 窓幅・言語が変わったときだけ寸法と文言を更新する。
    /// </summary>
    public sealed class EconomyHud : MonoBehaviour
    {
        private IHudEconomyView _view;
        private Font _labelFont;
        private Font _bodyFont;
        /// <summary>
        /// Set once by Dispose; after that Refresh, SetVisible and EnsureHierarchy do nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// True when HudCanvasUtil.EnsureCanvas created the canvas rather than reusing a parent
        /// one; passed back to HudCanvasUtil.UpdateScale every frame.
        /// </summary>
        private bool _ownsCanvas;
        private Canvas _canvas;
        private RectTransform _safeAreaRect;

        // Pill ノード
        private RectTransform _pillRect;
        private Image _pillBackground;
        private Outline _pillOutline;
        private Text _creditsText;
        private Text _storageCapText;
        private Text _separatorText;
        private Text _powerText;
        private Text _lowPowerBadgeText;
        private Text _alphaBadgeText;

        // セーフエリアキャッシュ
        private Rect _lastSafeArea;
        /// <summary>
        /// Screen state from the last applied safe area; all start at zero, so the first
        /// UpdateSafeArea with a real screen size applies the layout.
        /// </summary>
        private int _lastScreenWidth;
        private int _lastScreenHeight;
        private float _lastScaleFactor;
        // ロケール追跡
        private UiLocale _lastLocale;
        /// <summary>
        /// Forces the next UpdateTextValues to re-format even when no economy value changed.
        /// </summary>
        private bool _localeDirty;
        // テキストキャッシュ
        private float _textRefreshTimer;
        /// <summary>
        /// Last strings and flags pushed to the Text components, so identical results skip the
        /// assignment.
        /// </summary>
        private string _cachedCreditsText;
        private string _cachedStorageCapText;
        private string _cachedPowerText;
        private bool _cachedStorageFull;
        private bool _cachedLowPower;
        /// <summary>
        /// Raw values behind the current text, compared field by field in UpdateTextValues to
        /// decide whether re-formatting is needed.
        /// </summary>
        private bool _lastRawAvailable;
        /// <summary>
        /// Per-frame copy of the view; all formatting reads this, never the live view, so one
        /// update sees a single consistent set of values.
        /// </summary>
        private EconomySnapshot _snapshot;

        private bool _visible = true;
        /// <summary>
        /// NaN never compares equal, so the first UpdateTextValues after start or
        /// ResetMatchLifecycle always counts as changed.
        /// </summary>
        private double _lastRawCredits = double.NaN;
        private double _lastRawMaxStorage = double.NaN;
        private double _lastRawProduced = double.NaN;
        private double _lastRawConsumed = double.NaN;
        /// <summary>
        /// Not cleared by ResetMatchLifecycle, so each exception type is logged at most once for
        /// the component's lifetime.
        /// </summary>
        private readonly HashSet<Type> _loggedExceptionTypes = new HashSet<Type>();

        private void LogExceptionOnce(Exception ex)
        {
            // HashSet.Add returns false for a type already seen, which suppresses repeat logs from
            // a view that throws every frame.
            if (ex != null && _loggedExceptionTypes.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>経済ビューをバインドする。HUD はここを読むだけ。</summary>
        public void Bind(IHudEconomyView view)
        {
            _view = view;
            // A zero timer makes the Refresh below format text immediately instead of waiting up
            // to 0.2 seconds.
            _textRefreshTimer = 0f;
            Refresh();
        }

        /// <summary>ラベル用と本文用のフォントを差し込む。</summary>
        public void SetFonts(Font labelFont, Font bodyFont)
        {
            _labelFont = labelFont;
            _bodyFont = bodyFont;
            // Before the hierarchy exists the text fields are null and only the fonts are stored;
            // EnsureHierarchy applies them later.
            ApplyFonts();
        }

        /// <summary>経済 HUD の表示・非表示を切り替える。</summary>
        public void SetVisible(bool visible)
        {
            if (_disposed)
                return;
            _visible = visible;

            // If called before the pill exists, only the flag is kept, and EnsureHierarchy applies
            // it when it creates the pill.
            if (_pillRect != null)
                _pillRect.gameObject.SetActive(visible);
        }

        /// <summary>毎フレーム、表示を更新する。</summary>
        public void Refresh()
        {
            if (_disposed) return;

            // The order matters: the hierarchy must exist before safe area and locale touch the
            // texts, and SnapshotView must run before UpdateTextValues reads _snapshot.
            EnsureHierarchy();
            UpdateSafeArea();
            UpdateLocale();
            SnapshotView();
            // Unscaled time keeps text updating while the game is paused or time-scaled; after a
            // refresh the timer is reset to 0.2 seconds.
            _textRefreshTimer -= Time.unscaledDeltaTime;
            if (_textRefreshTimer <= 0f)
            {
                _textRefreshTimer = 0.2f;
                UpdateTextValues();
            }
            // Runs every frame, not on the timer, so the low-power colour animates smoothly.
            UpdatePowerPulse();
            ApplyResourceLayout();
        }

        private void ApplyResourceLayout()
        {
            // Nothing to lay out before EnsureHierarchy has run or after Dispose cleared these
            // references.
            if (_pillRect == null || _safeAreaRect == null) return;
            var safeRect = _safeAreaRect.rect;
            var safeWidth = safeRect.width;
            // Below 640 canvas units the pill switches from an auto-sized row to manual three-row
            // positioning.
            var narrow = safeWidth < 640f;
            var row = _pillRect.GetComponent<HorizontalLayoutGroup>();
            var fitter = _pillRect.GetComponent<ContentSizeFitter>();
            // In narrow mode the layout group and size fitter are turned off so they do not
            // overwrite the manual positions and size set below.
            fitter.enabled = row.enabled = !narrow;
            _separatorText.gameObject.SetActive(!narrow);
            if (narrow)
            {
                // Only the position and size of the rectangle from
                // HudResponsiveLayout.ResourceBounds are used; x and y are applied as offsets from
                // the safe area's top-left corner.
                var bounds = HudResponsiveLayout.ResourceBounds(safeWidth);
                _pillRect.localScale = Vector3.one;
                var anchor = new Vector2(0f, 1f);
                _pillRect.anchorMin = _pillRect.anchorMax = _pillRect.pivot = anchor;
                _pillRect.anchoredPosition = new Vector2(bounds.x, -bounds.y);
                _pillRect.sizeDelta = bounds.size;
                // Leaves 6 units of padding on each side; for example a 300-wide bounds gives a
                // textWidth of 288.
                var textWidth = Mathf.Max(0f, bounds.width - 12f);
                // Credits take their preferred width but at most 62% of the row, with the storage
                // cap filling the rest; for a textWidth of 288 the credits are capped at about
                // 178.6.
                var creditsWidth = Mathf.Min(_creditsText.preferredWidth, textWidth * 0.62f);
                LayoutResourceText(_creditsText, 6f, 1f, creditsWidth, 16f, 14);
                LayoutResourceText(_storageCapText, 6f + creditsWidth, 1f, textWidth - creditsWidth, 16f, 11);
                // The second row holds power text on the left and a 46-wide alpha badge at the
                // right edge, with 4 units between them.
                LayoutResourceText(_powerText, 6f, 18f, textWidth - 50f, 16f, 13);
                LayoutResourceText(_alphaBadgeText, textWidth - 46f, 18f, 46f, 16f, 10);
                // The low-power badge gets its own third row at 34 units from the top, spanning
                // the full text width.
                LayoutResourceText(_lowPowerBadgeText, 6f, 34f, textWidth, 16f, 11);
                return;
            }
            var pillAnchor = new Vector2(0.5f, 1f);
            _pillRect.anchorMin = _pillRect.anchorMax = _pillRect.pivot = pillAnchor;
            _pillRect.anchoredPosition = new Vector2(0f, -6f);
            // Narrow mode turned best-fit on through LayoutResourceText, so the wide branch must
            // switch it off and restore centred overflow settings each frame.
            _creditsText.resizeTextForBestFit = _storageCapText.resizeTextForBestFit = _powerText.resizeTextForBestFit = _lowPowerBadgeText.resizeTextForBestFit = _alphaBadgeText.resizeTextForBestFit = false;
            foreach (var label in new[] { _creditsText, _storageCapText, _separatorText, _powerText, _lowPowerBadgeText, _alphaBadgeText })
            {
                if (label == null) continue;
                label.alignment = TextAnchor.MiddleCenter;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;
            }
            // Fixed wide-mode font sizes; they also replace the sizes set by UpdateSafeArea and by
            // narrow mode.
            _creditsText.fontSize = _separatorText.fontSize = _powerText.fontSize = 18;
            _storageCapText.fontSize = _lowPowerBadgeText.fontSize = 13; _alphaBadgeText.fontSize = 12;

            // The preferred width comes from the enabled HorizontalLayoutGroup and reflects the
            // current text and font sizes.
            var preferred = LayoutUtility.GetPreferredWidth(_pillRect);
            var availableWidth = Mathf.Max(0f, safeWidth - 24f);
            // The pill only shrinks to fit, never grows; for example a safe width of 700 gives 676
            // available, and a preferred width of 800 gives a scale of 0.845.
            var scale = preferred > 0f ? Mathf.Min(1f, availableWidth / preferred) : 1f;
            _pillRect.localScale = new Vector3(scale, scale, 1f);
        }

        private static void LayoutResourceText(Text label, float x, float top, float width, float height, int fontSize)
        {
            var rect = label.rectTransform;
            var anchor = new Vector2(0f, 1f);
            // Anchoring at the top-left lets x and top be used directly as offsets inside the
            // pill.
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
            label.alignment = TextAnchor.MiddleLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.fontSize = fontSize;
            // Best-fit shrinks the text down to 9 but never past the requested size, so long
            // values fit their slot.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 9;
            label.resizeTextMaxSize = fontSize;
        }

        public void ResetMatchLifecycle()
        {
            // Clears every cache and puts NaN in the raw values, so the next UpdateTextValues
            // rewrites all text even if the new match starts with the same numbers.
            _cachedCreditsText = null;
            _cachedStorageCapText = null;
            _cachedPowerText = null;
            _cachedStorageFull = false;
            _cachedLowPower = false;
            _lastRawCredits = double.NaN;
            _lastRawMaxStorage = double.NaN;
            _lastRawProduced = double.NaN;
            _lastRawConsumed = double.NaN;
            _lastRawAvailable = false;
            // Also makes the next format pass run even if the raw comparison somehow matched.
            _localeDirty = true;
            _textRefreshTimer = 0f;
            if (_creditsText != null) _creditsText.text = "$ -";
            if (_storageCapText != null) _storageCapText.text = string.Empty;
            // The same default green that UpdatePowerPulse uses when power is not low.
            if (_powerText != null) { _powerText.text = "PWR -"; _powerText.color = new Color(0.8039216f, 0.9411765f, 0.8039216f, 1f); }
            if (_lowPowerBadgeText != null) _lowPowerBadgeText.gameObject.SetActive(false);
        }

        public void Dispose()
        {
            // Safe to call more than once; OnDestroy calls it even after an explicit Dispose.
            if (_disposed) return;
            _disposed = true;
            // Disabling the component stops Unity from calling Update, and with it Refresh.
            enabled = false;
            ResetMatchLifecycle();
            _view = null;
            if (_safeAreaRect != null)
            {
                // Destroying the SafeArea root also destroys the pill and every text node under
                // it.
                UnityEngine.Object.Destroy(_safeAreaRect.gameObject);
                _safeAreaRect = null;
                _pillRect = null;
            }
        }

        private void Awake()
        {
            EnsureHierarchy();
        }

        private void Update()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void SnapshotView()
        {
            // Starts from default, where IsAvailable is false, so a missing or unavailable view
            // gives placeholder text rather than stale numbers.
            _snapshot = default(EconomySnapshot);

            if (_view == null)
                return;
            try
            {
                // Each property is read from the view once per frame, and all of them only when
                // the view reports it is available.
                if (_view.IsAvailable)
                {
                    _snapshot.IsAvailable = true;
                    _snapshot.Credits = _view.Credits;
                    _snapshot.MaxStorage = _view.MaxStorage;
                    _snapshot.EnergyProduced = _view.EnergyProduced;
                    _snapshot.EnergyConsumed = _view.EnergyConsumed;
                }
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
                // A view that throws partway through is treated as unavailable, not as
                // half-copied.
                _snapshot = default(EconomySnapshot);
            }
        }

        private void EnsureHierarchy()
        {
            // Runs at most once: once _safeAreaRect is set, later calls from Awake or Refresh
            // return immediately.
            if (_disposed || _safeAreaRect != null) return;

            // 親 Canvas を再利用し、無ければ本画面専用の最前面 Canvas を作る（classic UI）。
            _ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out _canvas);

            // セーフエリア適用ルート
            var safeArea = new GameObject("SafeArea", typeof(RectTransform));
            safeArea.transform.SetParent(transform, false);
            _safeAreaRect = safeArea.GetComponent<RectTransform>();
            // Fits the root to the current safe area at once; later changes are tracked by
            // UpdateSafeArea.
            HudSidebarLayout.ApplySafeArea(_safeAreaRect);

            // Pill ノード
            var pill = new GameObject("EconomyPill",
                typeof(RectTransform), typeof(Image), typeof(Outline),
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
            pill.transform.SetParent(_safeAreaRect, false);
            _pillRect = pill.GetComponent<RectTransform>();
            _pillRect.anchorMin = new Vector2(0.5f, 1f);
            _pillRect.anchorMax = new Vector2(0.5f, 1f);
            _pillRect.pivot = new Vector2(0.5f, 1f);
            _pillRect.anchoredPosition = new Vector2(0f, -6f);

            // Pill 背景 + ボーダー
            _pillBackground = pill.GetComponent<Image>();
            _pillBackground.color = new Color(0.078431375f, 0.08627451f, 0.07058824f, 0.92f);
            // Raycast targets are off here and on every text, so the HUD never blocks pointer
            // input to the game below.
            _pillBackground.raycastTarget = false;

            _pillOutline = pill.GetComponent<Outline>();
            _pillOutline.effectColor = new Color(0.27450982f, 0.2901961f, 0.22745098f, 1f);
            _pillOutline.effectDistance = new Vector2(1, -1);

            // 水平レイアウト
            var hLayout = pill.GetComponent<HorizontalLayoutGroup>();
            hLayout.childAlignment = TextAnchor.MiddleCenter;
            hLayout.childForceExpandWidth = false;
            hLayout.childForceExpandHeight = false;
            hLayout.childControlWidth = true;
            hLayout.childControlHeight = true;
            hLayout.spacing = 6f;
            hLayout.padding = new RectOffset(10, 10, 4, 4);

            // コンテンツサイズフィッタ
            var fitter = pill.GetComponent<ContentSizeFitter>();
            // Preferred-size fitting in both directions makes the pill hug its text; narrow mode
            // disables this fitter.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // テキストノード
            _creditsText = CreateText(pill.transform, "Credits", 18, FontStyle.Bold,
                new Color(1f, 0.8039216f, 0.33333334f, 1f));

            _storageCapText = CreateText(pill.transform, "StorageCap", 13, FontStyle.Normal,
                new Color(0.7058824f, 0.7058824f, 0.7058824f, 0.7f));

            // “Credits / Storage” と “Power / Alert” の間の区切り
            _separatorText = CreateText(pill.transform, "Separator", 18, FontStyle.Normal,
                new Color(0.40784314f, 0.43137255f, 0.32941177f, 0.8f));
            _separatorText.text = "|";

            _powerText = CreateText(pill.transform, "Power", 18, FontStyle.Bold,
                new Color(0.8039216f, 0.9411765f, 0.8039216f, 1f));
            _lowPowerBadgeText = CreateText(pill.transform, "LowPowerBadge", 13, FontStyle.Bold,
                new Color(1f, 0.27450982f, 0.27450982f, 1f));
            // Hidden until UpdateTextValues finds production below consumption.
            _lowPowerBadgeText.gameObject.SetActive(false);

            _alphaBadgeText = CreateText(pill.transform, "AlphaBadge", 12, FontStyle.Bold,
                new Color(1f, 0.8039216f, 0.33333334f, 0.9f));
            _alphaBadgeText.text = "[ALPHA]";

            // フォント差し込み
            ApplyFonts();

            // 初期可視状態
            _pillRect.gameObject.SetActive(_visible);
        }

        private Text CreateText(Transform parent, string name, int fontSize,
            FontStyle fontStyle, Color color)
        {
            var textObj = new GameObject(name, typeof(RectTransform), typeof(Text));
            textObj.transform.SetParent(parent, false);

            var text = textObj.GetComponent<Text>();
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.color = color;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;

            return text;
        }

        private void ApplyFonts()
        {
            // Unity's built-in legacy font is used for any slot whose font was not supplied
            // through SetFonts.
            var fallback = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // ラベル（Credits / Power / バッジ） = ラベルフォント / 値・詳細 = 本文フォント
            var headingFont = _labelFont != null ? _labelFont : fallback;
            var detailFont = _bodyFont != null ? _bodyFont : fallback;

            if (_creditsText != null)
                _creditsText.font = headingFont;
            if (_storageCapText != null)
                _storageCapText.font = detailFont;
            if (_separatorText != null)
                _separatorText.font = detailFont;
            if (_powerText != null)
                _powerText.font = headingFont;
            if (_lowPowerBadgeText != null)
                _lowPowerBadgeText.font = headingFont;
            if (_alphaBadgeText != null)
                _alphaBadgeText.font = headingFont;
        }

        private void UpdateSafeArea()
        {
            if (_safeAreaRect == null) return;

            // Scale is updated before scaleFactor is read, so a changed canvas scale is caught in
            // the same frame.
            HudCanvasUtil.UpdateScale(_canvas, _ownsCanvas);
            var scaleFactor = _canvas != null ? _canvas.scaleFactor : 1f;
            // Any change in safe area, screen size or canvas scale reapplies the safe area and
            // font sizes; otherwise nothing runs.
            if (Screen.safeArea != _lastSafeArea ||
                Screen.width != _lastScreenWidth ||
                Screen.height != _lastScreenHeight ||
                !Mathf.Approximately(scaleFactor, _lastScaleFactor))
            {
                _lastSafeArea = Screen.safeArea;
                _lastScreenWidth = Screen.width;
                _lastScreenHeight = Screen.height;
                _lastScaleFactor = scaleFactor;

                HudSidebarLayout.ApplySafeArea(_safeAreaRect);

                // 狭幅では経済テキストを一段小さくする
                var safe = HudSidebarLayout.SafeAreaInCanvasUnits(_canvas);
                var narrow = safe.width < 640f;
                // These sizes last only until ApplyResourceLayout runs later in the same Refresh,
                // which sets its own sizes for both narrow and wide modes.
                _creditsText.fontSize = _powerText.fontSize = _separatorText.fontSize = narrow ? 14 : 18;
                _storageCapText.fontSize = _lowPowerBadgeText.fontSize = narrow ? 11 : 13;
            }
        }

        private void UpdateLocale()
        {
            var current = LocaleAdapter.CurrentLocale;
            // The locale is polled every frame; a switch refreshes the badge wording and forces
            // the next Refresh to re-format text.
            if (current != _lastLocale)
            {
                _lastLocale = current;
                _localeDirty = true;

                if (_lowPowerBadgeText != null)
                    _lowPowerBadgeText.text = LocaleBindings.Text("lowPower", current);
                _textRefreshTimer = 0f;
            }
        }

        private void UpdateTextValues()
        {
            var available = _snapshot.IsAvailable;
            var credits = _snapshot.Credits;
            var maxStorage = _snapshot.MaxStorage;
            var produced = _snapshot.EnergyProduced;
            var consumed = _snapshot.EnergyConsumed;

            // Plain double comparison, so a NaN in the view counts as changed on every tick; the
            // string caches below still stop redundant Text writes.
            var changed = available != _lastRawAvailable
                          || credits != _lastRawCredits
                          || maxStorage != _lastRawMaxStorage
                          || produced != _lastRawProduced
                          || consumed != _lastRawConsumed;
            // With nothing changed and no locale switch, formatting is skipped entirely.
            if (!changed && !_localeDirty)
                return;

            _lastRawAvailable = available;
            _lastRawCredits = credits;
            _lastRawMaxStorage = maxStorage;
            _lastRawProduced = produced;
            _lastRawConsumed = consumed;
            _localeDirty = false;

            // 文字列・警告状態が変わったときだけ Text へ書き込む。
            var creditsText = HudEconomyFormat.Credits(_snapshot);
            // Ordinal comparison avoids culture rules and touches the Text component only when the
            // visible string really differs.
            if (!string.Equals(creditsText, _cachedCreditsText, StringComparison.Ordinal))
            {
                _cachedCreditsText = creditsText;
                _creditsText.text = creditsText;
            }

            var storageCapText = HudEconomyFormat.StorageCap(_snapshot);
            if (!string.Equals(storageCapText, _cachedStorageCapText, StringComparison.Ordinal))
            {
                _cachedStorageCapText = storageCapText;
                _storageCapText.text = storageCapText;
            }

            // Full storage turns the cap text amber; otherwise it goes back to its translucent
            // grey.
            var storageFull = HudEconomyFormat.IsStorageFull(_snapshot);
            if (storageFull != _cachedStorageFull)
            {
                _cachedStorageFull = storageFull;
                _storageCapText.color = storageFull
                    ? new Color(0.9411765f, 0.6745098f, 0.20392157f, 1f)
                    : new Color(0.7058824f, 0.7058824f, 0.7058824f, 0.7f);
            }

            var powerText = HudEconomyFormat.Power(_snapshot);
            if (!string.Equals(powerText, _cachedPowerText, StringComparison.Ordinal))
            {
                _cachedPowerText = powerText;
                _powerText.text = powerText;
            }

            // The badge is shown or hidden only when the low-power state flips; UpdatePowerPulse
            // handles its colour.
            var lowPower = HudEconomyFormat.IsLowPower(_snapshot);
            if (lowPower != _cachedLowPower)
            {
                _cachedLowPower = lowPower;
                _lowPowerBadgeText.gameObject.SetActive(lowPower);
                // The wording is re-read when the badge appears, using the locale last seen by
                // UpdateLocale.
                if (lowPower)
                    _lowPowerBadgeText.text = LocaleBindings.Text("lowPower", _lastLocale);
            }
        }

        private void UpdatePowerPulse()
        {
            if (_cachedLowPower)
            {
                // pulse runs from 0 to 1 at 7 radians per second, a cycle of about 0.9 seconds.
                var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 7f);
                // Red stays full while green moves between 70/255 and 140/255 and blue between
                // 70/255 and 110/255; for example a pulse of 0.5 gives green 105/255 and blue
                // 90/255.
                var color = new Color(1f, (70f + 70f * pulse) / 255f, (70f + 40f * pulse) / 255f, 1f);
                if (_powerText != null)
                    _powerText.color = color;
                if (_lowPowerBadgeText != null)
                    _lowPowerBadgeText.color = color;
            }
            else
            {
                // Only the power text needs a reset here, because the badge is hidden whenever
                // power is not low.
                if (_powerText != null)
                    _powerText.color = new Color(0.8039216f, 0.9411765f, 0.8039216f, 1f);
            }
        }

        /// <summary>
        /// Implements IHudEconomyView so the snapshot can be passed straight to the
        /// HudEconomyFormat methods in place of the live view.
        /// </summary>
        private struct EconomySnapshot : IHudEconomyView
        {
            public bool IsAvailable { get; set; }
            public double Credits { get; set; }
            public double MaxStorage { get; set; }
            public double EnergyProduced { get; set; }
            public double EnergyConsumed { get; set; }
        }
    }
}
