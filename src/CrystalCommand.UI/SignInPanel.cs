/*
 * Builds and runs a modal account dialog on top of an identity adapter. It covers sign-in,
 * registration, password reset with a recovery code, a signed-in account view, a typed delete
 * confirmation and a one-time display of recovery codes. EnsureHierarchy builds the whole UI tree
 * once, on the first Show. While the dialog is visible, Update re-measures the safe area every
 * frame, reapplies the responsive layout when the breakpoint or size changes, and calls Render.
 * Render derives page visibility, interactability, localized text and the status line from the
 * current page, the pending notice and the adapter's state. Button handlers validate input, empty
 * the credential fields and pass an async call to Execute or DoLogout. Those methods stamp a
 * generation counter, and Bind, Hide and each new request bump it, so a result that arrives after
 * the dialog was hidden, rebound or reused is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CrystalCommand.Platform;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>Mobile-first account dialog driven by an <see cref="IdentityAdapter"/>.</summary>
    public sealed class SignInPanel : MonoBehaviour
    {
        /// <summary>
        /// Base font size for inputs and primary buttons. Secondary buttons and notes use two
        /// points less, and tabs use three points less.
        /// </summary>
        private const int  InputFontSize = 16;
        /// <summary>
        /// Card size in canvas units for the Medium and Wide breakpoints. ApplyResponsiveLayout
        /// treats these values as upper caps, not fixed sizes.
        /// </summary>
        private const float CardWidth  = 480f;
        private const float CardHeight = 640f;

        /// <summary>
        /// Can be null. Render then shows a not-connected message and every commit action stays
        /// disabled.
        /// </summary>
        private IdentityAdapter adapter;
        private Canvas          canvas;
        /// <summary>
        /// Set from EnsureCanvas's result. When true, this component gets sorting order 50. When
        /// false, Show moves it to the last sibling so it draws above its neighbours.
        /// </summary>
        private bool            ownsCanvas;
        /// <summary>
        /// visible gates Update and the tail of every async completion. disposed is set once in
        /// OnDestroy, and from then on every entry point returns at once.
        /// </summary>
        private bool            visible;
        private bool            disposed;

        /// <summary>
        /// Doubles as the built flag for EnsureHierarchy. It is also the root that OnDestroy tears
        /// down, taking the whole dialog with it.
        /// </summary>
        private RectTransform   safeArea;
        private RectTransform   panel;
        /// <summary>
        /// Full-area dimmed backdrop that parents the card. Toggling it shows or hides everything
        /// at once, and Render does nothing while it is null.
        /// </summary>
        private GameObject      blocker;

        // === Shared header bits ===
        private GameObject tabsRow;
        /// <summary>
        /// Page roots, each built by Section. Render expects every one of them to carry a
        /// CanvasGroup.
        /// </summary>
        private GameObject loginPage, registerPage, recoveryPage, accountPage, deletionPage, codesPage;
        private InputField username, password;
        private InputField regUsername, regPassword, regConfirmPassword;
        private InputField recoveryUsername, recoveryCode, newPassword;
        private InputField deletePassword;
        private Text titleText, offlineNoteText, regNoteText;
        private Text tabLoginText, tabRegisterText;
        private Image tabLoginImage, tabRegisterImage;
        private Button tabLoginBtn, tabRegisterBtn;
        private Text loginBtnText, registerBtnText, logoutBtnText, switchToRegisterText, switchToLoginText, forgotPasswordText;
        private Text accountName;
        private Text message;
        private Text codesText;
        private Button login, register, recover, deleteConfirm, logout, copyCodes;
        /// <summary>
        /// One-shot status message. When it is non-empty it outranks the adapter's error, the busy
        /// text and the status text in Render. isSuccessNotice picks its colour.
        /// </summary>
        private string notice = string.Empty;
        private Page page;
        /// <summary>
        /// Token for async completions. Execute captures, say, 5; if Hide runs meanwhile it becomes
        /// 6, and the completion sees 5 != 6 and discards its result.
        /// </summary>
        private long uiGeneration;
        private bool isSuccessNotice;

        /// <summary>
        /// Starts as the enum cast of -1. EnsureHierarchy replaces it with the first real
        /// classification, and Update compares against it to detect breakpoint changes.
        /// </summary>
        private MenuBreakpoint                  breakpoint = (MenuBreakpoint)(-1);
        private RectTransform                   header;
        private RectTransform                   tabsRowRect;
        private RectTransform                   scrollRoot;
        private RectTransform                   contentRect;
        private RectTransform                   footer;
        private RectTransform                   primarySlot;
        private RectTransform                   closeArea;
        private RectTransform                   codesGrid;
        private GridLayoutGroup                 codesGridLayout;
        private Button                          codesContinue;
        private Text                            codesContinueText;
        private Text                            recoverBtnText;
        private Text                            deleteConfirmText;
        private Text                            copyCodesText;
        /// <summary>
        /// LayoutElements whose preferredHeight ApplyResponsiveLayout rewrites whenever the
        /// breakpoint changes: buttons, tabs and input wells respectively.
        /// </summary>
        private readonly List<LayoutElement>    buttonPads = new List<LayoutElement>();
        private readonly List<LayoutElement>    tabPads = new List<LayoutElement>();
        private readonly List<LayoutElement>    inputPads = new List<LayoutElement>();
        /// <summary>
        /// Every Text made through Label or RegisterFont, paired with its font role, so ApplyFonts
        /// can re-resolve all of them when the menu fonts change.
        /// </summary>
        private readonly List<FontSlot>         fontSlots = new List<FontSlot>();
        private readonly List<InputField>       styledFields = new List<InputField>();
        /// <summary>
        /// Label of each code cell. The list only grows, and SyncCodeCells hides cells beyond the
        /// current code count instead of destroying them.
        /// </summary>
        private readonly List<Text>             codeCells = new List<Text>();
        /// <summary>
        /// Current control heights. The builders read them at creation time, so controls made
        /// before the first ApplyResponsiveLayout start at these defaults.
        /// </summary>
        private float                           inputHeight = 44f;
        private float                           buttonHeight = 44f;
        private float                           primaryHeight = 52f;
        /// <summary>
        /// (-1,-1) never equals a real safe-area size, so the first comparison against it always
        /// registers a change.
        /// </summary>
        private Vector2                         lastSafeSize = new Vector2(-1f, -1f);
        /// <summary>
        /// Last codesText value pushed into the cells. It starts as null, so even an empty first
        /// value differs from it and the grid gets hidden on the first sync.
        /// </summary>
        private string                          codesMirror = null;
        /// <summary>
        /// Prevents a second subscription to FontsChanged and tells OnDestroy whether it must
        /// unsubscribe.
        /// </summary>
        private bool                            fontsHooked;

        /// <summary>
        /// Login, Register and Recovery render only while signed out. Account and
        /// DeleteConfirmation render only while signed in. RecoveryCodes renders in either state.
        /// </summary>
        private enum Page { Login, Register, Recovery, Account, DeleteConfirmation, RecoveryCodes }

        /// <summary>
        /// Pairs a label with the font role it was created with.
        /// </summary>
        private sealed class FontSlot
        {
            public Text Text;
            public MenuKit.FontRole Role;
        }

        /// <summary>
        /// False after destruction even if the dialog was visible at that moment.
        /// </summary>
        public bool IsOpen { get { return visible && !disposed; } }

        /// <summary>
        /// A switch to a different adapter cancels the old one's busy request. Rebinding the same
        /// adapter does not cancel anything.
        /// </summary>
        public void Bind(IdentityAdapter identity)
        {
            if (disposed) return;
            if (adapter != null && adapter != identity && adapter.IsBusy) adapter.Cancel();
            // Bumping the generation makes any completion from the previous adapter's request a
            // no-op. Typed secrets and shown codes are then wiped before the new adapter decides
            // the page.
            uiGeneration++;
            ClearInputs();
            ClearCodes();
            adapter = identity;
            page = adapter != null && adapter.IsAuthenticated ? Page.Account : Page.Login;
            // Only renders when visible; otherwise the next Show renders with this adapter.
            if (visible) Render();
        }

        /// <summary>
        /// Builds the hierarchy on the first call, resets the notice, picks Account or Login from
        /// the adapter's state, then activates the blocker and renders. Show does not bump the
        /// generation, so a request still in flight when Show runs can still complete into the
        /// dialog.
        /// </summary>
        public void Show()
        {
            if (disposed) return;
            EnsureHierarchy();
            // With a shared canvas, draw order follows sibling order, so moving to the end puts
            // the dialog over other UI under that canvas.
            if (!ownsCanvas) transform.SetAsLastSibling();
            visible   = true;
            notice    = string.Empty;
            isSuccessNotice = false;
            page      = adapter != null && adapter.IsAuthenticated ? Page.Account : Page.Login;
            blocker.SetActive(true);
            Render();
        }

        /// <summary>
        /// Safe to call before the hierarchy exists, because the blocker is null-checked.
        /// </summary>
        public void Hide()
        {
            if (disposed) return;
            // The generation bump comes before the cancel, so a request finishing because of the
            // cancel finds a stale token and leaves the dialog untouched.
            uiGeneration++;
            visible = false;
            if (adapter != null && adapter.IsBusy) adapter.Cancel();
            ClearInputs();
            ClearCodes();
            notice = string.Empty;
            isSuccessNotice = false;
            if (blocker != null) blocker.SetActive(false);
        }

        /// <summary>
        /// Unsubscribes from font changes first, whether or not the dialog was already disposed.
        /// </summary>
        private void OnDestroy()
        {
            if (fontsHooked)
            {
                MenuKit.FontsChanged -= ApplyFonts;
                fontsHooked = false;
            }

            if (disposed) return;
            // Hide must run before disposed is set, because Hide returns early once disposed is
            // true.
            Hide();
            disposed = true;
            // Destroying the safe-area root removes the blocker, the card and every control built
            // under it.
            if (safeArea != null) HudCanvasUtil.DestroyOwned(safeArea.gameObject);
        }

        /// <summary>
        /// Runs every frame while the dialog is visible.
        /// </summary>
        private void Update()
        {
            if (!visible || disposed) return;
            HudCanvasUtil.UpdateScale(canvas, ownsCanvas);
            HudSidebarLayout.ApplySafeArea(safeArea);
            // Falls back to 1 when the canvas is missing or its scale factor is not positive,
            // which avoids dividing by zero. For example, a 2400x1080-pixel safe area at scale 2
            // becomes 1200x540 units.
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 safeUnits = new Vector2(Screen.safeArea.width / scale, Screen.safeArea.height / scale);
            MenuBreakpoint bp = MenuLayout.Classify(safeUnits);
            // Layout is redone only when the breakpoint or the unit size changes. Render still
            // runs every frame, so busy, status and error changes from the adapter appear without
            // any callback.
            if (bp != breakpoint || safeUnits != lastSafeSize)
            {
                breakpoint = bp; lastSafeSize = safeUnits;
                ApplyResponsiveLayout(bp, safeUnits);
            }
            Render();
        }

        /// <summary>
        /// Builds the entire dialog exactly once. Order matters: primarySlot must exist before
        /// FooterPrimary is called, and the card must be parented to the blocker so hiding the
        /// blocker hides everything.
        /// </summary>
        private void EnsureHierarchy()
        {
            // Subsequent Show calls stop here and reuse the existing hierarchy.
            if (safeArea != null) return;
            ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out canvas);
            if (ownsCanvas && canvas != null) canvas.sortingOrder = 50;
            safeArea = Rect("IdentitySafeArea", transform);
            HudSidebarLayout.ApplySafeArea(safeArea);

            // The blocker parents the card and is stretched over the safe area, so it both dims
            // the scene and swallows clicks behind the card.
            blocker = new GameObject("SignInBlocker", typeof(RectTransform), typeof(Image));
            blocker.transform.SetParent(safeArea, false);
            Stretch((RectTransform)blocker.transform);
            MenuScrim.Apply(blocker.GetComponent<Image>());  // shared dim backdrop

            // Centered card of fixed unit size; ApplyResponsiveLayout adapts it per breakpoint.
            Image background = MenuKit.Panel(blocker.transform, "SignInPanel", true, true);  // bracketed HUD card
            panel = background.rectTransform;
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(CardWidth, CardHeight);

            // ---------- Shared header: title + tabs ----------
            header = Rect("Header", panel);
            titleText = Label(header, "Title", MenuKit.FontRole.Title, 22, MenuKit.Amber, TextAnchor.MiddleLeft);
            titleText.text = "Commander account [Alpha]";
            tabsRowRect = Rect("TabsRow", header);
            tabsRow = tabsRowRect.gameObject;
            // Both tabs are force-expanded horizontally, so they split the row width equally with
            // an 8-unit gap.
            var hlg = tabsRow.AddComponent<HorizontalLayoutGroup>(); hlg.spacing = 8f;
            hlg.childControlHeight = hlg.childControlWidth = true;
            hlg.childForceExpandHeight = hlg.childForceExpandWidth = true;
            hlg.childAlignment = TextAnchor.MiddleCenter;

            // Each tuple returns the button, its target image and its label. Render later checks
            // the image and button for null before restyling the tab.
            var tabHandles = TabButton(tabsRow.transform, "Sign in", () => SwitchToLogin());
            tabLoginBtn = tabHandles.button; tabLoginImage = tabHandles.image; tabLoginText = tabHandles.text;
            tabHandles = TabButton(tabsRow.transform, "Create account", () => SwitchToRegister());
            tabRegisterBtn = tabHandles.button; tabRegisterImage = tabHandles.image; tabRegisterText = tabHandles.text;

            // ---------- Scrollable content (pages stack inside) ----------
            scrollRoot = Rect("AccountScroll", panel);
            // The translucent fill gives the Mask a graphic to clip with, and showMaskGraphic
            // keeps that fill visible behind the pages.
            scrollRoot.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            scrollRoot.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            ScrollRect scroll = scrollRoot.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            // Clamped movement stops the content at its ends instead of letting it overscroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.viewport = scrollRoot;
            scroll.scrollSensitivity = 28f;

            // Anchored to the top edge and stretched across the width, with a top pivot. Growth in
            // height extends downward and scrolling starts at the top.
            contentRect = Rect("Content", scrollRoot);
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = Vector2.one;
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.sizeDelta = Vector2.zero;

            var contentVlg = contentRect.gameObject.AddComponent<VerticalLayoutGroup>();
            contentVlg.spacing = 10f;
            contentVlg.padding = new RectOffset(0, 0, 0, 4);
            contentVlg.childControlWidth = true;
            contentVlg.childControlHeight = true;
            contentVlg.childForceExpandWidth = true;
            // Children keep their preferred heights instead of being stretched. The
            // ContentSizeFitter then sums those heights to size the scrollable content.
            contentVlg.childForceExpandHeight = false;

            var fitter = contentRect.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = contentRect;

            RectTransform scrollContent = contentRect;

            // ---------- Shared footer: primary + close ----------
            footer = Rect("Footer", panel);
            // All four primary buttons are stretched over this one slot. Render enables only the
            // one that belongs to the current page.
            primarySlot = Rect("PrimarySlot", footer);
            login    = FooterPrimary("Sign in",        () => DoLogin(),    out loginBtnText);
            register = FooterPrimary("Create account", () => DoRegister(), out registerBtnText);
            recover  = FooterPrimary("Reset password", () => DoRecover(),  out recoverBtnText);
            // Clears the codes before Back. Back clears them again and returns to Account or
            // Login.
            codesContinue = FooterPrimary("I have saved the codes", () => { ClearCodes(); Back(); },
                out codesContinueText);

            closeArea = Rect("CloseArea", footer);
            Button close = MenuKit.Secondary(closeArea, "Close / cancel request", "Close / cancel request",
                InputFontSize - 2, out Text closeText);
            MenuKit.Stretch((RectTransform)close.transform, 0f);
            // Hide also cancels a busy adapter request, which is why the button reads as close or
            // cancel.
            close.onClick.AddListener(Hide);
            RegisterFont(closeText, MenuKit.FontRole.Label);

            // ---------- Page: LOGIN ----------
            loginPage = Section("LoginPage", scrollContent);
            // Render overwrites this note every frame with the text for the active locale.
            offlineNoteText = FixedLabel(loginPage.transform, "Guest play stays offline. Online accounts do not import offline XP. Sessions stay in memory; sign in again after restarting.", 66f);
            // Usernames are capped at 24 characters. Passwords and new passwords are capped at
            // 128.
            username = Field(loginPage.transform, "Username", "Username (3-24 characters)", false, 24);
            password = Field(loginPage.transform, "Password", "Password (min 6 characters)", true, 128);
            {
                // Link buttons are cyan secondary buttons stacked inside the page's layout group.
                Button createAccountLink = LinkButton(loginPage.transform, "Don't have an account? Create one", () => SwitchToRegister(), out switchToRegisterText);
                Button forgotLink = LinkButton(loginPage.transform, "Use a recovery code", () => SwitchToRecovery(), out forgotPasswordText);
            }

            // ---------- Page: REGISTER ----------
            registerPage = Section("RegisterPage", scrollContent);
            regNoteText = FixedLabel(registerPage.transform, "Choose a username (3-24 characters) and password (min 6 characters).", 50f);
            regUsername = Field(registerPage.transform, "RegUsername", "Username (3-24 characters)", false, 24);
            regPassword = Field(registerPage.transform, "RegPassword", "Password (min 6 characters)", true, 128);
            regConfirmPassword = Field(registerPage.transform, "RegConfirmPassword", "Confirm password", true, 128);
            {
                Button signInLink = LinkButton(registerPage.transform, "Already have an account? Sign in", () => SwitchToLogin(), out switchToLoginText);
            }

            // ---------- Page: RECOVERY ----------
            recoveryPage = Section("Recovery", scrollContent);
            FixedLabel(recoveryPage.transform, "Enter your username, one unused recovery code and a new password. This signs out every device. It does not sign you in automatically.", 88f);
            recoveryUsername = Field(recoveryPage.transform, "RecoveryUsername", "Username", false, 24);
            // Uses password content type, so the recovery code is masked while typed. Its limit is
            // 43 characters.
            recoveryCode = Field(recoveryPage.transform, "RecoveryCode", "Recovery code", true, 43);
            newPassword = Field(recoveryPage.transform, "NewPassword", "New password (min 6 characters)", true, 128);
            {
                Button backToSignInLink = LinkButton(recoveryPage.transform, "Back to sign in", () => SwitchToLogin(), out Text backToSignInText);
            }

            // ---------- Page: ACCOUNT (signed-in) ----------
            accountPage = Section("AuthenticatedAccount", scrollContent);
            // Render fills this label from the adapter's account, or empties it when signed out.
            accountName = FixedLabel(accountPage.transform, string.Empty, 65f);
            logout      = SecondaryButton(accountPage.transform, "Sign out", () => DoLogout(), out logoutBtnText);
            {
                // The delete entry is de-emphasized under Sign out and only opens the typed confirmation.
                Button deleteLink = SecondaryButton(accountPage.transform, "Delete account...", () => { page = Page.DeleteConfirmation; ClearInputs(); notice = string.Empty; isSuccessNotice = false; Render(); }, MenuKit.Red);
            }

            // ---------- Page: DELETE CONFIRMATION ----------
            deletionPage = Section("DeleteConfirmation", scrollContent);
            FixedLabel(deletionPage.transform, "Permanently delete this online account? This removes its sign-in credentials and ends every session. Offline progress stays on this device. Enter your current password to confirm.", 108f);
            deletePassword = Field(deletionPage.transform, "DeletePassword", "Current password", true, 128);
            // Only interactable while signed in and not busy. Pressing it reads and clears the
            // password field before calling the adapter.
            deleteConfirm = SecondaryButton(deletionPage.transform, "Confirm permanent deletion", () => DoDelete(), out deleteConfirmText, MenuKit.Red);
            {
                Button deleteCancel = LinkButton(deletionPage.transform, "Cancel deletion", () => Back(), out Text deleteCancelText);
            }

            // ---------- Page: RECOVERY CODES ----------
            codesPage = Section("RecoveryCodes", scrollContent);
            FixedLabel(codesPage.transform, "Save these recovery codes now. They are shown once. Anyone with a code can reset your password. Closing this panel clears this display.", 88f);

            // Readable two-column grid; the mirrored text drives it, so clipboard and display stay one source.
            codesGrid = Rect("RecoveryCodeGrid", codesPage.transform);
            codesGridLayout = codesGrid.gameObject.AddComponent<GridLayoutGroup>();
            codesGridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            codesGridLayout.constraintCount = 2;
            codesGridLayout.spacing = new Vector2(10f, 8f);
            codesGridLayout.cellSize = new Vector2(150f, 34f);
            codesGridLayout.padding = new RectOffset(0, 0, 0, 0);
            codesGridLayout.childAlignment = TextAnchor.UpperLeft;
            // Invisible holder of the newline-joined codes: one unit tall and fully transparent.
            // It feeds both the clipboard copy and SyncCodeCells.
            codesText = FixedLabel(codesPage.transform, string.Empty, 1f);
            codesText.supportRichText = false;
            codesText.fontSize = 12;
            codesText.color = new Color(MenuKit.Crystal.r, MenuKit.Crystal.g, MenuKit.Crystal.b, 0f);
            copyCodes = SecondaryButton(codesPage.transform, "Copy recovery codes", () => {
                // Copies the newline-joined codes exactly as stored to the system clipboard.
                GUIUtility.systemCopyBuffer = codesText.text;
                notice = LocaleAdapter.CurrentLocale == UiLocale.Ro ? "Codurile de recuperare au fost copiate. Păstrează-le în siguranță!" : "Recovery codes copied. Store them somewhere safe.";
                isSuccessNotice = true;
                Render();
            }, out copyCodesText, MenuKit.Amber);

            // Shared status line below the pages
            message = FixedLabel(scrollContent, string.Empty, 70f);
            message.name = "IdentityStatus";

            // Keep the corner brackets above the panel's fill so they read over the scrollable content.
            var brackets = panel.Find("Brackets") as RectTransform;
            if (brackets != null) brackets.SetAsLastSibling();

            // The dialog is built hidden; Show activates the blocker after this returns.
            blocker.SetActive(false);

            // Repaint labels whenever the menu fonts change.
            if (!fontsHooked)
            {
                MenuKit.FontsChanged += ApplyFonts;
                fontsHooked = true;
            }

            // Uses the same formula as Update, so Update's first frame sees no change unless the
            // screen has actually changed.
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 initialSafeUnits = new Vector2(Screen.safeArea.width / scale, Screen.safeArea.height / scale);
            breakpoint = MenuLayout.Classify(initialSafeUnits);
            lastSafeSize = initialSafeUnits;
            ApplyResponsiveLayout(breakpoint, initialSafeUnits);
            // Re-resolves every registered label font and restyles every input once the tree
            // exists.
            ApplyFonts();
        }

        // ---------------- Responsive layout ----------------
        // Medium/Wide: a centered card capped at 480x640 units. Compact: a full-height sheet on the
        // right edge. Narrow: the panel fills the safe area with an 8-unit margin.
        // The header band holds the title and the tab row below it, the footer band holds the primary
        // button above the close/cancel button, and the scroll viewport spans the body between them.
        private void ApplyResponsiveLayout(MenuBreakpoint bp, Vector2 safeUnits)
        {
            // Does nothing until the hierarchy exists. Compact and Narrow count as small screens,
            // with tighter insets and slightly taller inputs.
            if (panel == null || header == null) return;
            bool compact = bp == MenuBreakpoint.Compact, narrow = bp == MenuBreakpoint.Narrow;
            bool smallScreen = compact || narrow;
            float inset = smallScreen ? 10f : 18f;
            float titleHeight = smallScreen ? 30f : 36f;
            float tabsHeight = 44f;
            inputHeight = smallScreen ? 46f : 44f;
            buttonHeight = smallScreen ? 46f : 44f;
            primaryHeight = smallScreen ? 48f : 52f;

            if (titleText != null)
            {
                // Title size steps down from 24 for Wide to 22 for Medium and 20 for anything
                // else.
                titleText.fontSize = bp == MenuBreakpoint.Wide ? 24 : bp == MenuBreakpoint.Medium ? 22 : 20;
            }

            float panelWidth;
            if (narrow)
            {
                panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one;
                panel.pivot = new Vector2(0.5f, 0.5f);
                panel.offsetMin = new Vector2(8f, 8f); panel.offsetMax = new Vector2(-8f, -8f);
                // In Narrow mode the anchors size the panel. panelWidth is kept only for the code
                // grid and is floored at 200.
                panelWidth = Mathf.Max(200f, safeUnits.x - 16f);
            }
            else if (compact)
            {
                // The sheet takes 55% of the safe width, clamped to 300..620 units. For example,
                // 900 units gives 495, and 400 units gives 300.
                float width = Mathf.Clamp(safeUnits.x * 0.55f, 300f, 620f);
                panel.anchorMin = new Vector2(1f, 0f); panel.anchorMax = Vector2.one;
                panel.pivot = new Vector2(1f, 0.5f);
                // Anchored to the right edge: the left edge sits width+8 units in from the right
                // and the right edge sits 8 units in, so the sheet is exactly width units wide.
                panel.offsetMin = new Vector2(-width - 8f, 8f); panel.offsetMax = new Vector2(-8f, -8f);
                panelWidth = width;
            }
            else
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = Vector2.zero;
                // For example, a 1200x540 safe area with an inset of 18 gives a width of min(480,
                // max(280, 1164)) = 480 and a height of min(640, max(360, 504)) = 504.
                panelWidth = Mathf.Min(CardWidth, Mathf.Max(280f, safeUnits.x - 2f * inset));
                panel.sizeDelta = new Vector2(panelWidth, Mathf.Min(CardHeight, Mathf.Max(360f, safeUnits.y - 2f * inset)));
            }

            // The header band holds the title and, below it, the tab row; the footer holds the primary and close buttons.
            float headerHeight = titleHeight + 6f + tabsHeight;
            TopBand(header, 0f, headerHeight, inset, inset);
            TopBand(titleText != null ? titleText.rectTransform : null, 0f, titleHeight, 0f, 0f);
            TopBand(tabsRowRect, titleHeight + 6f, tabsHeight, 0f, 0f);

            // Primary, an 8-unit gap, then close: 52+8+44 = 104 units on large screens and 48+8+46
            // = 102 on small ones.
            float footerHeight = primaryHeight + 8f + buttonHeight;
            BottomBand(footer, footerHeight, inset);
            TopBand(primarySlot, 0f, primaryHeight, 0f, 0f);
            TopBand(closeArea, primaryHeight + 8f, buttonHeight, 0f, 0f);

            // The scroll window spans the body between the header and footer bands, kept in by the inset.
            scrollRoot.anchorMin = Vector2.zero; scrollRoot.anchorMax = Vector2.one;
            scrollRoot.pivot = new Vector2(0.5f, 0.5f);
            // The bottom edge sits 8 units above the footer's top, which is at inset+footerHeight.
            // On a wide card that is 104+18+8 = 130 units up. The top edge sits inset+8 below the
            // header.
            scrollRoot.offsetMin = new Vector2(inset, footerHeight + inset + 8f);
            scrollRoot.offsetMax = new Vector2(-inset, -(headerHeight + inset + 8f));

            // Buttons, tabs and inputs follow the breakpoint's control heights.
            for (int i = 0; i < buttonPads.Count; i++) if (buttonPads[i] != null) buttonPads[i].preferredHeight = buttonHeight;
            for (int i = 0; i < tabPads.Count; i++) if (tabPads[i] != null) tabPads[i].preferredHeight = tabsHeight;
            for (int i = 0; i < inputPads.Count; i++) if (inputPads[i] != null) inputPads[i].preferredHeight = inputHeight;

            if (codesGridLayout != null)
            {
                // Content width minus the 10-unit column gap, halved, gives the cell width. For
                // example, 480-36 = 444 gives (444-10)/2 = 217 units, with a floor of 88.
                float contentWidth = Mathf.Max(180f, panelWidth - 2f * inset);
                codesGridLayout.cellSize = new Vector2(Mathf.Max(88f, (contentWidth - 10f) * 0.5f), smallScreen ? 32f : 34f);
            }
        }

        // Aligns a band to a panel edge in canvas units: full width, spanning `height` from the top edge
        // (top anchor) or bottom edge (bottom anchor), inset by the given margins.
        private static void TopBand(RectTransform rt, float top, float height, float left, float right)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(left, -top - height);
            rt.offsetMax = new Vector2(-right, -top);
        }
        /// <summary>
        /// Spans from inset to inset+height above the parent's bottom edge, inset by the same
        /// margin on both sides.
        /// </summary>
        private static void BottomBand(RectTransform rt, float height, float inset)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0f, 0f); rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.offsetMin = new Vector2(inset, inset); rt.offsetMax = new Vector2(-inset, inset + height);
        }

        /// <summary>
        /// Runs on every FontsChanged event and once at the end of EnsureHierarchy. Labels
        /// destroyed since they were registered are skipped.
        /// </summary>
        private void ApplyFonts()
        {
            if (disposed) return;
            for (int i = 0; i < fontSlots.Count; i++)
            {
                FontSlot slot = fontSlots[i];
                if (slot.Text != null) slot.Text.font = MenuKit.Resolve(slot.Role);
            }
            for (int i = 0; i < styledFields.Count; i++) MenuKit.StyleInput(styledFields[i], InputFontSize);
        }

        // ---------------- Interaction ----------------
        private void SwitchToRegister()
        {
            // Carries the sign-in username over only when the register field is still empty.
            // ClearInputs then wipes every password-type field on both pages.
            if (username != null && regUsername != null && !string.IsNullOrEmpty(username.text) && string.IsNullOrEmpty(regUsername.text)) regUsername.text = username.text;
            page = Page.Register; notice = string.Empty; isSuccessNotice = false; ClearInputs(); Render();
        }

        private void SwitchToLogin()
        {
            // Mirror of SwitchToRegister: carries the register username back only when the sign-in
            // field is empty.
            if (regUsername != null && username != null && !string.IsNullOrEmpty(regUsername.text) && string.IsNullOrEmpty(username.text)) username.text = regUsername.text;
            page = Page.Login; notice = string.Empty; isSuccessNotice = false; ClearInputs(); Render();
        }

        private void SwitchToRecovery()
        {
            // Seed username from wherever it lives so the player does not retype it.
            if (recoveryUsername != null)
            {
                // Prefers the sign-in username and falls back to the register one. An empty result
                // leaves any existing recovery username unchanged.
                string seed = string.IsNullOrEmpty(username?.text) ? regUsername?.text ?? string.Empty : username.text;
                if (!string.IsNullOrEmpty(seed)) recoveryUsername.text = seed;
            }
            page = Page.Recovery; notice = string.Empty; isSuccessNotice = false; ClearInputs(); Render();
        }

        /// <summary>
        /// Returns to Account when signed in, otherwise to Login, and wipes any shown codes along
        /// the way.
        /// </summary>
        private void Back()
        {
            ClearInputs();
            ClearCodes();
            notice = string.Empty; isSuccessNotice = false;
            page = adapter != null && adapter.IsAuthenticated ? Page.Account : Page.Login;  // recovery codes are shown once
            Render();
        }

        /// <summary>
        /// Take empties the password field before validation, so even a rejected attempt leaves no
        /// password in the field. The username field is left as typed.
        /// </summary>
        private void DoLogin()
        {
            string u = username != null ? username.text : string.Empty;
            string p = Take(password);
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p)) { isSuccessNotice = false; notice = ro ? "Introdu numele de utilizator și parola." : "Please enter your username and password."; Render(); return; }
            // If Execute declines because there is no adapter, a request is busy or the dialog is
            // disposed, the lambda never runs and the taken password is simply dropped.
            Execute(() => adapter.LoginAsync(u, p));
        }

        private void DoRegister()
        {
            string u = regUsername != null ? regUsername.text : string.Empty;
            // Both password fields are cleared up front, whether or not validation passes.
            string chosenPassword = Take(regPassword);
            string repeatedPassword = Take(regConfirmPassword);
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(chosenPassword)) { isSuccessNotice = false; notice = ro ? "Introdu numele de utilizator și parola." : "Please enter a username and password."; Render(); return; }
            // Checks run in order: empty fields, then the 6-character minimum, then the match.
            // Only the first failure is reported.
            if (chosenPassword.Length < 6) { isSuccessNotice = false; notice = ro ? "Parola trebuie să aibă minimum 6 caractere." : "Password must be at least 6 characters."; Render(); return; }
            if (chosenPassword != repeatedPassword) { isSuccessNotice = false; notice = ro ? "Parolele introduse nu coincid." : "Passwords do not match."; Render(); return; }
            // The registration flag routes success to the recovery-code page instead of the plain
            // sign-in message.
            Execute(() => adapter.RegisterAsync(u, chosenPassword), registration: true);
        }

        private void DoRecover()
        {
            string u = recoveryUsername != null ? recoveryUsername.text : string.Empty;
            // The recovery code and new password are cleared before validation. The recovery
            // username is read but kept.
            string code = Take(recoveryCode);
            string np = Take(newPassword);
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(code) || string.IsNullOrEmpty(np)) { isSuccessNotice = false; notice = ro ? "Completează toate câmpurile de recuperare." : "Please fill in all recovery fields."; Render(); return; }
            Execute(() => adapter.RecoverAsync(u, code, np));
        }

        private void DoDelete()
        {
            // The password is emptied from the field before validation, so a rejected or declined
            // attempt leaves nothing behind.
            string p = Take(deletePassword);
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            if (string.IsNullOrEmpty(p)) { isSuccessNotice = false; notice = ro ? "Introdu parola pentru confirmare." : "Enter password to confirm."; Render(); return; }
            Execute(() => adapter.DeleteAsync(p));
        }

        /// <summary>
        /// Same guards and generation stamp as Execute, but it renders only after the await. A
        /// logout that finishes after Hide or a rebind changes nothing in the dialog.
        /// </summary>
        private async void DoLogout()
        {
            if (adapter == null || adapter.IsBusy || disposed) return;
            long generation = ++uiGeneration;
            notice = string.Empty; isSuccessNotice = false;
            await adapter.LogoutAsync();
            if (generation != uiGeneration || disposed || !visible) return; // stale after reopen/hide
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            isSuccessNotice = true;
            notice = ro ? "Te-ai deconectat." : "You have been signed out.";
            page = Page.Login; ClearInputs(); Render();
        }

        /// <summary>
        /// Runs one adapter request: stamps a fresh generation, clears the notice, awaits the
        /// request, then maps the result to a notice and a page. Exceptions are caught here and
        /// shown as a generic unavailable message.
        /// </summary>
        private async void Execute(Func<Task<bool>> operation, bool registration = false)
        {
            if (adapter == null || adapter.IsBusy || disposed) return;
            long generation = ++uiGeneration;
            notice = string.Empty;
            isSuccessNotice = false;
            // Rendering before the await removes any previous notice at once and shows whatever
            // busy state the adapter has already entered.
            Render();
            try
            {
                bool success = await operation();
                // A result for an older generation, or one that arrives after Hide or destruction,
                // is discarded without touching the dialog.
                if (generation != uiGeneration || disposed || !visible) return;
                ClearInputs();
                bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
                if (success && registration)
                {
                    // Falls back to "Commander" when the adapter has no account or no username.
                    string username = adapter?.Account?.Username ?? "Commander";
                    isSuccessNotice = true;
                    notice = ro ? "Cont creat cu succes! Te-ai autentificat ca " + username + "." : "Account created successfully! Signed in as " + username + ".";
                    // Show the one-time recovery codes before the account page; Back clears them.
                    // The returned array is wiped once joined.
                    string[] codes = adapter.TakeRecoveryCodes();
                    // The codes live only in the hidden codesText. The array's slots are cleared
                    // after joining. With no codes returned, the dialog goes straight to Account.
                    if (codes.Length > 0) { codesText.text = string.Join("\n", codes); page = Page.RecoveryCodes; Array.Clear(codes, 0, codes.Length); }
                    else page = Page.Account;
                }
                else if (success)
                {
                    string username = adapter?.Account?.Username ?? "Commander";
                    isSuccessNotice = true;
                    // The current page decides the message: Recovery means a reset,
                    // DeleteConfirmation means a deletion, and any other page is treated as a
                    // sign-in.
                    if (page == Page.Recovery)
                    {
                        notice = ro ? "Parola a fost resetată cu succes. Te poți conecta." : "Password reset successfully. You can now sign in.";
                        page = Page.Login;
                    }
                    else if (page == Page.DeleteConfirmation)
                    {
                        notice = ro ? "Contul online a fost șters." : "Online account deleted.";
                        page = Page.Login;
                    }
                    else
                    {
                        notice = ro ? "Te-ai autentificat cu succes ca " + username + "!" : "Signed in successfully as " + username + "!";
                        page = Page.Account;
                    }
                }
                else isSuccessNotice = false;
                Render();
            }
            catch (Exception)
            {
                // A stale generation leaves the dialog alone. Hide bumps the generation, so a
                // hidden dialog is not updated here either.
                if (generation == uiGeneration && !disposed)
                {
                    ClearInputs();
                    bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
                    isSuccessNotice = false;
                    notice = ro ? "Serviciul de conturi nu este disponibil." : "The account operation is unavailable.";
                    Render();
                }
            }
        }

        // ---------------- Rendering ----------------
        private void Render()
        {
            // Runs on every frame while visible and after each state change, so it must stay
            // idempotent. It derives all visibility, interactability and text from page, notice,
            // isSuccessNotice and the adapter.
            if (blocker == null) return;
            bool ro = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            IdentityAccount account = adapter?.Account;
            bool authenticated = account != null;
            bool busy = adapter != null && adapter.IsBusy;

            if (!authenticated)
            {
                // Losing authentication through expiry, logout or deletion sends the account-only
                // pages back to Login. This changes page, not just the view.
                if (page == Page.Account || page == Page.DeleteConfirmation) page = Page.Login;
            }

            // Tabs appear only on the signed-out Login and Register pages.
            bool showTabs = !authenticated && (page == Page.Login || page == Page.Register);
            if (tabsRow != null) tabsRow.SetActive(showTabs);

            if (loginPage != null)         loginPage.SetActive(!authenticated && page == Page.Login);
            if (registerPage != null)      registerPage.SetActive(!authenticated && page == Page.Register);
            if (recoveryPage != null)      recoveryPage.SetActive(!authenticated && page == Page.Recovery);
            if (accountPage != null)       accountPage.SetActive(authenticated && page == Page.Account);
            if (deletionPage != null)      deletionPage.SetActive(authenticated && page == Page.DeleteConfirmation);
            // The codes page ignores authentication, because successful registration signs the
            // player in before the codes are shown.
            if (codesPage != null)         codesPage.SetActive(page == Page.RecoveryCodes);

            SetActiveSafe(login != null ? login.gameObject : null, !authenticated && page == Page.Login);
            SetActiveSafe(register != null ? register.gameObject : null, !authenticated && page == Page.Register);
            SetActiveSafe(recover != null ? recover.gameObject : null, !authenticated && page == Page.Recovery);
            SetActiveSafe(codesContinue != null ? codesContinue.gameObject : null, page == Page.RecoveryCodes);

            if (tabLoginImage != null && tabLoginBtn != null)
            {
                MenuKit.SetChoice(tabLoginBtn, tabLoginText, page == Page.Login);
                tabLoginText.text = ro ? "CONECTARE" : "SIGN IN";
            }
            if (tabRegisterImage != null && tabRegisterBtn != null)
            {
                MenuKit.SetChoice(tabRegisterBtn, tabRegisterText, page == Page.Register);
                tabRegisterText.text = ro ? "CONT NOU" : "CREATE ACCOUNT";
            }

            // Commit actions need an adapter, a service that is not closed and no request in
            // flight. Sign out and delete only need a signed-in, idle adapter.
            bool actionable = adapter != null && adapter.Status != IdentityStatus.ServiceClosed && !busy;
            GameObject[] pageRoots = { loginPage, registerPage, recoveryPage, accountPage, deletionPage, codesPage };
            foreach (var root in pageRoots)
            {
                // Relies on the CanvasGroup that Section adds to every page root.
                if (root != null) root.GetComponent<CanvasGroup>().interactable = actionable;
            }

            if (login != null) login.interactable = actionable;
            if (register != null) register.interactable = actionable;
            if (recover != null) recover.interactable = actionable;
            if (logout != null) logout.interactable = authenticated && !busy;
            if (deleteConfirm != null) deleteConfirm.interactable = authenticated && !busy;
            // Copy is enabled only while codes are present in the hidden text.
            if (copyCodes != null) copyCodes.interactable = !string.IsNullOrEmpty(codesText?.text);
            // The primary turns dusty once nothing can commit, so a dead button is visibly inert.
            MenuKit.SetPrimaryEnabled(login, loginBtnText, actionable);
            MenuKit.SetPrimaryEnabled(register, registerBtnText, actionable);
            MenuKit.SetPrimaryEnabled(recover, recoverBtnText, actionable);
            MenuKit.SetPrimaryEnabled(codesContinue, codesContinueText, actionable);

            // When signed in the title is always the account title. Otherwise Register and
            // Recovery get their own titles, and every other page uses the sign-in title.
            if (titleText != null)
            {
                titleText.text = authenticated ? (ro ? "Cont Comandant [Alpha]" : "Commander account [Alpha]")
                                               : (page == Page.Register ? (ro ? "Înregistrare Cont Nou [Alpha]" : "Create Account [Alpha]")
                                                                        : (page == Page.Recovery ? (ro ? "Recuperare Parolă [Alpha]" : "Password Recovery [Alpha]")
                                                                                                 : (ro ? "Conectare Comandant [Alpha]" : "Commander Sign In [Alpha]")));
            }
            if (offlineNoteText != null) offlineNoteText.text = ro ? "Jocul ca oaspete rămâne offline. Conturile online nu importă XP-ul offline. Sesiunile sunt păstrate doar în memorie." : "Guest play stays offline. Online accounts do not import offline XP. Sessions stay in memory; sign in again after restarting.";
            if (regNoteText != null) regNoteText.text = ro ? "Alege un nume (3-24 caractere) și o parolă sigură (min. 6 caractere)." : "Choose a username (3-24 characters) and password (min 6 characters).";

            if (loginBtnText != null) loginBtnText.text = ro ? "Conectare" : "Sign in";
            if (registerBtnText != null) registerBtnText.text = ro ? "Creează cont" : "Create account";
            if (switchToRegisterText != null) switchToRegisterText.text = ro ? "Nu ai cont? Creează cont nou" : "Don't have an account? Create one";
            if (switchToLoginText != null) switchToLoginText.text = ro ? "Ai deja cont? Conectează-te" : "Already have an account? Sign in";
            if (forgotPasswordText != null) forgotPasswordText.text = ro ? "Ai uitat parola? Folosește cod de recuperare" : "Use a recovery code";
            if (logoutBtnText != null) logoutBtnText.text = ro ? "Deconectare" : "Sign out";

            if (accountName != null) accountName.text = authenticated ? (ro ? "Conectat ca " + account.Username + "\nCont online activ; progresul offline rămâne separat." : "Signed in as " + account.Username + "\nOnline account; offline progress stays separate.") : string.Empty;

            // Priority order: pending notice, missing adapter, the adapter's SafeError, busy, then
            // the adapter's status text.
            if (message != null)
            {
                if (!string.IsNullOrEmpty(notice)) { message.text = notice; message.color = isSuccessNotice ? MenuKit.Crystal : MenuKit.Red; }
                else if (adapter == null) { message.text = ro ? "Serviciul de conturi nu este conectat." : "Account service is not connected."; message.color = MenuKit.Red; }
                else if (!string.IsNullOrEmpty(adapter.SafeError)) { message.text = adapter.SafeError; message.color = MenuKit.Red; }
                else if (busy) { message.text = ro ? "Se contactează serviciul de conturi..." : "Contacting account service..."; message.color = MenuKit.AmberLight; }
                else { message.text = StatusText(adapter.Status, ro); message.color = MenuKit.Muted; }
            }

            // Runs on every Render but exits early unless the code text has changed.
            SyncCodeCells();
        }

        // Calls SetActive only when the active state actually changes.
        private static void SetActiveSafe(GameObject target, bool on)
        {
            // Skips the call when the object is already in the requested state.
            if (target != null && target.activeSelf != on) target.SetActive(on);
        }

        // One cell per code, split from the same string the clipboard copy uses.
        private void SyncCodeCells()
        {
            if (codesGrid == null || codesText == null) return;
            // Compared by value against the last synced text, so the cells are rebuilt only when
            // the codes change.
            string mirror = codesText.text ?? string.Empty;
            if (mirror == codesMirror) return;
            codesMirror = mirror;
            // Splits on newlines. For example, "a\nb\nc" gives three cells, laid out as two rows
            // in the two-column grid.
            string[] codes = mirror.Length == 0 ? Array.Empty<string>() : mirror.Split('\n');
            EnsureCodeCells(codes.Length);
            for (int i = 0; i < codeCells.Count; i++)
            {
                bool show = i < codes.Length;
                // The cell is the label's parent, matching how EnsureCodeCells builds each cell.
                GameObject cell = codeCells[i].transform.parent.gameObject;
                if (cell.activeSelf != show) cell.SetActive(show);
                if (show) codeCells[i].text = codes[i].Trim();
            }
            // Hides the whole grid when there are no codes, so cleared codes leave no empty wells.
            if (codesGrid.gameObject.activeSelf != (codes.Length > 0)) codesGrid.gameObject.SetActive(codes.Length > 0);
        }

        /// <summary>
        /// Appends cells named Code1, Code2 and so on until there are at least count of them.
        /// </summary>
        private void EnsureCodeCells(int count)
        {
            while (codeCells.Count < count)
            {
                RectTransform cell = Rect("Code" + (codeCells.Count + 1).ToString(), codesGrid);
                Image well = cell.gameObject.AddComponent<Image>();
                well.sprite = MenuKit.OutlineSprite; well.type = Image.Type.Sliced;
                well.color = new Color(MenuKit.Crystal.r, MenuKit.Crystal.g, MenuKit.Crystal.b, 0.6f);
                // The outline well does not take raycasts, so clicks pass through to the scroll
                // view.
                well.raycastTarget = false;
                Text label = Label(cell, "Label", MenuKit.FontRole.Body, 13, MenuKit.Crystal, TextAnchor.MiddleCenter);
                MenuKit.Stretch(label.rectTransform, 4f);
                // Best fit scales each code between 8 and 14 points so long codes stay inside
                // narrow cells.
                label.fontStyle = FontStyle.Bold; label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 8; label.resizeTextMaxSize = 14;
                codeCells.Add(label);
            }
        }

        /// <summary>
        /// Any status not listed falls back to the sign-in or create-account prompt.
        /// </summary>
        private static string StatusText(IdentityStatus status, bool ro)
        {
            switch (status)
            {
                case IdentityStatus.Authenticated:    return ro ? "Autentificat. Sesiunea este stocată doar în memorie." : "Signed in. Session is stored in memory only.";
                case IdentityStatus.SessionExpired:   return ro ? "Sesiunea a expirat. Conectează-te din nou." : "Your session expired. Sign in again.";
                case IdentityStatus.AccountDeleted:   return ro ? "Contul online a fost șters." : "Online account deleted.";
                case IdentityStatus.PasswordReset:    return ro ? "Parola a fost resetată. Conectează-te cu noua parolă." : "Password reset. Sign in with your new password.";
                case IdentityStatus.LoggedOut:        return ro ? "Deconectat." : "Signed out.";
                case IdentityStatus.Canceled:         return ro ? "Cerere anulată. Conectează-te din nou." : "Request canceled. Sign in again.";
                case IdentityStatus.ServiceClosed:    return ro ? "Serviciul de conturi este închis." : "Account service is closed.";
                default:                              return ro ? "Conectează-te sau creează un cont pentru jocul online." : "Sign in or create an account for online play.";
            }
        }

        /// <summary>
        /// Called on page switches, Bind, Hide and after completed requests, so entered secrets are
        /// wiped when the player moves on.
        /// </summary>
        private void ClearInputs()
        {
            // Clear password / credential fields
            if (password != null) password.text = string.Empty;
            if (regPassword != null) regPassword.text = string.Empty;
            if (regConfirmPassword != null) regConfirmPassword.text = string.Empty;
            if (newPassword != null) newPassword.text = string.Empty;
            if (recoveryCode != null) recoveryCode.text = string.Empty;
            if (deletePassword != null) deletePassword.text = string.Empty;
            // Note: username + recoveryUsername are preserved across sign-in / sign-up toggles
        }

        /// <summary>
        /// Empties only the hidden text. The next Render's SyncCodeCells then hides the cells and
        /// the grid.
        /// </summary>
        private void ClearCodes() { if (codesText != null) codesText.text = string.Empty; }

        /// <summary>
        /// Reads and empties the field in one step. A null field yields an empty string.
        /// </summary>
        private static string Take(InputField field)
        {
            if (field == null) return string.Empty;
            string value = field.text; field.text = string.Empty; return value;
        }

        // ---------------- Atom builders ----------------
        // Every control built here reports into these lists so ApplyResponsiveLayout can rescale it
        // when the breakpoint flips.

        private Text Label(Transform parent, string name, MenuKit.FontRole role, int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            // Creates the label through MenuKit and registers it so font changes reach it.
            Text text = MenuKit.Label(parent, name, role, size, color, anchor);
            RegisterFont(text, role);
            return text;
        }

        private void RegisterFont(Text text, MenuKit.FontRole role)
        {
            if (text == null) return;
            // The font is resolved immediately, so the label is styled before any FontsChanged
            // event arrives.
            text.font = MenuKit.Resolve(role);
            fontSlots.Add(new FontSlot { Text = text, Role = role });
        }

        /// <summary>
        /// Attaches a LayoutElement with the given preferred height and records it for later
        /// rescaling when a list is given.
        /// </summary>
        private static void AddPad(GameObject target, List<LayoutElement> pads, float height)
        {
            if (target == null) return;
            var element = target.AddComponent<LayoutElement>();
            element.preferredHeight = height;
            if (pads != null) pads.Add(element);
        }

        // Full-size primary that lives inside the shared footer slot.
        private Button FooterPrimary(string value, UnityEngine.Events.UnityAction action, out Text label)
        {
            // Parents the button to primarySlot, so it can only run after EnsureHierarchy has
            // created that slot.
            Button button = MenuKit.Primary(primarySlot, value, value, InputFontSize, out label);
            MenuKit.Stretch((RectTransform)button.transform, 0f);
            button.onClick.AddListener(action);
            label.fontStyle = FontStyle.Bold;
            RegisterFont(label, MenuKit.FontRole.Label);
            return button;
        }

        private Button SecondaryButton(Transform parent, string value, UnityEngine.Events.UnityAction action, out Text label, Color? textColor = null)
        {
            Button button = MenuKit.Secondary(parent, value, value, InputFontSize - 2, out label);
            button.onClick.AddListener(action);
            // Starts at the current buttonHeight. ApplyResponsiveLayout later updates it through
            // buttonPads.
            AddPad(button.gameObject, buttonPads, buttonHeight);
            if (textColor.HasValue) label.color = textColor.Value;
            RegisterFont(label, MenuKit.FontRole.Label);
            return button;
        }

        private Button SecondaryButton(Transform parent, string value, UnityEngine.Events.UnityAction action, Color? textColor = null)
        {
            // Overload for callers that never change the label text.
            return SecondaryButton(parent, value, action, out Text ignored, textColor);
        }

        private Button LinkButton(Transform parent, string value, UnityEngine.Events.UnityAction action, out Text label)
        {
            // Link buttons are secondary buttons with cyan label text.
            return SecondaryButton(parent, value, action, out label, MenuKit.Cyan);
        }

        private (Button button, Image image, Text text) TabButton(Transform parent, string value, UnityEngine.Events.UnityAction action)
        {
            Button button = MenuKit.Choice(parent, value, InputFontSize - 3, out Text label);
            button.onClick.AddListener(action);
            // Starts at 42 units; the first ApplyResponsiveLayout raises tabs to 44.
            AddPad(button.gameObject, tabPads, 42f);
            label.fontStyle = FontStyle.Bold;
            RegisterFont(label, MenuKit.FontRole.Label);
            // Starts unselected; Render marks the tab for the current page as selected.
            MenuKit.SetChoice(button, label, false);
            return (button, button.targetGraphic as Image, label);
        }

        /// <summary>
        /// Builds an outlined input well sized by inputPads, with inset text and placeholder, plus
        /// a small uppercase caption above it in the parent's layout.
        /// </summary>
        private InputField Field(Transform parent, string name, string placeholder, bool secret, int max)
        {
            RectTransform rect = Rect(name, parent);
            var pad = rect.gameObject.AddComponent<LayoutElement>();
            pad.preferredHeight = inputHeight;
            inputPads.Add(pad);

            Image background = rect.gameObject.AddComponent<Image>();
            background.sprite = MenuKit.OutlineSprite;
            background.type = Image.Type.Sliced;
            background.color = Color.white;

            InputField field = rect.gameObject.AddComponent<InputField>();
            field.targetGraphic = background;
            field.characterLimit = max;

            Text text = Label(rect, "Label", MenuKit.FontRole.Body, InputFontSize, MenuKit.TextColor);
            Stretch(text.rectTransform);
            text.rectTransform.offsetMin = new Vector2(12f, 4f);
            text.rectTransform.offsetMax = new Vector2(-12f, -4f);
            field.textComponent = text;

            // The placeholder uses the muted colour at 70% alpha, so it reads as a hint rather
            // than typed text.
            Text ph = Label(rect, "Label", MenuKit.FontRole.Body, InputFontSize, new Color(MenuKit.Muted.r, MenuKit.Muted.g, MenuKit.Muted.b, 0.7f));
            Stretch(ph.rectTransform);
            ph.rectTransform.offsetMin = new Vector2(12f, 4f);
            ph.rectTransform.offsetMax = new Vector2(-12f, -4f);
            ph.text = placeholder ?? string.Empty;
            field.placeholder = ph;

            // Password content type masks the typed characters on screen.
            field.contentType = secret ? InputField.ContentType.Password : InputField.ContentType.Standard;

            // Panel-style micro caption shown above the well as a hint.
            Text caption = Label(parent, name + "Caption", MenuKit.FontRole.Label, 11, MenuKit.Muted, TextAnchor.LowerLeft);
            caption.text = (placeholder ?? string.Empty).ToUpperInvariant();
            caption.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            // The caption is created after the well. Taking the well's index moves the caption
            // into that slot and pushes the well down by one. For example, a well at 3 and a
            // caption at 4 become a caption at 3 and a well at 4.
            caption.rectTransform.SetSiblingIndex(rect.GetSiblingIndex());  // sit just above the well

            MenuKit.StyleInput(field, InputFontSize);
            // Registered so ApplyFonts restyles this input whenever the fonts change.
            styledFields.Add(field);
            return field;
        }

        // A wrapping label with a fixed preferred height (so the outer ContentSizeFitter
        // accounts for its real height), used for notes, instructions, and the status line.
        private Text FixedLabel(Transform parent, string value, float height)
        {
            Text text = Label(parent, "Label", MenuKit.FontRole.Body, InputFontSize - 2, MenuKit.Muted, TextAnchor.UpperLeft);
            text.text = value;
            // Text may overflow vertically instead of being clipped. The LayoutElement height, not
            // the text length, sets the space it takes in the layout.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var pad = text.gameObject.AddComponent<LayoutElement>();
            pad.preferredHeight = height;
            return text;
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            // The new object gets a RectTransform and is parented without keeping world position,
            // so it takes on local UI coordinates.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            // Fills the parent exactly, with zero offsets on every edge.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        // Section container: a VerticalLayoutGroup that fills width and lets its
        // children stack at their preferred heights (notes wrap and control their own size).
        private static GameObject Section(string name, Transform parent)
        {
            Component c = Rect(name, parent);
            // Render toggles this CanvasGroup's interactable flag to lock the whole page while
            // busy or unavailable.
            c.gameObject.AddComponent<CanvasGroup>();
            var vlg = c.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 10f;
            vlg.padding = new RectOffset(0, 0, 0, 0);
            vlg.childControlHeight = vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            return c.gameObject;
        }
    }
}
