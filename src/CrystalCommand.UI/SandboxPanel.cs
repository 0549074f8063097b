/*
 * Builds and drives a runtime uGUI tools panel for a sandbox match. A launcher button opens a
 * scrollable panel with unit/building counts, optional spawn controls, four option toggles, and
 * Reset/Leave actions that need confirming. The host wires it up through Bind, SetCounts,
 * SetSpawnTools, SetFonts and the visibility setters, and host callbacks run through guarded
 * wrappers so a throwing callback is logged instead of breaking the UI. EnsureHierarchy builds the
 * tree once, LayoutPanel positions it, and UpdateTextsAndStates rewrites texts and states; Update
 * reaches that through Refresh, throttled to every 0.25 s unless the locale changes, while user
 * actions call ForceSync to redraw at once. A pending confirmation is shared state that blocks
 * toggles, spawn clicks, Reset and Leave until Yes or Cancel clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    public sealed class SandboxPanel : MonoBehaviour
    {
        /// <summary>
        /// Exception types already logged by LogExceptionOnce, kept per panel instance, so a
        /// callback that keeps throwing the same type logs only its first occurrence.
        /// </summary>
        private readonly HashSet<Type> loggedExceptionTypes = new HashSet<Type>();
        /// <summary>
        /// Shared English/Romanian strings with ordinal key matching. Entries with {n} placeholders
        /// are filled by string.Format in UpdateTextsAndStates: sandbox_counts with 12, 200, 5, 100
        /// gives "Units 12/200 • Buildings 5/100".
        /// </summary>
        private static readonly Dictionary<string, LocalizedText> Literals = new Dictionary<string, LocalizedText>(StringComparer.Ordinal)
        {
            { "sandbox_tools", new LocalizedText("Sandbox tools", "Unelte Sandbox") },
            { "sandbox_counts", new LocalizedText("Units {0}/{1} • Buildings {2}/{3}", "Unități {0}/{1} • Clădiri {2}/{3}") },
            { "sandbox_limits", new LocalizedText("Building limit includes 3 neutral derricks. No crates. No XP.", "Limita clădirilor include 3 extractoare neutre. Fără lăzi. Fără XP.") },
            { "sandbox_freeCredits", new LocalizedText("Free credits", "Credite libere") },
            { "sandbox_unlockTech", new LocalizedText("Unlock tech", "Tech deblocat") },
            { "sandbox_revealFog", new LocalizedText("Reveal map", "Hartă vizibilă") },
            { "sandbox_instant", new LocalizedText("Instant build/production", "Construcție/producție instant") },
            { "sandbox_reset", new LocalizedText("Reset scene", "Resetează scena") },
            { "sandbox_exit", new LocalizedText("Return to lobby", "Revino în lobby") },
            { "sandbox_confirm", new LocalizedText("Confirm: {0}?", "Confirmi: {0}?") },
            { "sandbox_yes", new LocalizedText("Confirm", "Confirmă") },
            { "sandbox_no", new LocalizedText("Cancel", "Anulează") },
            { "sandbox_on", new LocalizedText("ON", "DA") },
            { "sandbox_off", new LocalizedText("OFF", "NU") },
            { "unavailable", new LocalizedText("Unavailable", "Indisponibil") },
            { "sandbox_spawn", new LocalizedText("Spawn units at screen centre", "Creează unități în centrul ecranului") },
            { "sandbox_spawnOwn", new LocalizedText("SPAWN", "CREEAZĂ") },
            { "sandbox_spawnTarget", new LocalizedText("TARGET", "ȚINTĂ") },
        };

        /// <summary>
        /// Picks the Romanian text only for UiLocale.Ro and English for every other locale. An
        /// unknown key comes back as the key itself, so a missing entry shows up in the UI instead
        /// of throwing.
        /// </summary>
        private static string GetLiteral(string key, UiLocale locale)
        {
            if (Literals.TryGetValue(key, out LocalizedText res))
                return locale == UiLocale.Ro ? res.Ro : res.En;
            return key;
        }

        // --- Spawn tools (Sandbox only; optional so non-Sandbox modes stay unchanged) ---
        public bool HasSpawnTools => spawnOwn != null;

        /// <summary>
        /// Stores the six spawn callbacks and reruns the layout so the spawn row is shown.
        /// HasSpawnTools depends only on spawnOwnSide, so passing null there hides the whole row
        /// even if the others are set. ForceSync then fills the unit name and count texts right
        /// away instead of waiting for the throttled Refresh.
        /// </summary>
        public void SetSpawnTools(Func<string> unitName, Action nextUnit, Func<int> count, Action toggleCount, Action spawnOwnSide, Action spawnTargetSide)
        {
            if (disposed) return;
            spawnUnitName = unitName;
            spawnNextUnit = nextUnit;
            spawnCount = count;
            spawnToggleCount = toggleCount;
            spawnOwn = spawnOwnSide;
            spawnTarget = spawnTargetSide;
            EnsureHierarchy();
            LayoutPanel();
            ForceSync();
        }

        /// <summary>
        /// Starts far in the past so the first throttled spawn click is never rejected.
        /// </summary>
        private double lastSpawnTime = -100;

        /// <summary>
        /// Runs one spawn callback from a button click. Clicks are ignored while a Reset/Leave
        /// confirmation is pending or when the callback is unset. With throttle on, a click within
        /// 0.15 s of the last accepted one is dropped: a click at 10.00 s runs, one at 10.10 s is
        /// ignored, one at 10.16 s runs. Unlike SafeInvoke, exceptions here are logged on every
        /// occurrence.
        /// </summary>
        private void OnSpawnButton(Action action, bool throttle)
        {
            if (pendingConfirm != ConfirmAction.None || action == null) return;
            var now = Time.unscaledTime;
            if (throttle)
            {
                if (now - lastSpawnTime < 0.15) return;
                lastSpawnTime = now;
            }
            try { action(); }
            catch (Exception ex) { Debug.LogException(ex); }
            // Redraws at once so the unit name or count text shows what the callback changed;
            // Refresh alone could wait up to 0.25 s.
            ForceSync();
        }

        /// <summary>
        /// True only when the panel is both requested open and actually active, so
        /// SetVisible(false) makes this false even though isPanelOpen stays set.
        /// </summary>
        public bool IsOpen => !disposed && isPanelOpen && panelRootObj != null && panelRootObj.activeSelf;

        /// <summary>
        /// view supplies the current options on each redraw, and setOptions receives a whole new
        /// options object on each toggle. reset and leave run only after the inline confirmation.
        /// This ends with Refresh rather than ForceSync, so the first display of the bound values
        /// can lag by up to 0.25 s.
        /// </summary>
        public void Bind(Func<SandboxOptionsDefinition> view, Action<SandboxOptionsDefinition> setOptions, Action reset, Action leave)
        {
            if (disposed) return;
            viewProvider = view;
            setOptionsHandler = setOptions;
            resetHandler = reset;
            leaveHandler = leave;
            Refresh();
        }

        /// <summary>
        /// The providers are polled on each redraw, and the limits are only displayed, not enforced
        /// here. Nothing is redrawn here, so new numbers appear at the next Refresh pass. The
        /// counts line stays hidden unless both providers are non-null.
        /// </summary>
        public void SetCounts(Func<int> units, Func<int> buildings, int uLimit, int bLimit)
        {
            if (disposed) return;
            unitCountProvider = units;
            buildingCountProvider = buildings;
            unitLimit = uLimit;
            buildingLimit = bLimit;
        }

        /// <summary>
        /// ApplyFonts splits the two fonts: labelFont goes to the launcher, title, button and
        /// prompt texts, and bodyFont goes to counts, notes and row labels.
        /// </summary>
        public void SetFonts(Font label, Font body)
        {
            if (disposed) return;
            labelFont = label;
            bodyFont = body;
            ApplyFonts();
        }

        /// <summary>
        /// Switches row height between 44 (touch) and 32, launcher height between 44 and 36, and
        /// confirm box height between 94 and 78, then reruns the layout.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (disposed) return;
            touchLayout = touch;
            LayoutPanel();
        }

        /// <summary>
        /// Hides or shows the whole tool, launcher included. The panel and viewport are active only
        /// when both visible and open, so the open state survives a hide/show cycle.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (disposed) return;
            isVisible = visible;
            if (launcherObj != null) launcherObj.SetActive(isVisible);
            if (panelRootObj != null) panelRootObj.SetActive(isVisible && isPanelOpen);
            if (toolsViewport != null) toolsViewport.gameObject.SetActive(isVisible && isPanelOpen);
        }

        /// <summary>
        /// Closing also drops any pending confirmation, so reopening never shows a stale prompt.
        /// Opening forces an immediate redraw so the panel does not show texts from before it was
        /// closed.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (disposed) return;
            isPanelOpen = open;
            if (panelRootObj != null) panelRootObj.SetActive(isVisible && isPanelOpen);
            if (toolsViewport != null) toolsViewport.gameObject.SetActive(isVisible && isPanelOpen);
            if (!isPanelOpen) pendingConfirm = ConfirmAction.None;
            else ForceSync();
        }

        /// <summary>
        /// Returns the panel to a fresh state between matches: closed, no pending confirmation, and
        /// the debounce, reset-cooldown and refresh clocks rewound. The first click and refresh of
        /// the next match are therefore not throttled by the previous one.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            if (disposed) return;
            SetOpen(false);
            pendingConfirm = ConfirmAction.None;
            lastActionTime = -100;
            lastResetTime = -100;
            lastRefreshTime = -100;
        }

        /// <summary>
        /// Calling this a second time does nothing. Disabling the component stops Update, and
        /// nulling the bound option, reset, leave and count delegates drops the panel's references
        /// to them.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            enabled = false;

            viewProvider = null;
            setOptionsHandler = null;
            resetHandler = null;
            leaveHandler = null;
            unitCountProvider = null;
            buildingCountProvider = null;

            // The safe-area object parents both the launcher and the viewport, so destroying it
            // removes the whole tree. Otherwise the two roots are destroyed one by one.
            if (safeAreaObj != null)
            {
                Destroy(safeAreaObj);
                safeAreaObj = null;
                safeAreaRect = null;
            }
            else
            {
                if (launcherObj != null) Destroy(launcherObj);
                if (panelRootObj != null) Destroy(panelRootObj);
            }

            launcherObj = null;
            launcherRect = null;
            launcherText = null;
            panelRootObj = null;
            panelRect = null;
        }

        /// <summary>
        /// Unity calls this when the GameObject is destroyed, so teardown runs even if the host
        /// never calls Dispose.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        // --- Bindings and state ---
        private Func<SandboxOptionsDefinition> viewProvider;
        private Action<SandboxOptionsDefinition> setOptionsHandler;
        private Action resetHandler;
        private Action leaveHandler;
        private Func<int> unitCountProvider;
        private Func<int> buildingCountProvider;
        private Font labelFont;
        private Font bodyFont;
        private bool touchLayout;
        private bool isPanelOpen;
        private bool disposed;
        /// <summary>
        /// While this is Reset or Leave, toggles, spawn clicks and the Reset/Leave buttons are
        /// blocked and the confirm box is shown.
        /// </summary>
        private ConfirmAction pendingConfirm;

        // --- Internal UI components ---
        private bool canvasChecked;
        /// <summary>
        /// Holds the result of HudCanvasUtil.EnsureCanvas, which is passed back into
        /// HudCanvasUtil.UpdateScale on each rescale.
        /// </summary>
        private bool ownsCanvas;
        private Canvas ownedCanvas;
        /// <summary>
        /// Last seen safe area, screen size and canvas scale. The layout is redone only when one of
        /// them changes.
        /// </summary>
        private Rect lastScreenSafeArea;
        private Vector2 lastScreenSize;
        private float lastScaleFactor;

        private GameObject safeAreaObj;
        private RectTransform safeAreaRect;

        private GameObject launcherObj;
        private RectTransform launcherRect;
        private Text launcherText;

        /// <summary>
        /// panelRootObj is the scroll content inside toolsViewport, not the viewport itself;
        /// visibility changes toggle both.
        /// </summary>
        private GameObject panelRootObj;
        private RectTransform panelRect;
        private RectTransform toolsViewport;
        private ScrollRect toolsScroll;

        private Text titleText;
        private RectTransform titleRect;

        private Text countsText;
        private RectTransform countsRect;

        private Text limitsNoteText;
        private RectTransform limitsNoteRect;

        private Button freeCreditsBtn;
        private Text freeCreditsBtnText;
        private Text freeCreditsLabelText;

        private Button unlockTechBtn;
        private Text unlockTechBtnText;
        private Text unlockTechLabelText;

        private Button revealFogBtn;
        private Text revealFogBtnText;
        private Text revealFogLabelText;

        private Button instantBtn;
        private Text instantBtnText;
        private Text instantLabelText;

        private Button resetBtn;
        private RectTransform resetBtnRect;
        private Text resetBtnText;

        private Button leaveBtn;
        private RectTransform leaveBtnRect;
        private Text leaveBtnText;

        private GameObject confirmBoxObj;
        private RectTransform confirmBoxRect;
        private Text confirmPromptText;
        private Button confirmYesBtn;
        private RectTransform confirmYesBtnRect;
        private Text confirmYesText;
        private Button confirmNoBtn;
        private RectTransform confirmNoBtnRect;
        private Text confirmNoText;

        // --- Spawn tools widgets (Sandbox only) ---
        private Func<string> spawnUnitName;
        private Action spawnNextUnit;
        private Func<int> spawnCount;
        private Action spawnToggleCount;
        private Action spawnOwn;
        private Action spawnTarget;
        private Text spawnTitleText;
        private RectTransform spawnTitleRect;
        private Button spawnUnitBtn, spawnCountBtn, spawnOwnBtn, spawnTargetBtn;
        private RectTransform spawnUnitRect, spawnCountRect, spawnOwnRect, spawnTargetRect;
        private Text spawnUnitText, spawnCountText, spawnOwnText, spawnTargetText;

        /// <summary>
        /// Shown in the counts line until SetCounts supplies other limits.
        /// </summary>
        private int unitLimit = 200;
        private int buildingLimit = 100;

        private bool isVisible = true;

        /// <summary>
        /// Debounce and cooldown clocks in unscaled seconds. The value -100 lets the first action
        /// pass every check.
        /// </summary>
        private double lastActionTime = -100;
        private double lastResetTime = -100;
        private float lastRefreshTime = -100;
        /// <summary>
        /// Together with lastRefreshTime = -100 (more than 0.25 s before any real time), this makes
        /// the first Refresh always rebuild the texts.
        /// </summary>
        private UiLocale lastLocale = (UiLocale)(-1);

        /// <summary>
        /// Indexed 0..3 in the order free credits, unlock tech, reveal fog, instant;
        /// OnToggleClicked uses the same indexes.
        /// </summary>
        private readonly RectTransform[] toggleRowRects = new RectTransform[4];
        private readonly RectTransform[] toggleBtnRects = new RectTransform[4];

        /// <summary>
        /// Builds the hierarchy as soon as the component wakes, so the launcher exists before any
        /// host call.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        /// <summary>
        /// Calls Refresh every frame. Its throttle limits text rebuilding, but the scale and
        /// safe-area check still runs each frame.
        /// </summary>
        private void Update()
        {
            if (disposed) return;
            Refresh();
        }

        /// <summary>
        /// EnsureHierarchy and the safe-area check run on every call. The text and state rebuild is
        /// skipped when the locale is unchanged and less than 0.25 s has passed. After a refresh at
        /// 5.00 s, a call at 5.20 s returns early, one at 5.26 s rebuilds, and a locale switch at
        /// 5.10 s rebuilds at once.
        /// </summary>
        public void Refresh()
        {
            if (disposed) return;
            EnsureHierarchy();
            UpdateScaleAndSafeArea();

            UiLocale locale = LocaleAdapter.CurrentLocale;
            float t = Time.unscaledTime;
            if (locale == lastLocale && (t - lastRefreshTime < 0.25f))
            {
                return;
            }

            lastLocale = locale;
            lastRefreshTime = t;

            UpdateTextsAndStates(locale);
        }

        /// <summary>
        /// Same as Refresh without the throttle. It restarts the 0.25 s window so the next Update
        /// does not repeat the work.
        /// </summary>
        private void ForceSync()
        {
            if (disposed) return;
            EnsureHierarchy();
            UpdateScaleAndSafeArea();
            UiLocale locale = LocaleAdapter.CurrentLocale;
            lastLocale = locale;
            lastRefreshTime = Time.unscaledTime;
            UpdateTextsAndStates(locale);
        }

        /// <summary>
        /// Builds the whole UI tree once. A non-null safeAreaObj marks it as built, so repeated
        /// calls from Awake, Refresh and the setters return straight away.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (disposed || safeAreaObj != null) return;

            // Unset fonts fall back to Unity's built-in legacy runtime font, so every Text can
            // render.
            Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (labelFont == null) labelFont = builtin;
            if (bodyFont == null) bodyFont = builtin;

            // Everything below is parented under this rect, which HudSidebarLayout.ApplySafeArea
            // positions, so all layout offsets are relative to it.
            safeAreaObj = new GameObject("SafeArea", typeof(RectTransform));
            safeAreaObj.transform.SetParent(transform, false);
            safeAreaRect = safeAreaObj.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(safeAreaRect);

            // 1. Launcher button
            launcherObj = new GameObject("SandboxLauncher", typeof(RectTransform), typeof(Image), typeof(Button));
            launcherObj.transform.SetParent(safeAreaRect, false);
            launcherRect = launcherObj.GetComponent<RectTransform>();

            Image launcherImg = launcherObj.GetComponent<Image>();
            launcherImg.color = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.95f);

            Button launcherBtn = launcherObj.GetComponent<Button>();
            // The launcher only flips the open state; SetOpen handles visibility and clears any
            // pending confirmation.
            launcherBtn.onClick.AddListener(() => SetOpen(!isPanelOpen));

            GameObject labelObj = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelObj.transform.SetParent(launcherObj.transform, false);
            RectTransform labelRect = labelObj.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.sizeDelta = Vector2.zero;
            launcherText = labelObj.GetComponent<Text>();
            launcherText.alignment = TextAnchor.MiddleCenter;
            launcherText.color = new Color(1f, 200f / 255f, 90f / 255f);
            launcherText.font = labelFont;
            launcherText.fontSize = 14;

            // 2. Scrollable viewport + panel content
            GameObject viewport = new GameObject(
                "SandboxToolsViewport",
                typeof(RectTransform),
                typeof(Image),
                typeof(RectMask2D),
                typeof(ScrollRect));
            viewport.transform.SetParent(safeAreaRect, false);
            toolsViewport = viewport.GetComponent<RectTransform>();
            // Top-left pivot and anchors let LayoutPanel place the viewport with a positive x and
            // a negative y offset from the safe area's top-left corner.
            toolsViewport.pivot = toolsViewport.anchorMin = toolsViewport.anchorMax = new Vector2(0f, 1f);
            viewport.GetComponent<Image>().color = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.95f);
            toolsScroll = viewport.GetComponent<ScrollRect>();
            toolsScroll.horizontal = false;
            toolsScroll.vertical = true;
            // Scrolling is vertical only, clamped, and clipped by RectMask2D. The content height
            // computed in LayoutPanel decides whether there is anything to scroll.
            toolsScroll.movementType = ScrollRect.MovementType.Clamped;
            toolsScroll.scrollSensitivity = 48f;
            toolsScroll.viewport = toolsViewport;

            GameObject contentObj = new GameObject("SandboxPanelRoot", typeof(RectTransform), typeof(Image));
            contentObj.transform.SetParent(toolsViewport, false);
            // The content object is the panel root, and its Image paints the background behind the
            // rows.
            toolsScroll.content = contentObj.GetComponent<RectTransform>();
            panelRect = contentObj.GetComponent<RectTransform>();
            panelRootObj = contentObj;

            Image panelImg = contentObj.GetComponent<Image>();
            panelImg.color = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.95f);

            // Title
            titleText = CreateText(contentObj.transform, "Title", 16, FontStyle.Bold, new Color(1f, 200f / 255f, 90f / 255f), TextAnchor.UpperLeft);
            titleRect = titleText.rectTransform;

            // Unit/building counts indicator
            countsText = CreateText(contentObj.transform, "Counts", 12, FontStyle.Normal, Color.white, TextAnchor.UpperLeft);
            countsRect = countsText.rectTransform;

            // --- Spawn tools row (Sandbox only; created once, toggled by HasSpawnTools) ---
            spawnTitleText = CreateText(contentObj.transform, "SpawnTitle", 11, FontStyle.Normal,
                new Color(200f/255f,200f/255f,190f/255f), TextAnchor.MiddleLeft);
            spawnTitleRect = spawnTitleText.rectTransform;

            Color sandboxAction = new Color(50f/255f,54f/255f,66f/255f);
            Color sandboxOwn = new Color(70f/255f,120f/255f,60f/255f);
            Color sandboxTarget = new Color(120f/255f,60f/255f,50f/255f);

            // The unit and count buttons cycle the selection without throttling. The own/target
            // spawn buttons pass throttle=true, so a second click within 0.15 s is dropped.
            spawnUnitBtn = CreateMiniButton(contentObj.transform, "SpawnUnitBtn", out spawnUnitRect, sandboxAction, out spawnUnitText,
                () => OnSpawnButton(spawnNextUnit, false));
            spawnCountBtn = CreateMiniButton(contentObj.transform, "SpawnCountBtn", out spawnCountRect, sandboxAction, out spawnCountText,
                () => OnSpawnButton(spawnToggleCount, false));
            spawnOwnBtn = CreateMiniButton(contentObj.transform, "SpawnOwnBtn", out spawnOwnRect, sandboxOwn, out spawnOwnText,
                () => OnSpawnButton(spawnOwn, true));
            spawnTargetBtn = CreateMiniButton(contentObj.transform, "SpawnTargetBtn", out spawnTargetRect, sandboxTarget, out spawnTargetText,
                () => OnSpawnButton(spawnTarget, true));
            // Best fit shrinks long unit names from 12 down to 8 points so they fit the button.
            spawnUnitText.resizeTextForBestFit = true;
            spawnUnitText.resizeTextMinSize = 8;
            spawnUnitText.resizeTextMaxSize = 12;

            // Toggles
            CreateToggleRow(contentObj.transform, 0, "FreeCredits", out toggleRowRects[0], out freeCreditsLabelText, out freeCreditsBtn, out toggleBtnRects[0], out freeCreditsBtnText, () => OnToggleClicked(0));
            CreateToggleRow(contentObj.transform, 1, "UnlockTech", out toggleRowRects[1], out unlockTechLabelText, out unlockTechBtn, out toggleBtnRects[1], out unlockTechBtnText, () => OnToggleClicked(1));
            CreateToggleRow(contentObj.transform, 2, "RevealFog", out toggleRowRects[2], out revealFogLabelText, out revealFogBtn, out toggleBtnRects[2], out revealFogBtnText, () => OnToggleClicked(2));
            CreateToggleRow(contentObj.transform, 3, "Instant", out toggleRowRects[3], out instantLabelText, out instantBtn, out toggleBtnRects[3], out instantBtnText, () => OnToggleClicked(3));

            // Limits note
            limitsNoteText = CreateText(contentObj.transform, "LimitsNote", 11, FontStyle.Italic, new Color(180f / 255f, 180f / 255f, 180f / 255f), TextAnchor.UpperLeft);
            limitsNoteRect = limitsNoteText.rectTransform;

            // Reset
            resetBtn = CreateActionButton(contentObj.transform, "ResetBtn", out resetBtnRect, out resetBtnText, () => RequestConfirm(ConfirmAction.Reset));

            // Leave
            leaveBtn = CreateActionButton(contentObj.transform, "LeaveBtn", out leaveBtnRect, out leaveBtnText, () => RequestConfirm(ConfirmAction.Leave));

            // Custom confirmation prompt (inline, self-contained)
            confirmBoxObj = new GameObject("ConfirmBox", typeof(RectTransform), typeof(Image));
            confirmBoxObj.transform.SetParent(contentObj.transform, false);
            confirmBoxRect = confirmBoxObj.GetComponent<RectTransform>();
            confirmBoxObj.GetComponent<Image>().color = new Color(30f / 255f, 34f / 255f, 44f / 255f, 0.98f);

            // The prompt and both buttons sit inside the confirm box, so hiding the box hides all
            // three together.
            confirmPromptText = CreateText(confirmBoxObj.transform, "Prompt", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);

            confirmYesBtn = CreateMiniButton(confirmBoxObj.transform, "YesBtn", out confirmYesBtnRect, new Color(70f / 255f, 120f / 255f, 60f / 255f), out confirmYesText, ExecuteConfirmedAction);
            // Cancel clears the pending action and redraws, so toggles and buttons become usable
            // again at once.
            confirmNoBtn = CreateMiniButton(confirmBoxObj.transform, "NoBtn", out confirmNoBtnRect, new Color(90f / 255f, 50f / 255f, 50f / 255f), out confirmNoText, () =>
            {
                pendingConfirm = ConfirmAction.None;
                ForceSync();
            });

            // Starts hidden; UpdateTextsAndStates shows it only while a confirmation is pending.
            confirmBoxObj.SetActive(false);

            // The initial active state follows the current flags. A panel built while closed, the
            // default, starts with only the launcher showing.
            panelRootObj.SetActive(isVisible && isPanelOpen);
            toolsViewport.gameObject.SetActive(isVisible && isPanelOpen);
            launcherObj.SetActive(isVisible);

            LayoutPanel();
        }

        /// <summary>
        /// Ensures a canvas once. Whenever the safe area, screen size or canvas scale changes, it
        /// rescales the canvas, reapplies the safe area and reruns the layout. Each helper call is
        /// wrapped in its own try, so a failure in one does not stop the others or the layout.
        /// </summary>
        private void UpdateScaleAndSafeArea()
        {
            try
            {
                if (!canvasChecked)
                {
                    ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out ownedCanvas);
                    if (ownsCanvas && ownedCanvas != null)
                        ownedCanvas.sortingOrder = 14;
                    // Set only after EnsureCanvas returns, so a call that throws is retried on the
                    // next pass.
                    canvasChecked = true;
                }
            }
            catch { }

            Rect currentSafeArea = Screen.safeArea;
            Vector2 currentSize = new Vector2(Screen.width, Screen.height);
            // Without a canvas reference the scale is taken as 1, so only safe-area and
            // screen-size changes trigger a relayout.
            float currentScale = (ownedCanvas != null) ? ownedCanvas.scaleFactor : 1f;

            // The stored values start at their defaults, so the first call normally lays out.
            // Mathf.Approximately keeps tiny float differences in the scale from causing
            // relayouts.
            if (currentSafeArea != lastScreenSafeArea || currentSize != lastScreenSize || !Mathf.Approximately(currentScale, lastScaleFactor))
            {
                lastScreenSafeArea = currentSafeArea;
                lastScreenSize = currentSize;
                lastScaleFactor = currentScale;

                try
                {
                    if (ownedCanvas != null)
                        HudCanvasUtil.UpdateScale(ownedCanvas, ownsCanvas);
                }
                catch { }

                try
                {
                    if (safeAreaRect != null)
                        HudSidebarLayout.ApplySafeArea(safeAreaRect);
                }
                catch { }

                LayoutPanel();
            }
        }

        /// <summary>
        /// Places every element top-down from a running offset curY and sets the content height
        /// from it. In the non-touch layout without spawn tools the content is 428 units tall: 12
        /// top, 26 title, 26 counts, 4×38 toggles, 2, 40 note, 38 reset, 42 leave, 90 confirm box.
        /// The spawn block adds 60 on one row or 96 on two.
        /// </summary>
        private void LayoutPanel()
        {
            if (panelRect == null || safeAreaRect == null) return;

            float rowH = touchLayout ? 44f : 32f;
            float launcherH = touchLayout ? 44f : 36f;

            if (launcherRect != null)
            {
                launcherRect.anchorMin = new Vector2(0f, 1f);
                launcherRect.anchorMax = new Vector2(0f, 1f);
                launcherRect.pivot = new Vector2(0f, 1f);
                launcherRect.anchoredPosition = new Vector2(12f, -HudResponsiveLayout.SandboxLauncherTop(safeAreaRect.rect.width));
                // The launcher is at most 160 wide and shrinks to the safe width minus 12 units on
                // each side, never below zero.
                launcherRect.sizeDelta = new Vector2(Mathf.Min(160f, Mathf.Max(0f, safeAreaRect.rect.width - 24f)), launcherH);
            }

            float safeW = safeAreaRect.rect.width;
            float safeH = safeAreaRect.rect.height;
            // padTop is negative: the viewport starts 8 units below the launcher's bottom edge,
            // whatever top offset HudResponsiveLayout returns.
            float padTop = -HudResponsiveLayout.SandboxLauncherTop(safeW) - launcherH - 8f;
            const float panelWidth = 340f;
            // On safe widths under 640, 184 units are kept free beside the panel instead of 24. A
            // safe width of 1000 gives 340 (capped), 500 gives 316, and 400 gives 216, which is
            // below SpawnSingleRowMinWidth and switches the spawn controls to two rows.
            float widthLimit = safeW < 640f ? safeW - 184f : safeW - 24f;
            float panelW = Mathf.Min(panelWidth, Mathf.Max(0f, widthLimit));
            toolsViewport.anchoredPosition = new Vector2(12f, padTop);
            // The viewport fills the safe-area height left below the launcher, minus an 8-unit
            // bottom margin. Taller content scrolls.
            toolsViewport.sizeDelta = new Vector2(panelW, Mathf.Max(0f, safeH + padTop - 8f));
            panelRect.anchorMin = new Vector2(0f, 1f);
            panelRect.anchorMax = new Vector2(0f, 1f);
            panelRect.pivot = new Vector2(0f, 1f);
            panelRect.anchoredPosition = Vector2.zero;

            // Vertical flow
            float curY = -12f;
            if (titleRect != null)
            {
                SetRect(titleRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, 22f));
            }
            // The step is applied whether or not the element exists, so the positions below stay
            // the same.
            curY -= 26f;

            if (countsRect != null)
            {
                SetRect(countsRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, 18f));
            }
            // Space for the counts is kept even when that text is hidden for lack of providers.
            curY -= 26f;

            // Spawn widgets are shown or hidden here on every layout, so SetSpawnTools only needs
            // to rerun the layout to make them appear.
            bool spawnActive = HasSpawnTools;
            if (spawnTitleRect != null)
            {
                spawnTitleRect.gameObject.SetActive(spawnActive);
                spawnUnitRect.gameObject.SetActive(spawnActive);
                spawnCountRect.gameObject.SetActive(spawnActive);
                spawnOwnRect.gameObject.SetActive(spawnActive);
                spawnTargetRect.gameObject.SetActive(spawnActive);
            }
            if (spawnActive && spawnTitleRect != null)
            {
                SetRect(spawnTitleRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                    new Vector2(16f, curY), new Vector2(-32f, 16f));
                curY -= 20f;
                float innerW = Mathf.Max(0f, panelW - 32f);
                float gap = 4f;
                float countW = Mathf.Max(44f, 48f);
                float sideW = 70f;
                // Uses a single row when the panel is at least 260 wide. At 340 the inner width is
                // 308 and the unit button gets 308 − 48 − 140 − 12 = 108. Count (48), own (70) and
                // target (70) follow, with 4-unit gaps.
                if (panelW >= SpawnSingleRowMinWidth)
                {
                    float unitW = Mathf.Max(44f, innerW - countW - 2f * sideW - 3f * gap);
                    float x = 16f;
                    PlaceSpawn(spawnUnitRect, x, curY, unitW, rowH); x += unitW + gap;
                    PlaceSpawn(spawnCountRect, x, curY, countW, rowH); x += countW + gap;
                    PlaceSpawn(spawnOwnRect, x, curY, sideW, rowH); x += sideW + gap;
                    PlaceSpawn(spawnTargetRect, x, curY, sideW, rowH);
                    curY -= rowH + 8f;
                }
                else
                {
                    // Uses two rows: unit and count share the first, and own and target split the
                    // second. At width 216 the inner width is 184, the unit button gets 184 − 48 −
                    // 4 = 132, and each half is (184 − 4) / 2 = 90.
                    float rowW = Mathf.Max(44f, innerW - countW - gap);
                    PlaceSpawn(spawnUnitRect, 16f, curY, rowW, rowH);
                    PlaceSpawn(spawnCountRect, 16f + rowW + gap, curY, countW, rowH);
                    curY -= rowH + gap;
                    float halfW = Mathf.Max(44f, (innerW - gap) * 0.5f);
                    PlaceSpawn(spawnOwnRect, 16f, curY, halfW, rowH);
                    PlaceSpawn(spawnTargetRect, 16f + halfW + gap, curY, halfW, rowH);
                    curY -= rowH + 8f;
                }
            }

            // Toggle rows stretch across the content with 16-unit side insets. Each button is 80
            // wide and pinned to its row's right edge, and the label leaves 90 units on the right
            // for it.
            for (int i = 0; i < 4; i++)
            {
                if (toggleRowRects[i] != null)
                {
                    SetRect(toggleRowRects[i], new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, rowH));
                }
                if (toggleBtnRects[i] != null)
                {
                    toggleBtnRects[i].anchorMin = new Vector2(1f, 0.5f);
                    toggleBtnRects[i].anchorMax = new Vector2(1f, 0.5f);
                    toggleBtnRects[i].pivot = new Vector2(1f, 0.5f);
                    toggleBtnRects[i].anchoredPosition = Vector2.zero;
                    toggleBtnRects[i].sizeDelta = new Vector2(80f, rowH);
                }
                curY -= (rowH + 6f);
            }

            curY -= 2f;

            if (limitsNoteRect != null)
            {
                SetRect(limitsNoteRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, 32f));
            }
            // The note reserves 40 units though its rect is 32 high, which leaves an 8-unit gap
            // before Reset.
            curY -= 40f;

            if (resetBtnRect != null)
            {
                SetRect(resetBtnRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, rowH));
            }
            curY -= (rowH + 6f);

            if (leaveBtnRect != null)
            {
                SetRect(leaveBtnRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(16f, curY), new Vector2(-32f, rowH));
            }
            curY -= (rowH + 10f);

            // Confirm box positioning
            float confirmH = touchLayout ? 94f : 78f;
            // Space for the box is reserved even while it is hidden, so the content height does
            // not change when a prompt appears.
            if (confirmBoxRect != null)
            {
                SetRect(confirmBoxRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(12f, curY), new Vector2(-24f, confirmH));
            }

            if (confirmPromptText != null)
            {
                SetRect(confirmPromptText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(-16f, 22f));
            }

            if (confirmYesBtnRect != null)
            {
                confirmYesBtnRect.anchorMin = new Vector2(0.5f, 0f);
                confirmYesBtnRect.anchorMax = new Vector2(0.5f, 0f);
                confirmYesBtnRect.pivot = new Vector2(0.5f, 0f);
                // Confirm buttons are between 44 and 100 wide and mirrored around the box centre
                // with a 20-unit gap. At panel width 340, (340 − 40) / 2 = 150 is capped to 100,
                // so the centres sit at ±60.
                float cW = Mathf.Min(100f, Mathf.Max(44f, (panelW - 40f) * 0.5f));
                confirmYesBtnRect.anchoredPosition = new Vector2(-1f * (cW * 0.5f + 10f), 8f);
                confirmYesBtnRect.sizeDelta = new Vector2(cW, rowH);
            }

            if (confirmNoBtnRect != null)
            {
                confirmNoBtnRect.anchorMin = new Vector2(0.5f, 0f);
                confirmNoBtnRect.anchorMax = new Vector2(0.5f, 0f);
                confirmNoBtnRect.pivot = new Vector2(0.5f, 0f);
                float cW = Mathf.Min(100f, Mathf.Max(44f, (panelW - 40f) * 0.5f));
                confirmNoBtnRect.anchoredPosition = new Vector2((cW * 0.5f + 10f), 8f);
                confirmNoBtnRect.sizeDelta = new Vector2(cW, rowH);
            }

            curY -= (confirmH + 12f);

            // curY is negative here, so its negation is the content height the ScrollRect scrolls
            // over.
            panelRect.sizeDelta = new Vector2(panelW, -curY);
        }

        /// <summary>
        /// Rewrites every label in the given locale and sets button states from the bound options
        /// and any pending confirmation. Each host callback goes through SafeCall, so a failing
        /// provider shows a fallback value instead of interrupting the redraw.
        /// </summary>
        private void UpdateTextsAndStates(UiLocale locale)
        {
            launcherText.text = GetLiteral("sandbox_tools", locale);
            // The title adds a fixed " [Alpha]" tag that is not localized.
            titleText.text = GetLiteral("sandbox_tools", locale) + " [Alpha]";
            limitsNoteText.text = GetLiteral("sandbox_limits", locale);
            resetBtnText.text = GetLiteral("sandbox_reset", locale);
            leaveBtnText.text = GetLiteral("sandbox_exit", locale);
            confirmYesText.text = GetLiteral("sandbox_yes", locale);
            confirmNoText.text = GetLiteral("sandbox_no", locale);

            freeCreditsLabelText.text = GetLiteral("sandbox_freeCredits", locale);
            unlockTechLabelText.text = GetLiteral("sandbox_unlockTech", locale);
            revealFogLabelText.text = GetLiteral("sandbox_revealFog", locale);
            instantLabelText.text = GetLiteral("sandbox_instant", locale);

            if (spawnTitleText != null && HasSpawnTools)
            {
                spawnTitleText.text = GetLiteral("sandbox_spawn", locale);
                // A missing or throwing name provider leaves only the arrow; a missing or throwing
                // count provider shows "x1".
                spawnUnitText.text = SafeCall(spawnUnitName, string.Empty) + "  >";
                spawnCountText.text = "x" + SafeCall(spawnCount, 1);
                spawnOwnText.text = GetLiteral("sandbox_spawnOwn", locale);
                spawnTargetText.text = GetLiteral("sandbox_spawnTarget", locale);
            }

            // Update counts
            if (unitCountProvider != null && buildingCountProvider != null)
            {
                // A provider that throws shows 0 in its place.
                int units = SafeCall(unitCountProvider, 0);
                int buildings = SafeCall(buildingCountProvider, 0);
                countsText.text = string.Format(GetLiteral("sandbox_counts", locale), units, unitLimit, buildings, buildingLimit);
                countsText.gameObject.SetActive(true);
            }
            else
            {
                countsText.gameObject.SetActive(false);
            }

            // While confirming, toggles and Reset/Leave are made non-interactable, so the toggles
            // turn the disabled grey.
            bool isConfirming = pendingConfirm != ConfirmAction.None;
            // This is null when unbound, when the provider returns null, or when it throws.
            SandboxOptionsDefinition view = SafeCall(viewProvider, null);

            // With no options available, every toggle reads Unavailable and is disabled, even
            // outside a confirmation.
            if (view == null)
            {
                string unavailable = GetLiteral("unavailable", locale);
                SetToggleDisplay(freeCreditsBtn, freeCreditsBtnText, false, unavailable, false);
                SetToggleDisplay(unlockTechBtn, unlockTechBtnText, false, unavailable, false);
                SetToggleDisplay(revealFogBtn, revealFogBtnText, false, unavailable, false);
                SetToggleDisplay(instantBtn, instantBtnText, false, unavailable, false);
            }
            else
            {
                string onStr = GetLiteral("sandbox_on", locale);
                string offStr = GetLiteral("sandbox_off", locale);
                bool interactable = !isConfirming;

                SetToggleDisplay(freeCreditsBtn, freeCreditsBtnText, view.FreeCredits, view.FreeCredits ? onStr : offStr, interactable);
                SetToggleDisplay(unlockTechBtn, unlockTechBtnText, view.UnlockTech, view.UnlockTech ? onStr : offStr, interactable);
                SetToggleDisplay(revealFogBtn, revealFogBtnText, view.RevealFog, view.RevealFog ? onStr : offStr, interactable);
                SetToggleDisplay(instantBtn, instantBtnText, view.Instant, view.Instant ? onStr : offStr, interactable);
            }

            resetBtn.interactable = !isConfirming;
            leaveBtn.interactable = !isConfirming;

            if (isConfirming)
            {
                confirmBoxObj.SetActive(true);
                // The prompt reuses the button's own label, so in English Reset gives "Confirm:
                // Reset scene?".
                string prefix = pendingConfirm == ConfirmAction.Reset ? GetLiteral("sandbox_reset", locale) : GetLiteral("sandbox_exit", locale);
                confirmPromptText.text = string.Format(GetLiteral("sandbox_confirm", locale), prefix);
                // Yes and No stay clickable during confirmation, but ExecuteConfirmedAction still
                // ignores a Yes within 0.25 s of the request.
                confirmYesBtn.interactable = true;
                confirmNoBtn.interactable = true;
            }
            else
            {
                confirmBoxObj.SetActive(false);
            }
        }

        /// <summary>
        /// Colour priority is disabled grey first, then green when on, else dark grey, so a
        /// disabled toggle never shows its on colour.
        /// </summary>
        private void SetToggleDisplay(Button btn, Text txt, bool isOn, string label, bool enabled)
        {
            btn.interactable = enabled;
            txt.text = label;

            Image img = btn.GetComponent<Image>();
            if (img != null)
            {
                if (!enabled)
                {
                    img.color = new Color(40f / 255f, 40f / 255f, 45f / 255f);
                }
                else if (isOn)
                {
                    img.color = new Color(70f / 255f, 120f / 255f, 60f / 255f);
                }
                else
                {
                    img.color = new Color(60f / 255f, 60f / 255f, 66f / 255f);
                }
            }
        }

        /// <summary>
        /// Flips one option by index. Clicks are blocked while a confirmation is pending and within
        /// 0.25 s of any accepted toggle, confirm request or confirmed action, because all three
        /// share lastActionTime. The clock moves only once options and a setter are available, so
        /// clicks while unbound do not delay later ones.
        /// </summary>
        private void OnToggleClicked(int index)
        {
            if (pendingConfirm != ConfirmAction.None) return;
            double now = Time.unscaledTime;
            if (now - lastActionTime < 0.25) return;

            var view = SafeCall(viewProvider, null);
            if (view == null || setOptionsHandler == null) return;

            lastActionTime = now;

            // The current values are copied first, so the new definition differs in exactly one
            // flag. An index outside 0..3 sends the options back unchanged.
            bool freeCredits = view.FreeCredits;
            bool unlockTech = view.UnlockTech;
            bool revealFog = view.RevealFog;
            bool instant = view.Instant;

            switch (index)
            {
                case 0: freeCredits = !freeCredits; break;
                case 1: unlockTech = !unlockTech; break;
                case 2: revealFog = !revealFog; break;
                case 3: instant = !instant; break;
            }

            var updated = new SandboxOptionsDefinition(freeCredits, unlockTech, revealFog, instant);
            // SafeInvoke logs a failing handler once per exception type. ForceSync then shows
            // whatever the view provider now reports.
            SafeInvoke(() => setOptionsHandler(updated));
            ForceSync();
        }

        /// <summary>
        /// Opens the inline prompt for Reset or Leave. A Reset request is refused while
        /// ModeDefinitions.Sandbox.ResetCooldown has not elapsed since the last executed reset.
        /// Refused requests leave the debounce clock untouched.
        /// </summary>
        private void RequestConfirm(ConfirmAction action)
        {
            if (pendingConfirm != ConfirmAction.None) return;
            double now = Time.unscaledTime;
            if (now - lastActionTime < 0.25) return;
            if (action == ConfirmAction.Reset)
            {
                if (now - lastResetTime < ModeDefinitions.Sandbox.ResetCooldown)
                {
                    return;
                }
            }
            lastActionTime = now;
            pendingConfirm = action;
            ForceSync();
        }

        /// <summary>
        /// Runs when Yes is clicked. RequestConfirm stamped lastActionTime, so a Yes within 0.25 s
        /// of opening the prompt is ignored and the prompt stays up. Otherwise the pending action
        /// is cleared before the handler runs, so the prompt is gone even if the handler throws.
        /// </summary>
        private void ExecuteConfirmedAction()
        {
            double now = Time.unscaledTime;
            if (now - lastActionTime < 0.25) return;

            lastActionTime = now;
            var action = pendingConfirm;
            pendingConfirm = ConfirmAction.None;

            if (action == ConfirmAction.Reset)
            {
                // The cooldown is checked again here. If it is still running, the prompt just
                // closes without resetting.
                if (now - lastResetTime < ModeDefinitions.Sandbox.ResetCooldown)
                {
                    ForceSync();
                    return;
                }
                // The timestamp is set before the handler runs, so a reset that throws still
                // starts the cooldown.
                lastResetTime = now;
                SafeInvoke(resetHandler);
            }
            else if (action == ConfirmAction.Leave)
            {
                SafeInvoke(leaveHandler);
            }

            ForceSync();
        }

        /// <summary>
        /// A null delegate does nothing, and a thrown exception goes through LogExceptionOnce.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// Returns fallback for a null delegate or one that throws. Every host provider goes
        /// through this, so the UI code can treat results as plain values.
        /// </summary>
        private T SafeCall<T>(Func<T> func, T fallback)
        {
            if (func == null) return fallback;
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
                return fallback;
            }
        }

        /// <summary>
        /// Logs only the first exception of each concrete type for this panel; later ones of that
        /// type are dropped silently, while a new type is logged once again.
        /// </summary>
        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            Type t = ex.GetType();
            if (loggedExceptionTypes.Add(t))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// The null checks let this run before the hierarchy exists without failing.
        /// </summary>
        private void ApplyFonts()
        {
            if (launcherText != null) launcherText.font = labelFont;
            if (titleText != null) titleText.font = labelFont;
            if (countsText != null) countsText.font = bodyFont;
            if (limitsNoteText != null) limitsNoteText.font = bodyFont;

            if (freeCreditsLabelText != null) freeCreditsLabelText.font = bodyFont;
            if (unlockTechLabelText != null) unlockTechLabelText.font = bodyFont;
            if (revealFogLabelText != null) revealFogLabelText.font = bodyFont;
            if (instantLabelText != null) instantLabelText.font = bodyFont;

            if (freeCreditsBtnText != null) freeCreditsBtnText.font = labelFont;
            if (unlockTechBtnText != null) unlockTechBtnText.font = labelFont;
            if (revealFogBtnText != null) revealFogBtnText.font = labelFont;
            if (instantBtnText != null) instantBtnText.font = labelFont;

            if (spawnTitleText != null) spawnTitleText.font = bodyFont;
            if (spawnUnitText != null) spawnUnitText.font = labelFont;
            if (spawnCountText != null) spawnCountText.font = labelFont;
            if (spawnOwnText != null) spawnOwnText.font = labelFont;
            if (spawnTargetText != null) spawnTargetText.font = labelFont;

            if (resetBtnText != null) resetBtnText.font = labelFont;
            if (leaveBtnText != null) leaveBtnText.font = labelFont;

            if (confirmPromptText != null) confirmPromptText.font = labelFont;
            if (confirmYesText != null) confirmYesText.font = labelFont;
            if (confirmNoText != null) confirmNoText.font = labelFont;
        }

        /// <summary>
        /// Every text starts with the body font; ApplyFonts later moves heading and button texts to
        /// the label font.
        /// </summary>
        private Text CreateText(Transform parent, string name, int size, FontStyle style, Color color, TextAnchor anchor)
        {
            GameObject textObj = new GameObject(name, typeof(RectTransform), typeof(Text));
            textObj.transform.SetParent(parent, false);
            Text txt = textObj.GetComponent<Text>();
            txt.font = bodyFont;
            txt.fontSize = size;
            txt.fontStyle = style;
            txt.color = color;
            txt.alignment = anchor;
            return txt;
        }

        /// <summary>
        /// The row is a bare rect that LayoutPanel positions through rowRt. The label stretches
        /// over the row minus 90 units on the right, and the button's size and anchoring are left
        /// to LayoutPanel through btnRt.
        /// </summary>
        private void CreateToggleRow(Transform parent, int index, string name,
            out RectTransform rowRt, out Text label, out Button btn, out RectTransform btnRt, out Text btnText,
            UnityAction onClick)
        {
            GameObject rowObj = new GameObject("Row_" + name, typeof(RectTransform));
            rowObj.transform.SetParent(parent, false);
            rowRt = rowObj.GetComponent<RectTransform>();

            label = CreateText(rowObj.transform, "Label", 13, FontStyle.Normal, Color.white, TextAnchor.MiddleLeft);
            SetRect(label.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(-90f, 0f));

            GameObject btnObj = new GameObject("ToggleBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            btnObj.transform.SetParent(rowObj.transform, false);
            btnRt = btnObj.GetComponent<RectTransform>();
            btn = btnObj.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            btnText = CreateText(btnObj.transform, "Text", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            SetRect(btnText.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// Used for Reset and Leave, in the shared dark action colour with 13-point text.
        /// LayoutPanel sizes the button through btnRt.
        /// </summary>
        private Button CreateActionButton(Transform parent, string name, out RectTransform btnRt, out Text text, UnityAction onClick)
        {
            GameObject btnObj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            btnObj.transform.SetParent(parent, false);
            btnRt = btnObj.GetComponent<RectTransform>();

            Image img = btnObj.GetComponent<Image>();
            img.color = new Color(50f / 255f, 54f / 255f, 66f / 255f);

            Button btn = btnObj.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            text = CreateText(btnObj.transform, "Text", 13, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            return btn;
        }

        /// <summary>
        /// Same as an action button but with a colour chosen by the caller and 12-point text. Used
        /// for the spawn and confirmation buttons.
        /// </summary>
        private Button CreateMiniButton(Transform parent, string name, out RectTransform btnRt, Color col, out Text text, UnityAction onClick)
        {
            GameObject btnObj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            btnObj.transform.SetParent(parent, false);
            btnRt = btnObj.GetComponent<RectTransform>();

            Image img = btnObj.GetComponent<Image>();
            img.color = col;

            Button btn = btnObj.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            text = CreateText(btnObj.transform, "Text", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            return btn;
        }

        /// <summary>
        /// Pins a spawn control by its top-left corner at (x, y) with a fixed width and height,
        /// independent of the content's width.
        /// </summary>
        private static void PlaceSpawn(RectTransform rt, float x, float y, float w, float h)
        {
            SetRect(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), new Vector2(w, h));
        }

        /// <summary>
        /// With stretch anchors, sizeDelta is relative to the parent. A width of −32 at x = 16 with
        /// a left pivot leaves a 16-unit inset on each side; with point anchors the value is the
        /// absolute size.
        /// </summary>
        private static void SetRect(RectTransform rt, Vector2 min, Vector2 max, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        /// <summary>
        /// Panel width at and above which the spawn controls fit on one row; below it LayoutPanel
        /// uses two rows.
        /// </summary>
        public const float SpawnSingleRowMinWidth = 260f;

        /// <summary>
        /// English/Romanian pair stored in the Literals table.
        /// </summary>
        private struct LocalizedText
        {
            public readonly string En;
            public readonly string Ro;
            public LocalizedText(string en, string ro) { En = en; Ro = ro; }
        }

        /// <summary>
        /// None means no prompt is pending.
        /// </summary>
        private enum ConfirmAction
        {
            None,
            Reset,
            Leave
        }
    }
}
