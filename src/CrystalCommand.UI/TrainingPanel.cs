/*
 * Builds a tutorial HUD at runtime under a safe-area root: a guidance card at the top with a
 * dropdown menu and an inline confirm box, plus a centered final-report modal shown once a run is
 * completed. Update calls Refresh every frame. Refresh pulls a TrainingSnapshot from the bound
 * provider at most every 0.25 seconds, or at once after a locale change or a forced refresh, and
 * decides which pieces are active and what text they show. Button handlers change local flags
 * (menu open, pending confirmation, modal action taken), call the bound callbacks through
 * exception-catching wrappers, and then force a refresh so the view updates in the same frame.
 * Until Bind supplies a provider that returns a valid snapshot with a scenario, the card, menu,
 * confirm box and modal all stay hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Top training guidance HUD + Final Report Modal panel for the tutorial.
    /// </summary>
    public sealed class TrainingPanel : MonoBehaviour
    {
        /// <summary>
        /// Source of the view state, read by Refresh and by every click handler. It is null before
        /// Bind and after Dispose, and then every snapshot read yields null.
        /// </summary>
        private Func<TrainingSnapshot> viewProvider;
        /// <summary>
        /// Callbacks from Bind. The modal's replay button also uses restartHandler, and its lobby
        /// button uses leaveHandler.
        /// </summary>
        private Action restartHandler;
        private Action leaveHandler;
        /// <summary>
        /// Optional callback from BindRetry. While it is null, the retry menu entry is hidden.
        /// </summary>
        private Action retryHandler;

        private Font labelFont;
        private Font bodyFont;
        /// <summary>
        /// Picks the card width, the button heights and the "_touch" or "_desktop" suffix of the
        /// body text key.
        /// </summary>
        private bool touchLayout = false;
        /// <summary>
        /// Once set, every public entry point returns early, so a disposed panel ignores late binds
        /// and late clicks.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Exception types already written to the log. The set is never cleared, not even by
        /// ResetMatchLifecycle, so each type is logged at most once per instance.
        /// </summary>
        private readonly HashSet<Type> loggedExceptionTypes = new HashSet<Type>();

        // Local visibility controlling
        private bool isVisible = true;
        /// <summary>
        /// Set by the hamburger toggle. Refresh shows the menu only while this is true and no
        /// confirmation is pending.
        /// </summary>
        private bool isMenuOpen;

        // Confirmation dialog state machine
        private enum ConfirmAction { None, Restart, Exit }
        /// <summary>
        /// None means no confirm box. Restart or Exit means the card shows the yes/no prompt for
        /// that action until Yes or No is pressed.
        /// </summary>
        private ConfirmAction pendingConfirm = ConfirmAction.None;

        // Bound run details to snapshot stale race conditions
        private string cachedRunId;
        /// <summary>
        /// cachedRunId and cachedAttempt are captured when a confirmation is requested. The action
        /// runs only if the snapshot still reports both values when Yes is pressed.
        /// </summary>
        private int cachedAttempt;

        // Modal tracking
        private string modalRunId;
        /// <summary>
        /// modalRunId is the completed run the modal belongs to. modalActionInvoked limits the
        /// modal to one replay or lobby action per run.
        /// </summary>
        private bool modalActionInvoked;

        // Duplicate event & re-layout guard
        private double lastActionTime = -100;
        /// <summary>
        /// lastActionTime is shared by all four action handlers as a one-second debounce. It starts
        /// at -100 so the first click always passes. lastRefreshTime drives the 0.25 s throttle in
        /// Refresh, and -100 means the next Refresh is never throttled.
        /// </summary>
        private float lastRefreshTime = -100f;
        /// <summary>
        /// The cast from -1 gives a starting value that Refresh compares against the current
        /// locale. Refresh updates it on every call that gets past the throttle.
        /// </summary>
        private UiLocale lastLocale = (UiLocale)(-1);

        // Canvas and safeArea tracking
        private bool canvasChecked;
        /// <summary>
        /// ownsCanvas and ownedCanvas hold the result of HudCanvasUtil.EnsureCanvas. Dispose
        /// destroys the canvas component only when ownsCanvas is true.
        /// </summary>
        private bool ownsCanvas;
        private Canvas ownedCanvas;
        /// <summary>
        /// The last safe area, screen size and canvas scale seen. A change in any of them triggers
        /// a safe-area update and a new layout.
        /// </summary>
        private Rect lastScreenSafeArea;
        private Vector2 lastScreenSize;
        private float lastScaleFactor;

        // UI object references
        private GameObject safeAreaObj;
        private RectTransform safeAreaRect;

        // HUD card components
        private GameObject cardRootObj;
        private RectTransform cardRect;
        private Text progressText;
        private Text titleText;
        private Text bodyText;
        private Text statusText;
        private Button menuToggleBtn;
        private Text menuToggleText;

        private GameObject menuBoxObj;
        private RectTransform menuBoxRect;
        private Button retryBtn;
        private RectTransform retryBtnRect;
        private Text retryBtnText;

        private Button restartBtn;
        private RectTransform restartBtnRect;
        private Text restartBtnText;
        private Button exitBtn;
        private RectTransform exitBtnRect;
        private Text exitBtnText;

        private GameObject confirmBoxObj;
        private RectTransform confirmBoxRect;
        private Text confirmPromptText;
        private Button confirmYesBtn;
        private RectTransform confirmYesBtnRect;
        private Text confirmYesText;
        private Button confirmNoBtn;
        private RectTransform confirmNoBtnRect;
        private Text confirmNoText;

        // Modal components
        private GameObject modalRootObj;
        private RectTransform modalRect;
        private Text modalTitleText;
        private Text modalBodyText;
        private Button modalReplayBtn;
        private RectTransform modalReplayBtnRect;
        private Text modalReplayText;
        private Button modalLobbyBtn;
        private RectTransform modalLobbyBtnRect;
        private Text modalLobbyText;

        public bool IsShown
        {
            get
            {
                // activeSelf reads only the object's own flag. After Dispose nulls both roots,
                // this is false even before Unity has destroyed the objects.
                return !disposed && isVisible && 
                       ((cardRootObj != null && cardRootObj.activeSelf) || (modalRootObj != null && modalRootObj.activeSelf));
            }
        }

        /// <summary>
        /// Resetting lastRefreshTime makes now - (-100) exceed 0.25, so the Refresh below always
        /// renders instead of waiting out the throttle.
        /// </summary>
        private void ForceRefresh()
        {
            lastRefreshTime = -100f;
            Refresh();
        }

        /// <summary>
        /// Binds view snapshot provider and callbacks.
        /// </summary>
        public void Bind(Func<TrainingSnapshot> view, Action restart, Action leave)
        {
            // Stores the provider and both callbacks, then renders at once so the new provider's
            // snapshot is shown without waiting for the throttle.
            if (disposed) return;
            viewProvider = view;
            restartHandler = restart;
            leaveHandler = leave;
            ForceRefresh();
        }

        /// <summary>
        /// Because Refresh shows the retry entry only when retryHandler is set, binding or clearing
        /// it here shows or hides that entry.
        /// </summary>
        public void BindRetry(Action retry)
        {
            if (disposed) return;
            retryHandler = retry;
            ForceRefresh();
        }

        /// <summary>
        /// Stores the two fonts and pushes them to the text components that already exist.
        /// EnsureHierarchy falls back to the built-in font only for a font that is still null.
        /// </summary>
        public void SetFonts(Font label, Font body)
        {
            if (disposed) return;
            labelFont = label;
            bodyFont = body;
            ApplyFonts();
        }

        /// <summary>
        /// Runs LayoutPanel for the new sizes, then forces a refresh because the body text key
        /// depends on the touch suffix.
        /// </summary>
        public void SetTouchLayout(bool touch)
        {
            if (disposed) return;
            touchLayout = touch;
            LayoutPanel();
            ForceRefresh();
        }

        /// <summary>
        /// Hiding deactivates the whole safe-area root, which covers the card and the modal
        /// together. Update keeps refreshing the hidden children, so showing the panel again needs
        /// only the forced refresh.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (disposed) return;
            isVisible = visible;
            if (safeAreaObj != null)
            {
                safeAreaObj.SetActive(isVisible);
            }
            if (isVisible) ForceRefresh();
        }

        /// <summary>
        /// Clears all per-run state: menu, pending confirm, the cached run and attempt, modal
        /// ownership, the debounce and the throttle. It also closes every overlay and re-enables
        /// the modal buttons, so the next snapshot is drawn from scratch.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            if (disposed) return;
            isMenuOpen = false;
            pendingConfirm = ConfirmAction.None;
            cachedRunId = null;
            cachedAttempt = 0;
            modalRunId = null;
            modalActionInvoked = false;
            lastActionTime = -100;
            lastRefreshTime = -100f;
            if (menuBoxObj != null) menuBoxObj.SetActive(false);
            if (confirmBoxObj != null) confirmBoxObj.SetActive(false);
            if (modalRootObj != null) modalRootObj.SetActive(false);
            if (modalReplayBtn != null) modalReplayBtn.interactable = true;
            if (modalLobbyBtn != null) modalLobbyBtn.interactable = true;
            ForceRefresh();
        }

        /// <summary>
        /// Cleans up UI elements, deletes GameObjects and prevents lost-event continuation.
        /// </summary>
        public void Dispose()
        {
            // Sets disposed first so a second call, such as OnDestroy after an explicit Dispose,
            // returns at once. Setting enabled to false stops Update from calling Refresh.
            if (disposed) return;
            disposed = true;
            enabled = false;
            viewProvider = null;
            restartHandler = null;
            leaveHandler = null;
            retryHandler = null;

            // Destroying ownedCanvas removes only the Canvas component and leaves its GameObject
            // in place.
            if (ownsCanvas && ownedCanvas != null)
            {
                Destroy(ownedCanvas);
            }
            ownedCanvas = null;
            ownsCanvas = false;

            if (safeAreaObj != null)
            {
                // Destroying the root also destroys every child built by EnsureHierarchy. Nulling
                // the two roots makes IsShown false straight away.
                Destroy(safeAreaObj);
                safeAreaObj = null;
                safeAreaRect = null;
            }
            cardRootObj = null;
            modalRootObj = null;
        }

        /// <summary>
        /// Routes Unity's own teardown through Dispose so that the owned canvas and the hierarchy
        /// are cleaned up the same way.
        /// </summary>
        private void OnDestroy()
        {
            Dispose();
        }

        /// <summary>
        /// Builds the hierarchy when the component wakes up, so the child objects exist before the
        /// first Bind or Refresh.
        /// </summary>
        private void Awake()
        {
            EnsureHierarchy();
        }

        private void Update()
        {
            if (disposed || !enabled) return;
            Refresh();
        }

        /// <summary>
        /// Rebuilds the hierarchy if it is missing and applies any screen or scale change before
        /// the throttle check, so layout work is never skipped by throttling. Only text and
        /// visibility updates are throttled.
        /// </summary>
        public void Refresh()
        {
            if (disposed) return;
            EnsureHierarchy();
            UpdateScaleAndSafeArea();

            // Example of the throttle: a render at t = 10.0 s lets Update calls at 10.1 s return
            // early and the call at 10.3 s render again. A locale change renders immediately
            // whatever the time.
            UiLocale currentLocale = LocaleAdapter.CurrentLocale;
            float now = Time.unscaledTime;

            // Throttle refreshes while the locale is unchanged
            if (currentLocale == lastLocale && (now - lastRefreshTime) < 0.25f)
            {
                return;
            }
            lastLocale = currentLocale;
            lastRefreshTime = now;

            TrainingSnapshot snapshot = null;
            if (viewProvider != null)
            {
                try
                {
                    // A provider that throws is treated like one that returned null, so the whole
                    // panel hides instead of the exception leaving Update.
                    snapshot = viewProvider();
                }
                catch (Exception ex)
                {
                    LogExceptionOnce(ex);
                    snapshot = null;
                }
            }

            // Without a valid snapshot that has a scenario, all four pieces are hidden and none of
            // the text below is touched.
            if (snapshot == null || !snapshot.Valid || !snapshot.HasScenario)
            {
                if (cardRootObj != null) cardRootObj.SetActive(false);
                if (modalRootObj != null) modalRootObj.SetActive(false);
                if (menuBoxObj != null) menuBoxObj.SetActive(false);
                if (confirmBoxObj != null) confirmBoxObj.SetActive(false);
                return;
            }

            // A completed run shows only the modal. The card, menu and confirm box are hidden, and
            // the method returns before any card text is written.
            if (snapshot.Completed)
            {
                // Render Final Report Modal
                if (!string.Equals(modalRunId, snapshot.RunId, StringComparison.Ordinal))
                {
                    // A different RunId means a new completed run. Clearing modalActionInvoked
                    // re-enables the replay and lobby buttons for it.
                    modalRunId = snapshot.RunId;
                    modalActionInvoked = false;
                }

                if (cardRootObj != null) cardRootObj.SetActive(false);
                if (menuBoxObj != null) menuBoxObj.SetActive(false);
                if (confirmBoxObj != null) confirmBoxObj.SetActive(false);

                if (modalRootObj != null)
                {
                    // The modal follows isVisible instead of always turning on, so
                    // SetVisible(false) keeps it hidden across refreshes.
                    modalRootObj.SetActive(isVisible);
                    modalTitleText.text = LocaleAdapter.Get("training_final_title");
                    modalBodyText.text = LocaleAdapter.Get("training_final_body");
                    modalReplayText.text = LocaleAdapter.Get("training_final_replay");
                    modalLobbyText.text = LocaleAdapter.Get("training_final_lobby");
                    
                    // Both buttons stay disabled after either one is used, until the RunId changes
                    // or ResetMatchLifecycle runs.
                    if (modalReplayBtn != null) modalReplayBtn.interactable = !modalActionInvoked;
                    if (modalLobbyBtn != null) modalLobbyBtn.interactable = !modalActionInvoked;
                }
                return;
            }
            else
            {
                // Hide modal while the run is not completed
                if (modalRootObj != null) modalRootObj.SetActive(false);
            }

            // Render Active Guidance Cards
            if (cardRootObj != null) cardRootObj.SetActive(isVisible);

            // Every "%d" in the localized format is replaced with the step number. For example, a
            // format of "%d / 4" at step 2 becomes "2 / 4".
            string progressFormat = LocaleAdapter.Get("training_progress");
            progressText.text = progressFormat.Replace("%d", snapshot.CurrentStep.ToString());
            
            titleText.text = LocaleAdapter.Get("training_step" + snapshot.CurrentStep.ToString() + "_title");
            
            // The body key is built from the step and the input mode: step 3 in touch layout reads
            // "training_step3_touch".
            string touchSuffix = touchLayout ? "touch" : "desktop";
            string bodyKey = "training_step" + snapshot.CurrentStep.ToString() + "_" + touchSuffix;
            // Step 2 has one extra variant: with NeedAttack set on desktop, the key becomes
            // "training_step2_needAttack_desktop".
            if (snapshot.CurrentStep == 2 && snapshot.NeedAttack)
            {
                bodyKey = "training_step2_needAttack_" + touchSuffix;
            }
            bodyText.text = LocaleAdapter.Get(bodyKey);

            // Retrying takes priority over ResetFailed. With neither flag set, the status line is
            // hidden completely, not just blanked.
            if (snapshot.Retrying)
            {
                statusText.text = LocaleAdapter.Get("training_retrying");
                statusText.gameObject.SetActive(true);
            }
            else if (snapshot.ResetFailed)
            {
                statusText.text = LocaleAdapter.Get("training_resetFailed");
                statusText.gameObject.SetActive(true);
            }
            else
            {
                statusText.gameObject.SetActive(false);
            }

            // Update translated strings of menu and buttons
            retryBtnText.text = LocaleAdapter.Get("training_menu_retry");
            restartBtnText.text = LocaleAdapter.Get("training_menu_restart");
            exitBtnText.text = LocaleAdapter.Get("training_menu_exit");
            confirmYesText.text = LocaleAdapter.Get("training_confirm_yes");
            confirmNoText.text = LocaleAdapter.Get("training_confirm_no");

            // While a confirmation is pending, the menu toggle is disabled and the menu box is
            // hidden, so the confirm box is the only overlay on the card.
            bool hasPendingConfirm = pendingConfirm != ConfirmAction.None;

            menuToggleBtn.interactable = !hasPendingConfirm;
            menuBoxObj.SetActive(isMenuOpen && !hasPendingConfirm);
            
            // The retry entry appears only when BindRetry supplied a handler. It stays visible but
            // is disabled while a reset is pending.
            retryBtn.gameObject.SetActive(retryHandler != null);
            retryBtn.interactable = !snapshot.HasPendingReset;

            // The prompt key follows the pending action. Only Restart and Exit reach this branch,
            // so anything but Restart gets the exit prompt.
            if (hasPendingConfirm)
            {
                confirmBoxObj.SetActive(true);
                string promptKey = (pendingConfirm == ConfirmAction.Restart) ? "training_confirm_restart" : "training_confirm_exit";
                confirmPromptText.text = LocaleAdapter.Get(promptKey);
            }
            else
            {
                confirmBoxObj.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the whole object tree once. Later calls return at the null check on safeAreaObj
        /// until Dispose destroys the root, and after Dispose they return on the disposed flag.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (disposed || safeAreaObj != null) return;

            // The built-in font fills in only for a font that SetFonts has not supplied yet.
            Font builtinFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (labelFont == null) labelFont = builtinFont;
            if (bodyFont == null) bodyFont = builtinFont;

            try
            {
                // canvasChecked is set only after EnsureCanvas returns. If it throws, the
                // exception is swallowed and the flag stays false, so UpdateScaleAndSafeArea tries
                // again on the next Refresh.
                if (!canvasChecked)
                {
                    ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out ownedCanvas);
                    canvasChecked = true;
                }
            }
            catch { }

            // 1. SafeArea root
            safeAreaObj = new GameObject("SafeArea", typeof(RectTransform));
            // SetParent with worldPositionStays false keeps the local rect values instead of
            // keeping the world position. The same applies to every child created below.
            safeAreaObj.transform.SetParent(transform, false);
            safeAreaRect = safeAreaObj.GetComponent<RectTransform>();
            HudSidebarLayout.ApplySafeArea(safeAreaRect);

            // 2. Card Root (Training Guidance top HUD card)
            cardRootObj = new GameObject("TrainingCard", typeof(RectTransform), typeof(Image));
            cardRootObj.transform.SetParent(safeAreaRect, false);
            cardRect = cardRootObj.GetComponent<RectTransform>();
            Image cardBg = cardRootObj.GetComponent<Image>();
            cardBg.color = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.95f);

            // Progress indicator (e.g. 1 / 4)
            progressText = CreateText(cardRootObj.transform, "Progress", 12, FontStyle.Bold, new Color(1f, 200f / 255f, 90f / 255f), TextAnchor.MiddleLeft);
            titleText = CreateText(cardRootObj.transform, "Title", 15, FontStyle.Bold, Color.white, TextAnchor.MiddleLeft);
            bodyText = CreateText(cardRootObj.transform, "Body", 13, FontStyle.Normal, new Color(220f / 255f, 220f / 255f, 220f / 255f), TextAnchor.UpperLeft);
            statusText = CreateText(cardRootObj.transform, "Status", 12, FontStyle.Italic, new Color(1f, 130f / 255f, 120f / 255f), TextAnchor.UpperLeft);

            // ≡ Hamburger Icon menu toggle button
            menuToggleBtn = CreateIconButton(cardRootObj.transform, "MenuBtn", "≡", () =>
            {
                // Ignored while a confirmation is pending. Refresh also disables this button then.
                if (pendingConfirm != ConfirmAction.None) return;
                isMenuOpen = !isMenuOpen;
                ForceRefresh();
            }, out menuToggleText);

            // Dropdown config menu
            menuBoxObj = new GameObject("MenuBox", typeof(RectTransform), typeof(Image));
            menuBoxObj.transform.SetParent(cardRootObj.transform, false);
            menuBoxRect = menuBoxObj.GetComponent<RectTransform>();
            Image menuBg = menuBoxObj.GetComponent<Image>();
            menuBg.color = new Color(24f / 255f, 28f / 255f, 38f / 255f, 0.98f);

            // Retry acts right away through OnRetryClicked, while Restart and Exit only open the
            // confirm box through RequestConfirm.
            retryBtn = CreateMenuButton(menuBoxObj.transform, "RetryBtn", out retryBtnRect, out retryBtnText, OnRetryClicked);
            restartBtn = CreateMenuButton(menuBoxObj.transform, "RestartBtn", out restartBtnRect, out restartBtnText, () =>
            {
                RequestConfirm(ConfirmAction.Restart);
            });
            exitBtn = CreateMenuButton(menuBoxObj.transform, "ExitBtn", out exitBtnRect, out exitBtnText, () =>
            {
                RequestConfirm(ConfirmAction.Exit);
            });

            // Confirm dialog
            confirmBoxObj = new GameObject("ConfirmBox", typeof(RectTransform), typeof(Image));
            confirmBoxObj.transform.SetParent(cardRootObj.transform, false);
            confirmBoxRect = confirmBoxObj.GetComponent<RectTransform>();
            Image confirmBg = confirmBoxObj.GetComponent<Image>();
            confirmBg.color = new Color(30f / 255f, 34f / 255f, 44f / 255f, 0.98f);

            confirmPromptText = CreateText(confirmBoxObj.transform, "Prompt", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
             confirmYesBtn = CreateMiniButton(confirmBoxObj.transform, "YesBtn", out confirmYesBtnRect, new Color(70f / 255f, 120f / 255f, 60f / 255f), out confirmYesText, () =>
            {
                ExecuteConfirmedAction();
            });
            confirmNoBtn = CreateMiniButton(confirmBoxObj.transform, "NoBtn", out confirmNoBtnRect, new Color(90f / 255f, 50f / 255f, 50f / 255f), out confirmNoText, () =>
            {
                // "No" clears the pending action without calling any handler, and the forced
                // refresh hides the confirm box again.
                pendingConfirm = ConfirmAction.None;
                ForceRefresh();
            });

            // 3. Final Report Modal
            modalRootObj = new GameObject("FinalModal", typeof(RectTransform), typeof(Image));
            modalRootObj.transform.SetParent(safeAreaRect, false);
            modalRect = modalRootObj.GetComponent<RectTransform>();
            Image modalBg = modalRootObj.GetComponent<Image>();
            modalBg.color = new Color(16f / 255f, 20f / 255f, 28f / 255f, 0.98f);

            modalTitleText = CreateText(modalRootObj.transform, "ModalTitle", 18, FontStyle.Bold, new Color(1f, 200f / 255f, 90f / 255f), TextAnchor.MiddleCenter);
            modalBodyText = CreateText(modalRootObj.transform, "ModalBody", 13, FontStyle.Normal, Color.white, TextAnchor.MiddleCenter);
            
            modalReplayBtn = CreateMiniButton(modalRootObj.transform, "ReplayBtn", out modalReplayBtnRect, new Color(60f / 255f, 90f / 255f, 150f / 255f), out modalReplayText, OnReplayClicked);
            modalLobbyBtn = CreateMiniButton(modalRootObj.transform, "LobbyBtn", out modalLobbyBtnRect, new Color(70f / 255f, 74f / 255f, 86f / 255f), out modalLobbyText, OnLobbyClicked);

            // Every piece starts inactive, and Refresh turns on whichever pieces the current
            // snapshot calls for.
            menuBoxObj.SetActive(false);
            confirmBoxObj.SetActive(false);
            modalRootObj.SetActive(false);
            cardRootObj.SetActive(false);

            // The first layout pass runs here because the rects did not exist when
            // UpdateScaleAndSafeArea last ran.
            LayoutPanel();
        }

        /// <summary>
        /// Detects changes in the safe area, the screen size or the canvas scale factor, and only
        /// then re-applies scaling, the safe area and the layout. This stops a full re-layout on
        /// every frame.
        /// </summary>
        private void UpdateScaleAndSafeArea()
        {
            try
            {
                // This is the same guarded, retrying canvas check as in EnsureHierarchy, so
                // whichever runs first does it.
                if (!canvasChecked)
                {
                    ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out ownedCanvas);
                    canvasChecked = true;
                }
            }
            catch { }

            Rect currentSafeArea = Screen.safeArea;
            Vector2 currentScreenSize = new Vector2(Screen.width, Screen.height);
            // Without a canvas from EnsureCanvas the factor counts as 1. Because lastScaleFactor
            // starts at 0, the first pass always counts as a change.
            float currentScaleFactor = ownedCanvas != null ? ownedCanvas.scaleFactor : 1f;

            // Mathf.Approximately keeps small float noise in the scale factor from causing a
            // layout on every frame.
            if (currentSafeArea != lastScreenSafeArea || 
                currentScreenSize != lastScreenSize || 
                !Mathf.Approximately(currentScaleFactor, lastScaleFactor))
            {
                lastScreenSafeArea = currentSafeArea;
                lastScreenSize = currentScreenSize;
                lastScaleFactor = currentScaleFactor;

                try
                {
                    if (ownedCanvas != null)
                    {
                        HudCanvasUtil.UpdateScale(ownedCanvas, ownsCanvas);
                    }
                }
                catch { }
                try
                {
                    if (safeAreaRect != null) HudSidebarLayout.ApplySafeArea(safeAreaRect);
                }
                catch { }
                LayoutPanel();
            }
        }

        /// <summary>
        /// Returns until EnsureHierarchy has built the rects. Both touch-layout callers and
        /// safe-area changes come through here.
        /// </summary>
        private void LayoutPanel()
        {
            if (cardRect == null || safeAreaRect == null) return;

            // Desktop gives a 500×140 card with 32-high buttons. Touch gives 380×140 with 44-high
            // buttons.
            float cardWidth = touchLayout ? 380f : 500f;
            float cardHeight = touchLayout ? 140f : 140f; // Standard layout
            float btnHeight = touchLayout ? 44f : 32f;

            // Top wide guidance sheet
            cardRect.anchorMin = new Vector2(0.5f, 1f);
            cardRect.anchorMax = new Vector2(0.5f, 1f);
            cardRect.pivot = new Vector2(0.5f, 1f);
            // The card is pinned 12 units below the top center of the safe area, hanging down from
            // its top-edge pivot.
            cardRect.anchoredPosition = new Vector2(0f, -12f);
            cardRect.sizeDelta = new Vector2(cardWidth, cardHeight);

             // Progress at top-left
            SetRect(progressText.rectTransform, 
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 
                new Vector2(16f, -12f), new Vector2(60f, 24f));

            // Title next to progress
            SetRect(titleText.rectTransform, 
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), 
                new Vector2(80f, -12f), new Vector2(-130f, 24f));

            // Menu Toggle button top-right
            SetRect(menuToggleBtn.GetComponent<RectTransform>(), 
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), 
                new Vector2(-12f, -10f), new Vector2(36f, 28f));

            // Body text fills middle space
            SetRect(bodyText.rectTransform, 
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), 
                new Vector2(16f, -44f), new Vector2(-32f, 50f));

            // Status line at bottom
            SetRect(statusText.rectTransform, 
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), 
                new Vector2(16f, 10f), new Vector2(-32f, 22f));

            // Menu box relative to toggle button
            if (menuBoxRect != null)
            {
                // Example of the title rect above: with a 500-wide card and horizontal stretch,
                // the title starts at x 80 and its width of 500 - 130 leaves it ending at x 450.
                // That leaves room for the 36-wide toggle, which spans x 452 to 488.
                menuBoxRect.anchorMin = new Vector2(1f, 1f);
                menuBoxRect.anchorMax = new Vector2(1f, 1f);
                menuBoxRect.pivot = new Vector2(1f, 1f);
                menuBoxRect.anchoredPosition = new Vector2(-12f, -42f);
                // The height fits three buttons plus 8 units of padding above and below. Desktop
                // gives 32 × 3 + 16 = 112, and touch gives 148. The box starts 42 units below the
                // card top, so it reaches past the 140-high card's bottom edge.
                menuBoxRect.sizeDelta = new Vector2(140f, (btnHeight * 3f) + 16f);

                // Each button sits btnHeight + 4 below the one before. On desktop the tops are at
                // -8, -44 and -80, so the last one ends at -112, exactly the box height.
                float menuYOffset = -8f;
                SetRect(retryBtnRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(8f, menuYOffset), new Vector2(-16f, btnHeight));
                menuYOffset -= (btnHeight + 4f);

                SetRect(restartBtnRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(8f, menuYOffset), new Vector2(-16f, btnHeight));
                menuYOffset -= (btnHeight + 4f);

                SetRect(exitBtnRect, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(8f, menuYOffset), new Vector2(-16f, btnHeight));
            }

            // Confirm box overlays inside same card
            if (confirmBoxRect != null)
            {
                // The confirm box stretches over the whole card, covering the card's text while
                // the prompt is open.
                confirmBoxRect.anchorMin = new Vector2(0f, 0f);
                confirmBoxRect.anchorMax = new Vector2(1f, 1f);
                confirmBoxRect.pivot = new Vector2(0.5f, 0.5f);
                confirmBoxRect.anchoredPosition = Vector2.zero;
                confirmBoxRect.sizeDelta = Vector2.zero;

                SetRect(confirmPromptText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(-32f, 32f));

                confirmYesBtnRect.anchorMin = new Vector2(0.5f, 0f);
                confirmYesBtnRect.anchorMax = new Vector2(0.5f, 0f);
                confirmYesBtnRect.pivot = new Vector2(0.5f, 0f);
                // Centers 130 apart with a width of 110 leave a 20-unit gap between Yes and No.
                confirmYesBtnRect.anchoredPosition = new Vector2(-65f, 16f);
                confirmYesBtnRect.sizeDelta = new Vector2(110f, btnHeight);

                confirmNoBtnRect.anchorMin = new Vector2(0.5f, 0f);
                confirmNoBtnRect.anchorMax = new Vector2(0.5f, 0f);
                confirmNoBtnRect.pivot = new Vector2(0.5f, 0f);
                confirmNoBtnRect.anchoredPosition = new Vector2(65f, 16f);
                confirmNoBtnRect.sizeDelta = new Vector2(110f, btnHeight);
            }

            // Modal layout
            if (modalRect != null)
            {
                modalRect.anchorMin = new Vector2(0.5f, 0.5f);
                modalRect.anchorMax = new Vector2(0.5f, 0.5f);
                modalRect.pivot = new Vector2(0.5f, 0.5f);
                modalRect.anchoredPosition = Vector2.zero;
                // The modal is centered in the safe area, 420×220 on desktop or 360×220 on touch.
                modalRect.sizeDelta = new Vector2(touchLayout ? 360f : 420f, 220f);

                SetRect(modalTitleText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(-32f, 32f));
                SetRect(modalBodyText.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -68f), new Vector2(-32f, 48f));

                modalReplayBtnRect.anchorMin = new Vector2(0.5f, 0f);
                modalReplayBtnRect.anchorMax = new Vector2(0.5f, 0f);
                modalReplayBtnRect.pivot = new Vector2(0.5f, 0f);
                // Centers 150 apart with a width of 130 leave the same 20-unit gap between Replay
                // and Lobby.
                modalReplayBtnRect.anchoredPosition = new Vector2(-75f, 20f);
                modalReplayBtnRect.sizeDelta = new Vector2(130f, btnHeight);

                modalLobbyBtnRect.anchorMin = new Vector2(0.5f, 0f);
                modalLobbyBtnRect.anchorMax = new Vector2(0.5f, 0f);
                modalLobbyBtnRect.pivot = new Vector2(0.5f, 0f);
                modalLobbyBtnRect.anchoredPosition = new Vector2(75f, 20f);
                modalLobbyBtnRect.sizeDelta = new Vector2(130f, btnHeight);
            }
        }

        /// <summary>
        /// Retry acts without confirmation. It runs only when at least one second has passed since
        /// the last action and the snapshot shows a run that is active, not completed and has no
        /// pending reset.
        /// </summary>
        private void OnRetryClicked()
        {
            double now = Time.unscaledTime;
            if ((now - lastActionTime) < 1.0d) return;

            TrainingSnapshot snapshot = SafeGetSnapshot();
            // These checks repeat the ones that drive the button state in Refresh, so a click that
            // arrives before the next refresh still honors them.
            if (snapshot == null || !snapshot.Valid || snapshot.Completed || !snapshot.HasScenario || snapshot.HasPendingReset)
            {
                return;
            }

            // The debounce time is recorded only when the action actually proceeds, so a rejected
            // click does not delay the next one.
            lastActionTime = now;
            isMenuOpen = false;
            SafeInvoke(retryHandler);
            ForceRefresh();
        }

        /// <summary>
        /// Captures the RunId and Attempt of the moment, so the confirmed action runs only against
        /// the same run and attempt.
        /// </summary>
        private void RequestConfirm(ConfirmAction action)
        {
            TrainingSnapshot snapshot = SafeGetSnapshot();
            if (snapshot == null || !snapshot.Valid || !snapshot.HasScenario)
            {
                return;
            }
            cachedRunId = snapshot.RunId;
            cachedAttempt = snapshot.Attempt;
            pendingConfirm = action;
            isMenuOpen = false;
            ForceRefresh();
        }

        /// <summary>
        /// Runs the pending Restart or Exit after "Yes". The action is dropped when the debounce
        /// has not expired or the run has changed since the request.
        /// </summary>
        private void ExecuteConfirmedAction()
        {
            double now = Time.unscaledTime;
            // An early return here leaves pendingConfirm set, so the confirm box stays open and
            // "Yes" can be pressed again after the second has passed.
            if ((now - lastActionTime) < 1.0d) return;

            // The pending action is cleared before validation, so a stale request closes the
            // confirm box instead of staying open.
            ConfirmAction performed = pendingConfirm;
            pendingConfirm = ConfirmAction.None;

            TrainingSnapshot snapshot = SafeGetSnapshot();
            // Example: a confirmation requested at attempt 3 is dropped if Attempt reads 4 when
            // "Yes" is pressed, even though the RunId is unchanged.
            if (snapshot == null || !snapshot.Valid || snapshot.RunId != cachedRunId || snapshot.Attempt != cachedAttempt)
            {
                // Stale session - ignore safely
                ForceRefresh();
                return;
            }

            lastActionTime = now;
            if (performed == ConfirmAction.Restart)
            {
                SafeInvoke(restartHandler);
            }
            else if (performed == ConfirmAction.Exit)
            {
                SafeInvoke(leaveHandler);
            }
            ForceRefresh();
        }

        /// <summary>
        /// Replay calls restartHandler at most once per completed run. It needs the debounce to
        /// have expired and the snapshot to still be completed with the same RunId the modal was
        /// opened for.
        /// </summary>
        private void OnReplayClicked()
        {
            if (modalActionInvoked) return;
            double now = Time.unscaledTime;
            if ((now - lastActionTime) < 1.0d) return;

            TrainingSnapshot snapshot = SafeGetSnapshot();
            if (snapshot != null && snapshot.Valid && snapshot.Completed && 
                string.Equals(snapshot.RunId, modalRunId, StringComparison.Ordinal))
            {
                lastActionTime = now;
                // The flag and the disabled buttons together block a second replay or lobby call
                // for this run. Refresh keeps the buttons disabled while the flag is set.
                modalActionInvoked = true;
                if (modalReplayBtn != null) modalReplayBtn.interactable = false;
                if (modalLobbyBtn != null) modalLobbyBtn.interactable = false;
                SafeInvoke(restartHandler);
            }
            else
            {
                // Stale modal - hide it
                if (modalRootObj != null) modalRootObj.SetActive(false);
            }
            // If a stale modal was hidden above, this refresh shows it again when the snapshot is
            // completed under a new RunId, with the buttons re-enabled for that run.
            ForceRefresh();
        }

        /// <summary>
        /// Mirrors OnReplayClicked and uses the same one-action guard, but calls leaveHandler.
        /// </summary>
        private void OnLobbyClicked()
        {
            if (modalActionInvoked) return;
            double now = Time.unscaledTime;
            if ((now - lastActionTime) < 1.0d) return;

            TrainingSnapshot snapshot = SafeGetSnapshot();
            if (snapshot != null && snapshot.Valid && snapshot.Completed && 
                string.Equals(snapshot.RunId, modalRunId, StringComparison.Ordinal))
            {
                lastActionTime = now;
                modalActionInvoked = true;
                if (modalReplayBtn != null) modalReplayBtn.interactable = false;
                if (modalLobbyBtn != null) modalLobbyBtn.interactable = false;
                SafeInvoke(leaveHandler);
            }
            else
            {
                if (modalRootObj != null) modalRootObj.SetActive(false);
            }
            ForceRefresh();
        }

        /// <summary>
        /// Returns null when no provider is bound or the provider throws, so every caller's null
        /// check covers both cases.
        /// </summary>
        private TrainingSnapshot SafeGetSnapshot()
        {
            if (viewProvider == null) return null;
            try
            {
                return viewProvider();
            }
            catch (Exception ex)
            {
                LogExceptionOnce(ex);
                return null;
            }
        }

        /// <summary>
        /// Exceptions from a callback are logged and swallowed, so the forced refresh that follows
        /// each call still runs.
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

        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            // HashSet.Add returns false for a type already present. A second exception of the same
            // runtime type is therefore silent even if its message differs.
            if (loggedExceptionTypes.Add(ex.GetType()))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Label-style texts get labelFont, and body and status texts get bodyFont. CreateText
        /// gives every text bodyFont, so labels switch to labelFont only when this runs from
        /// SetFonts.
        /// </summary>
        private void ApplyFonts()
        {
            if (progressText != null) progressText.font = labelFont;
            if (titleText != null) titleText.font = labelFont;
            if (bodyText != null) bodyText.font = bodyFont;
            if (statusText != null) statusText.font = bodyFont;
            
            if (menuToggleText != null) menuToggleText.font = labelFont;
            if (retryBtnText != null) retryBtnText.font = labelFont;
            if (restartBtnText != null) restartBtnText.font = labelFont;
            if (exitBtnText != null) exitBtnText.font = labelFont;
            
            if (confirmPromptText != null) confirmPromptText.font = labelFont;
            if (confirmYesText != null) confirmYesText.font = labelFont;
            if (confirmNoText != null) confirmNoText.font = labelFont;
            
            if (modalTitleText != null) modalTitleText.font = labelFont;
            if (modalBodyText != null) modalBodyText.font = bodyFont;
            if (modalReplayText != null) modalReplayText.font = labelFont;
            if (modalLobbyText != null) modalLobbyText.font = labelFont;
        }

        private Text CreateText(Transform parent, string name, int size, FontStyle style, Color color, TextAnchor anchor)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text txt = go.GetComponent<Text>();
            // Every text starts with bodyFont, which EnsureHierarchy has already defaulted before
            // any text is created.
            txt.font = bodyFont;
            txt.fontSize = size;
            txt.fontStyle = style;
            txt.color = color;
            txt.alignment = anchor;
            return txt;
        }

        private Button CreateIconButton(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick, out Text text)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);

            Image img = go.GetComponent<Image>();
            img.color = new Color(50f / 255f, 54f / 255f, 66f / 255f);
            Button btn = go.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            text = CreateText(go.transform, "Icon", 16, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            text.text = label;
            // Zero-size stretch anchors make the icon label fill the whole button.
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            return btn;
        }

        /// <summary>
        /// CreateMenuButton and CreateMiniButton build the same image-backed button with a
        /// stretched 12-pt label. They differ only in that the mini variant takes its background
        /// color as a parameter.
        /// </summary>
        private Button CreateMenuButton(Transform parent, string name, out RectTransform btnRt, out Text text, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            btnRt = go.GetComponent<RectTransform>();

            Image img = go.GetComponent<Image>();
            img.color = new Color(40f / 255f, 44f / 255f, 56f / 255f);
            Button btn = go.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            text = CreateText(go.transform, "Label", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            return btn;
        }

        private Button CreateMiniButton(Transform parent, string name, out RectTransform btnRt, Color col, out Text text, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            btnRt = go.GetComponent<RectTransform>();

            Image img = go.GetComponent<Image>();
            img.color = col;
            Button btn = go.GetComponent<Button>();
            btn.onClick.AddListener(onClick);

            text = CreateText(go.transform, "Label", 12, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter);
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);

            return btn;
        }

        /// <summary>
        /// anchoredPosition is measured from the pivot. sizeDelta is the size itself for point
        /// anchors and the amount added to the parent span for stretched anchors, so -32 means 32
        /// units narrower than the parent.
        /// </summary>
        private static void SetRect(RectTransform rt, Vector2 min, Vector2 max, Vector2 pivot, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }
    }
}
