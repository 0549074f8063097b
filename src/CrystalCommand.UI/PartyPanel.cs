/*
 * Builds and runs a private online party panel in Unity UI. The first Show creates the whole
 * widget tree in code. While the panel is open, each frame fits it to the screen's safe area and
 * redraws it from the bound PartyCoordinator's room, state and error. Buttons go through Execute,
 * which runs one coordinator call at a time and applies the result only if nothing has changed
 * meanwhile; uiGeneration is the token for that, and Bind, Hide and each Execute bump it.
 * Launching, rejoining and the account, profile and leaderboard buttons hand control to the host
 * through the public Action callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CrystalCommand.Core;
using CrystalCommand.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// A MonoBehaviour, so Update can poll layout and room state every frame and OnDestroy can tear
    /// down the hierarchy the panel owns.
    /// </summary>
    public sealed class PartyPanel : MonoBehaviour
    {
        /// <summary>
        /// Source of the room, state, error and invite code. It may be null; then every room action
        /// stays disabled and the status line reports that the service is not connected.
        /// </summary>
        private PartyCoordinator? coordinator;
        private Canvas? canvas;
        /// <summary>
        /// True when HudCanvasUtil.EnsureCanvas reported that it made the canvas for this panel. In
        /// that case the panel sets the canvas sort order; otherwise Show moves the panel last
        /// among its siblings. The flag is also passed to the per-frame scale update.
        /// </summary>
        private bool ownsCanvas;
        private bool visible;
        /// <summary>
        /// Set once in OnDestroy. Bind, Show, Hide and Execute all return early after that.
        /// </summary>
        private bool disposed;
        private RectTransform? safeArea;
        private RectTransform? panel;
        private RectTransform? viewport;
        private RectTransform? closeRect;
        /// <summary>
        /// Full-screen scrim that parents the panel, so toggling it shows or hides the whole UI.
        /// Render treats a null blocker as a hierarchy that was never built.
        /// </summary>
        private GameObject? blocker;
        /// <summary>
        /// Holds the create and join controls; Render shows it only while there is no room.
        /// </summary>
        private GameObject? entry;
        /// <summary>
        /// Holds the invite, roster, ready, launch, rejoin and leave controls; Render shows it only
        /// while there is a room.
        /// </summary>
        private GameObject? member;
        private InputField? inviteInput;
        private InputField? generatedInvite;
        private Text? status;
        /// <summary>
        /// Invisible text (size 1, clear colour, no raycasts) that still gets a plain-text roster
        /// on each Render. The visible players are drawn through rosterRows.
        /// </summary>
        private Text? roster;
        private Text? inviteNotice;
        private Text? summary;
        private Text? titleText;
        private Text? introText;
        private Text? createPvpLabel;
        private Text? createCoopLabel;
        private Text? joinLabel;
        private Text? copyInviteLabel;
        private Text? readyLabel;
        private Text? launchLabel;
        private Text? ticketLabel;
        private Text? leaveLabel;
        private Text? factionToggleLabel;
        private Text? refreshLabel;
        private Text? closeLabel;
        private Text? accountLabel;
        private Text? profileLabel;
        private Text? leaderboardLabel;
        private Button? createPvp;
        private Button? createCoop;
        private Button? join;
        private Button? copyInvite;
        private Button? ready;
        private Button? launch;
        private Button? leave;
        private Button? refresh;
        private Button? ticket;
        private Button? factionToggle;
        /// <summary>
        /// Six reusable rows, built once. Render fills them in order and deactivates the rest, so
        /// players past the sixth get no row.
        /// </summary>
        private RosterRowView[]? rosterRows;
        /// <summary>
        /// Kept so that ApplyLayout can hold the generated invite field at a height of at least 46.
        /// </summary>
        private LayoutElement? genInviteLayout;
        /// <summary>
        /// Side picked locally with the toggle. It reaches the server only as an argument of the
        /// ready call.
        /// </summary>
        private Faction faction;
        /// <summary>
        /// Token incremented by Bind, Hide and each Execute. An awaited operation whose captured
        /// value no longer matches drops its result.
        /// </summary>
        private long uiGeneration;
        /// <summary>
        /// The owner id and room id last drawn. When either changes, Render clears the notice and
        /// the invite input, so text from an earlier room or account does not carry over.
        /// </summary>
        private long renderedOwner;
        private string? renderedRoomId;
        /// <summary>
        /// Every button and input layout whose height ApplyLayout sets per breakpoint.
        /// </summary>
        private readonly List<LayoutElement> interactiveElements = new List<LayoutElement>();
        /// <summary>
        /// Button labels that ApplyFonts switches to the label font.
        /// </summary>
        private readonly List<Text> labelTexts = new List<Text>();
        /// <summary>
        /// lastSa starts at zero, so the first visible Update sees a change for any nonzero safe
        /// area and runs ApplyLayout.
        /// </summary>
        private MenuBreakpoint lastBp = (MenuBreakpoint)(-1);
        private Vector2 lastSa = Vector2.zero;
        public Faction ChosenFaction { get { return faction; } }
        private struct RosterRowView
        {
            public GameObject Root;
            public Image Background;
            public Text Name;
            public Image PillBg;
            public Text PillText;
        }
        public Action<PartyMatchDescriptor>? OnMatchLaunched { get; set; }
        public Action? OnAccountRequested { get; set; }
        public Action? OnProfileRequested { get; set; }
        public Action? OnLeaderboardRequested { get; set; }
        public bool IsOpen { get { return visible && !disposed; } }
        /// <summary>
        /// One-off message that the status line shows ahead of coordinator state. It is cleared on
        /// Bind, Show, Hide, each Execute and any owner or room change.
        /// </summary>
        private string notice = string.Empty;
        /// <summary>
        /// Swaps in a new coordinator. Bumping the generation makes a pending Execute on the old
        /// one discard its result. The typed invite is cleared, and an open panel redraws at once.
        /// </summary>
        public void Bind(PartyCoordinator? value)
        {
            if (disposed) return;
            // Only a different, busy coordinator is cancelled; rebinding the same instance leaves
            // its request running.
            if (coordinator != null && coordinator != value && coordinator.IsBusy) coordinator.Cancel(false);
            uiGeneration++;
            coordinator = value;
            notice = string.Empty;
            if (inviteInput != null) inviteInput.text = string.Empty;
            if (visible) Render();
        }
        /// <summary>
        /// Builds the hierarchy on first use, shows the scrim and draws at once rather than waiting
        /// for the next Update.
        /// </summary>
        public void Show()
        {
            if (disposed) return;
            EnsureHierarchy();
            // On a shared canvas, drawing last is how the panel gets above its sibling UI. An
            // owned canvas already has its own sort order.
            if (!ownsCanvas) transform.SetAsLastSibling();
            visible = true;
            notice = string.Empty;
            blocker!.SetActive(true);
            Render();
        }
        /// <summary>
        /// The generation bump makes any in-flight Execute ignore its result, and a busy
        /// coordinator is cancelled. Both invite fields are emptied so no code is left on screen
        /// while hidden.
        /// </summary>
        public void Hide()
        {
            if (disposed) return;
            uiGeneration++;
            visible = false;
            notice = string.Empty;
            if (coordinator != null && coordinator.IsBusy) coordinator.Cancel(false);
            if (inviteInput != null) inviteInput.text = string.Empty;
            if (generatedInvite != null) generatedInvite.text = string.Empty;
            if (blocker != null) blocker.SetActive(false);
        }
        /// <summary>
        /// The font handler is removed before the disposed check, so it is detached even on a
        /// second call. Hide runs while disposed is still false, because Hide returns early once it
        /// is set. The callbacks are then dropped and the owned safe-area subtree is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            MenuKit.FontsChanged -= ApplyFonts;
            if (disposed) return;
            Hide();
            disposed = true;
            OnMatchLaunched = null;
            OnAccountRequested = null;
            OnProfileRequested = null;
            OnLeaderboardRequested = null;
            if (safeArea != null) HudCanvasUtil.DestroyOwned(safeArea.gameObject);
        }
        /// <summary>
        /// Runs only while open. It keeps the canvas scale and safe area current and lays the panel
        /// out again when the size changes. It redraws every frame, so coordinator changes show up
        /// without any events.
        /// </summary>
        private void Update()
        {
            if (!visible || disposed) return;
            HudCanvasUtil.UpdateScale(canvas, ownsCanvas);
            HudSidebarLayout.ApplySafeArea(safeArea);
            // Safe area in canvas units: a 2400x1080 safe area at scale factor 2 gives 1200x540. A
            // zero or negative factor is treated as 1, so it is never divided by.
            float sf = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 sa = new Vector2(Screen.safeArea.width / sf, Screen.safeArea.height / sf);
            MenuBreakpoint bp = MenuLayout.Classify(sa);
            // ApplyLayout reruns only when the breakpoint or the size changes, not every frame.
            if (bp != lastBp || sa != lastSa)
            {
                lastBp = bp;
                lastSa = sa;
                ApplyLayout(bp, sa);
            }
            Render();
        }
        /// <summary>
        /// Builds the whole tree once; the safeArea check makes later calls do nothing. The order
        /// is: safe area, scrim, panel, title, close bar, scroll viewport, then the content stack
        /// from top to bottom. Because the content uses a vertical layout, that order is also the
        /// on-screen order.
        /// </summary>
        private void EnsureHierarchy()
        {
            if (safeArea != null) return;
            ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out canvas);
            // Sort order 35 is set only on a canvas this panel created.
            if (ownsCanvas && canvas != null) canvas.sortingOrder = 35;
            safeArea = Rect("PartySafeArea", transform);
            HudSidebarLayout.ApplySafeArea(safeArea);
            blocker = Rect("PartyBlocker", safeArea).gameObject;
            Stretch((RectTransform)blocker.transform);
            Image scrim = blocker.AddComponent<Image>();
            MenuScrim.Apply(scrim);
            // The panel is a child of the blocker, so hiding the scrim hides the panel as well.
            Image panelBackground = MenuKit.Panel(blocker.transform, "PrivatePartyPanel", true, true);
            panel = panelBackground.rectTransform;
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            // Default size until the first ApplyLayout replaces it.
            panel.sizeDelta = new Vector2(520, 660);
            titleText = MenuKit.Label(panel, "Title", MenuKit.FontRole.Title, 22, MenuKit.TextColor, TextAnchor.MiddleCenter);
            titleText.text = "Private online party [Alpha]";
            RectTransform titleRect = titleText.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = Vector2.one;
            titleRect.pivot = new Vector2(0.5f, 1f);
            // The title spans the top edge minus 12 on each side, is 44 high and sits 6 below the
            // top.
            titleRect.sizeDelta = new Vector2(-24, 44);
            titleRect.anchoredPosition = new Vector2(0, -6);
            closeRect = Rect("CloseArea", panel);
            closeRect.anchorMin = Vector2.zero;
            closeRect.anchorMax = new Vector2(1, 0);
            closeRect.pivot = new Vector2(0.5f, 0f);
            closeRect.sizeDelta = new Vector2(-24, 44);
            closeRect.anchoredPosition = new Vector2(0, 8);
            // Close only calls Hide. It makes no leave request to the coordinator.
            Button close = MenuKit.Secondary(closeRect, "Close (keep room)", "Close (keep room)", 14, out closeLabel);
            close.onClick.AddListener(Hide);
            Stretch(close.GetComponent<RectTransform>());
            closeLabel.color = MenuKit.Red;
            labelTexts.Add(closeLabel);
            LayoutElement closeLayout = close.GetComponent<LayoutElement>();
            // Unlike MakeButton, this reuses a LayoutElement if MenuKit.Secondary already added
            // one.
            if (closeLayout == null) closeLayout = close.gameObject.AddComponent<LayoutElement>();
            closeLayout.preferredHeight = closeLayout.minHeight = 44f;
            RegisterInteractive(closeLayout);
            viewport = Rect("ScrollViewport", panel);
            Stretch(viewport);
            // The bottom inset clears the close bar: 8 up, plus 44 high, plus an 8 gap, gives 60.
            // The top inset of 54 clears the title: 6 down, plus 44 high, plus a 4 gap.
            viewport.offsetMin = new Vector2(12, 60);
            viewport.offsetMax = new Vector2(-12, -54);
            viewport.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.06f, 0.07f, 0.4f);
            // The Mask clips the scrolling content to the viewport while hiding the mask image
            // itself.
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.viewport = viewport;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // The content is pinned to the top and grows downward. The ContentSizeFitter below
            // sets its height from the stacked children, so the clamped ScrollRect knows how far
            // it can scroll.
            RectTransform content = Rect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8;
            layout.padding = new RectOffset(8, 8, 8, 8);
            layout.childControlWidth = layout.childControlHeight = layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;
            introText = FixedLabel(content, "Invite friends to a private PvP or co-op match. Ready up, then the host launches the game.", 44, MenuKit.FontRole.Body, 13, MenuKit.Body);
            // Online account utility
            MakeButton(content, "Online account", "Online account", () => { Hide(); OnAccountRequested?.Invoke(); }, false, out accountLabel);
            MakeButton(content, "Online Commander profile", "Online Commander profile", () => { Hide(); OnProfileRequested?.Invoke(); }, false, out profileLabel);
            MakeButton(content, "Top 50 Commanders", "Top 50 Commanders", () => { Hide(); OnLeaderboardRequested?.Invoke(); }, false, out leaderboardLabel);
            entry = Section("CreateOrJoin", content);
            // The create buttons pass start=false, so success only redraws; the new room then
            // shows through Render.
            createPvp = MakeButton(entry.transform, "Create private PvP", "Create private PvP", () => Execute(() => coordinator!.CreateAsync("pvp"), false, false), true, out createPvpLabel);
            createCoop = MakeButton(entry.transform, "Create private co-op vs AI", "Create private co-op vs AI", () => Execute(() => coordinator!.CreateAsync("coop"), false, false), true, out createCoopLabel);
            LayoutElement fieldLayout;
            inviteInput = Field(entry.transform, "InviteInput", "Friend's invite code", out fieldLayout);
            RegisterInteractive(fieldLayout);
            // Apply the label font to the invite input and placeholder
            MenuKit.StyleInput(inviteInput, 22);
            if (inviteInput.textComponent != null) inviteInput.textComponent.font = MenuKit.Resolve(MenuKit.FontRole.Label);
            Text? inviteInputPlaceholder = inviteInput.placeholder as Text;
            if (inviteInputPlaceholder != null) inviteInputPlaceholder.font = MenuKit.Resolve(MenuKit.FontRole.Label);
            join = MakeButton(entry.transform, "Join private room", "Join private room", () =>
            {
                // The code is read and the field cleared before the call. The lambda keeps its own
                // copy, so the request uses what was typed even though the field is already empty.
                string code = inviteInput.text;
                inviteInput.text = string.Empty;
                Execute(() => coordinator!.JoinAsync(code), false, false);
            }, true, out joinLabel);
            // The cast may yield null. Render swaps this sprite to DisabledSprite whenever join is
            // not interactable.
            Image joinBg = join.targetGraphic as Image;
            if (joinBg != null) joinBg.sprite = MenuKit.CyanSprite;
            member = Section("CurrentRoom", content);
            summary = FixedLabel(member.transform, string.Empty, 44, MenuKit.FontRole.Body, 13, MenuKit.TextColor);
            inviteNotice = MenuKit.Caption(member.transform, "InviteNotice", 12);
            inviteNotice.text = "SHARE THIS INVITE WITH FRIENDS:";
            LayoutElement nLayout = inviteNotice.gameObject.AddComponent<LayoutElement>();
            nLayout.preferredHeight = nLayout.minHeight = 22f;
            // A read-only display of the room's invite code: players can see and select it but not
            // edit it. Render fills it from coordinator.InviteCode.
            generatedInvite = Field(member.transform, "GeneratedInvite", "Invite code", out genInviteLayout);
            RegisterInteractive(genInviteLayout);
            genInviteLayout.preferredHeight = genInviteLayout.minHeight = 46f;
            generatedInvite.readOnly = true;
            Image gBg = generatedInvite.targetGraphic as Image;
            if (gBg != null)
            {
                gBg.sprite = MenuKit.OutlineSprite;
                gBg.type = Image.Type.Sliced;
                gBg.color = new Color(MenuKit.Crystal.r, MenuKit.Crystal.g, MenuKit.Crystal.b, 0.85f);
            }
            if (generatedInvite.textComponent != null)
            {
                generatedInvite.textComponent.font = MenuKit.Resolve(MenuKit.FontRole.Label);
                generatedInvite.textComponent.fontSize = 26;
                generatedInvite.textComponent.color = MenuKit.Crystal;
                generatedInvite.textComponent.alignment = TextAnchor.MiddleCenter;
            }
            Text? gPlaceholder = generatedInvite.placeholder as Text;
            if (gPlaceholder != null)
            {
                gPlaceholder.font = MenuKit.Resolve(MenuKit.FontRole.Label);
                gPlaceholder.fontSize = 20;
                gPlaceholder.color = new Color(MenuKit.Crystal.r, MenuKit.Crystal.g, MenuKit.Crystal.b, 0.4f);
                gPlaceholder.alignment = TextAnchor.MiddleCenter;
            }
            copyInvite = MakeButton(member.transform, "Copy invite for a friend", "Copy invite for a friend", () =>
            {
                // Copies only a non-empty code. The notice appears on the next Render, which
                // happens within one frame while the panel is open.
                string? value = coordinator?.InviteCode;
                if (!string.IsNullOrEmpty(value)) { GUIUtility.systemCopyBuffer = value!; notice = "Invite copied. Share it only with friends."; }
            }, false, out copyInviteLabel);
            RectTransform rosterRoot = Rect("ServerRoster", member.transform);
            roster = rosterRoot.gameObject.AddComponent<Text>();
            roster.font = MenuKit.Resolve(MenuKit.FontRole.Body); roster.fontSize = 1;
            roster.color = Color.clear; roster.raycastTarget = false;
            VerticalLayoutGroup rosterLayout = rosterRoot.gameObject.AddComponent<VerticalLayoutGroup>();
            rosterLayout.spacing = 4; rosterLayout.childControlWidth = true; rosterLayout.childControlHeight = true;
            rosterLayout.childForceExpandWidth = true; rosterLayout.childForceExpandHeight = false;
            rosterRoot.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Pre-build 6 fixed roster row views.
            rosterRows = new RosterRowView[6];
            // Each row is 30 high with a glass background. The name is inset 10 from the left and
            // 95 from the right, and the pill is 85x20, pinned 6 from the right edge. Since 85 + 6
            // = 91 < 95, the name never runs under the pill. Rows start inactive.
            for (int rowIdx = 0; rowIdx < 6; rowIdx++)
            {
                RectTransform rowRoot = Rect("Row_" + rowIdx.ToString(), rosterRoot);
                LayoutElement rowLayout = rowRoot.gameObject.AddComponent<LayoutElement>();
                rowLayout.minHeight = rowLayout.preferredHeight = 30f;
                Image rowBg = rowRoot.gameObject.AddComponent<Image>();
                rowBg.sprite = MenuKit.GlassSprite; rowBg.type = Image.Type.Sliced; rowBg.color = Color.white;
                rowBg.raycastTarget = false;
                Text rowName = MenuKit.Label(rowRoot, "Name", MenuKit.FontRole.Body, 13, MenuKit.TextColor, TextAnchor.MiddleLeft);
                rowName.rectTransform.anchorMin = new Vector2(0f, 0f); rowName.rectTransform.anchorMax = new Vector2(1f, 1f);
                rowName.rectTransform.offsetMin = new Vector2(10, 0); rowName.rectTransform.offsetMax = new Vector2(-95, 0);
                RectTransform pillRect = Rect("Pill", rowRoot);
                pillRect.pivot = pillRect.anchorMin = pillRect.anchorMax = new Vector2(1f, 0.5f);
                pillRect.sizeDelta = new Vector2(85, 20); pillRect.anchoredPosition = new Vector2(-6, 0);
                Image pillBg = pillRect.gameObject.AddComponent<Image>();
                pillBg.sprite = MenuKit.PillSprite; pillBg.type = Image.Type.Sliced; pillBg.color = MenuKit.Crystal;
                Text pillText = MenuKit.Label(pillRect, "Text", MenuKit.FontRole.Label, 11, MenuKit.DarkText, TextAnchor.MiddleCenter);
                MenuKit.Stretch(pillText.rectTransform, 1f);
                rowRoot.gameObject.SetActive(false);
                rosterRows[rowIdx] = new RosterRowView
                {
                    Root = rowRoot.gameObject, Background = rowBg,
                    Name = rowName, PillBg = pillBg, PillText = pillText
                };
            }
            // Flips the local side and redraws at once. Nothing goes to the server until Ready is
            // pressed.
            factionToggle = MakeButton(member.transform, "Side", "Side", () => { faction = FactionIds.Opposite(faction); Render(); }, false, out factionToggleLabel);
            ready = MakeButton(member.transform, "Ready", "Ready", () => {
                PartyRoom? rdRoom = coordinator?.Room;
                bool currentlyReady = false;
                // Looks up this owner's ready flag in the room. The request asks for the opposite
                // flag and sends the chosen side with it; if the owner is not listed, it asks for
                // ready.
                if (rdRoom != null) foreach (PartyPlayer p in rdRoom.Players) if (p.Owner == coordinator!.OwnOwner) currentlyReady = p.Ready;
                Execute(() => coordinator!.SetReadyAsync(!currentlyReady, faction), false, false);
            }, true, out readyLabel);
            // start is true, so on success Execute passes the room's descriptor to
            // OnMatchLaunched.
            launch = MakeButton(member.transform, "Host: launch match", "Host: launch match", () => Execute(() => coordinator!.StartAsync(), true, false), true, out launchLabel);
            // Makes no server call. It just raises OnMatchLaunched again with the room's existing
            // descriptor, if there is one.
            ticket = MakeButton(member.transform, "Join / rejoin game", "Join / rejoin game", () =>
            {
                PartyMatchDescriptor? descriptor = coordinator?.Room?.Descriptor;
                if (descriptor != null) OnMatchLaunched?.Invoke(descriptor);
            }, true, out ticketLabel);
            leave = MakeButton(member.transform, "Leave room", "Leave room", () => Execute(() => coordinator!.LeaveAsync(), false, false), false, out leaveLabel);
            leaveLabel.color = MenuKit.Red;
            // Lives outside both sections, so refresh is offered with or without a room.
            refresh = MakeButton(content, "Refresh server room", "Refresh server room", () => Execute(() => coordinator!.RefreshAsync(), false, false), false, out refreshLabel);
            status = FixedLabel(content, string.Empty, 44, MenuKit.FontRole.Body, 13, MenuKit.Muted);
            status.name = "PartyStatus";
            // Subscribes before the first apply; OnDestroy removes the handler. The scrim starts
            // hidden and Show turns it on.
            MenuKit.FontsChanged += ApplyFonts;
            ApplyFonts();
            blocker.SetActive(false);
        }
        /// <summary>
        /// Null and repeated entries are ignored, so each layout is resized once.
        /// </summary>
        private void RegisterInteractive(LayoutElement? element)
        {
            if (element != null && !interactiveElements.Contains(element)) interactiveElements.Add(element);
        }
        /// <summary>
        /// Primary buttons use size-15 text and Secondary buttons size 14. Each gets a 44-high
        /// LayoutElement registered for breakpoint resizing, and its label is registered for font
        /// changes.
        /// </summary>
        private Button MakeButton(Transform parent, string name, string text, UnityEngine.Events.UnityAction action, bool primary, out Text label)
        {
            Button button = primary
                ? MenuKit.Primary(parent, name, text, 15, out label)
                : MenuKit.Secondary(parent, name, text, 14, out label);
            button.onClick.AddListener(action);
            LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = layout.minHeight = 44f;
            RegisterInteractive(layout);
            labelTexts.Add(label);
            return button;
        }
        /// <summary>
        /// Reapplies fonts by role whenever MenuKit.FontsChanged fires. The title gets the title
        /// font; the invite notice, button labels and roster pills get the label font; summary,
        /// status, intro and roster names get the body font. Null checks let it run while elements
        /// are missing.
        /// </summary>
        private void ApplyFonts()
        {
            Font title = MenuKit.Resolve(MenuKit.FontRole.Title);
            Font header = MenuKit.Resolve(MenuKit.FontRole.Label);
            Font body = MenuKit.Resolve(MenuKit.FontRole.Body);
            if (titleText != null) titleText.font = title;
            if (inviteNotice != null) inviteNotice.font = header;
            if (summary != null) summary.font = body;
            if (status != null) status.font = body;
            if (introText != null) introText.font = body;
            for (int i = 0; i < labelTexts.Count; i++) if (labelTexts[i] != null) labelTexts[i].font = header;
            if (rosterRows != null)
            {
                for (int i = 0; i < rosterRows.Length; i++)
                {
                    if (rosterRows[i].Name != null) rosterRows[i].Name.font = body;
                    if (rosterRows[i].PillText != null) rosterRows[i].PillText.font = header;
                }
            }
        }
        /// <summary>
        /// Compact docks the panel to the right edge, 8 in, at 55% width clamped between 320 and
        /// the safe width minus 16; an 800x400 safe area gives 440x384. Narrow fills the safe area
        /// minus 8 per side, never below 120. Any other breakpoint centres the panel at up to
        /// 520x660.
        /// </summary>
        private void ApplyLayout(MenuBreakpoint bp, Vector2 sa)
        {
            if (panel == null) { return; }
            // Compact and Narrow use 46-high rows; every other breakpoint uses 44.
            float rowH = (bp == MenuBreakpoint.Compact || bp == MenuBreakpoint.Narrow) ? 46f : 44f;
            if (bp == MenuBreakpoint.Compact)
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(1f, 0.5f);
                float pw = Mathf.Clamp(sa.x * 0.55f, 320f, sa.x - 16f);
                float ph = Mathf.Max(120f, sa.y - 16f);
                panel.sizeDelta = new Vector2(pw, ph);
                panel.anchoredPosition = new Vector2(-8f, 0f);
            }
            else if (bp == MenuBreakpoint.Narrow)
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                panel.sizeDelta = new Vector2(Mathf.Max(120f, sa.x - 16f), Mathf.Max(120f, sa.y - 16f));
                panel.anchoredPosition = Vector2.zero;
            }
            else
            {
                panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
                panel.sizeDelta = new Vector2(Mathf.Min(520f, sa.x - 16f), Mathf.Min(660f, sa.y - 16f));
                panel.anchoredPosition = Vector2.zero;
            }
            if (closeRect != null)
            {
                closeRect.sizeDelta = new Vector2(-24f, rowH);
                closeRect.anchoredPosition = new Vector2(0f, 8f);
            }
            if (viewport != null)
            {
                // The bottom inset tracks the close bar: 8 below it, plus rowH, plus an 8 gap. On
                // Compact that is 46 + 16 = 62.
                viewport.offsetMin = new Vector2(12f, rowH + 16f);
                viewport.offsetMax = new Vector2(-12f, -54f);
            }
            for (int i = 0; i < interactiveElements.Count; i++)
            {
                LayoutElement? el = interactiveElements[i];
                if (el == null) continue;
                // The generated invite stays at least 46 high, even where other rows are 44.
                float h = (el == genInviteLayout) ? Mathf.Max(rowH, 46f) : rowH;
                el.preferredHeight = h;
                el.minHeight = h;
            }
        }
        /// <summary>
        /// Runs one coordinator call. It does not start without a coordinator, while one is busy or
        /// after disposal, and it captures the coordinator and a fresh generation. After the await,
        /// the result is dropped if the panel was hidden or disposed, a newer Execute, Bind or Hide
        /// bumped the generation, or the coordinator changed. As an async void method, it must
        /// handle its own exceptions, which the catch below does.
        /// </summary>
        private async void Execute(Func<Task<bool>> operation, bool start = false, bool ticketRequest = false)
        {
            if (coordinator == null || coordinator.IsBusy || disposed) return;
            PartyCoordinator matchedCoordinator = coordinator;
            long generation = ++uiGeneration;
            notice = string.Empty;
            try
            {
                bool succeeded = await operation();
                if (!visible || disposed || generation != uiGeneration || !ReferenceEquals(matchedCoordinator, coordinator)) return;
                // On a successful launch, OnMatchLaunched gets the room's descriptor. If the room
                // has no descriptor yet, nothing is raised and only Render runs.
                if (succeeded && start)
                {
                    PartyMatchDescriptor? descriptor = matchedCoordinator.Room?.Descriptor;
                    if (descriptor != null)
                    {
                        notice = "Joining the match...";
                        OnMatchLaunched?.Invoke(descriptor);
                    }
                }
                else if (succeeded && ticketRequest)
                {
                    notice = "Joining the match...";
                }
                Render();
            }
            catch (Exception)
            {
                // The failure message shows only if no newer Execute, Bind or Hide has superseded
                // this call.
                if (!disposed && generation == uiGeneration)
                {
                    notice = "The private room operation is unavailable.";
                    Render();
                }
            }
        }
        /// <summary>
        /// Redraws everything from the coordinator: section visibility, enabled buttons, the invite
        /// field, summary, roster rows and the status line. It writes each control's state every
        /// time, so the per-frame call from Update is what keeps the panel in sync.
        /// </summary>
        private void Render()
        {
            if (blocker == null) return;
            PartyRoom? room = coordinator?.Room;
            bool busy = coordinator != null && coordinator.IsBusy;
            long renderOwner = coordinator != null ? coordinator.OwnOwner : 0L;
            // A new owner or room id clears the notice and the typed invite. For example, after
            // joining, the code used to join is not left in the box.
            if (renderedOwner != renderOwner || renderedRoomId != room?.RoomId)
            {
                renderedOwner = renderOwner;
                renderedRoomId = room?.RoomId;
                notice = string.Empty;
                inviteInput!.text = string.Empty;
            }
            // With no room, the room texts are emptied and all roster rows hidden; the entry
            // section is shown below.
            if (room == null)
            {
                generatedInvite!.text = string.Empty;
                roster!.text = string.Empty;
                summary!.text = string.Empty;
                if (inviteNotice != null) inviteNotice.gameObject.SetActive(false);
                if (rosterRows != null) for (int i = 0; i < rosterRows.Length; i++) rosterRows[i].Root.SetActive(false);
            }
            // Actions need a coordinator that is neither Idle nor Closed and is not busy, so every
            // action button is disabled while a request runs.
            bool canMutate = coordinator != null && coordinator.State != PartyState.Idle && coordinator.State != PartyState.Closed && !busy;
            entry!.SetActive(room == null);
            member!.SetActive(room != null);
            bool canStart = canMutate && room == null;
            // Create and join work only outside a room.
            createPvp!.interactable = createCoop!.interactable = join!.interactable = canStart;
            MenuKit.SetPrimaryEnabled(createPvp, createPvpLabel, createPvp!.interactable);
            MenuKit.SetPrimaryEnabled(createCoop, createCoopLabel, createCoop!.interactable);
            inviteInput!.interactable = canMutate && room == null;
            Image? joinBg = join!.targetGraphic as Image;
            if (joinBg != null) joinBg.sprite = join.interactable ? MenuKit.CyanSprite : MenuKit.DisabledSprite;
            if (joinLabel != null) joinLabel.color = join.interactable ? MenuKit.DarkText : MenuKit.Muted;
            refresh!.interactable = canMutate;
            if (room != null)
            {
                // Phase strings in use: "lobby" enables ready and launch, and "running" enables
                // rejoin and the forfeit label.
                bool lobby = room.Phase == "lobby";
                bool currentReady = false;
                foreach (PartyPlayer p in room.Players) if (p.Owner == coordinator!.OwnOwner) currentReady = p.Ready;
                string inviteCode = coordinator!.InviteCode;
                // The invite notice, field and copy button show only when the coordinator has an
                // invite code.
                bool hasInvite = !string.IsNullOrEmpty(inviteCode);
                if (inviteNotice != null) inviteNotice.gameObject.SetActive(hasInvite);
                generatedInvite!.text = hasInvite ? inviteCode : string.Empty;
                generatedInvite.gameObject.SetActive(hasInvite);
                copyInvite!.gameObject.SetActive(hasInvite);
                copyInvite.interactable = canMutate;
                // Any mode other than "coop" reads as PvP. A co-op lobby hosted by this owner
                // reads "Co-op vs AI · lobby" and then "You are the host."
                summary!.text = (room.Mode == "coop" ? "Co-op vs AI" : "PvP") + " · " + room.Phase + "\n" + (room.HostOwner == coordinator!.OwnOwner ? "You are the host." : "The room host controls launch.");
                System.Text.StringBuilder players = new System.Text.StringBuilder();
                foreach (PartyPlayer p in room.Players)
                {
                    // In the lobby each line shows the ready state. Otherwise it shows the
                    // descriptor's team for that owner, or "In match" when there is no descriptor.
                    string line = p.Name + (p.Owner == coordinator.OwnOwner ? " (you)" : string.Empty) + " · " + (lobby ? (p.Ready ? "Ready" : "Not ready") : (room.Descriptor != null ? "Team " + room.Descriptor.TeamFor(p.Owner) : "In match"));
                    if (room.FactionsSupported) line += " · " + FactionCatalog.FactionName(p.Faction, false);
                    players.Append(line).Append('\n');
                }
                if (room.Mode == "coop" && room.Descriptor != null) players.Append("Computer · Team 2\n");
                roster!.text = players.ToString();
                if (rosterRows != null)
                {
                    int idx = 0;
                    foreach (PartyPlayer p in room.Players)
                    {
                        // Filling stops at six players; any extra players get no row.
                        if (idx >= rosterRows.Length) break;
                        RosterRowView rv = rosterRows[idx++];
                        rv.Root.SetActive(true);
                        string rowLabel = p.Name + (p.Owner == coordinator.OwnOwner ? " (you)" : string.Empty);
                        if (room.FactionsSupported) rowLabel += " · " + FactionCatalog.FactionName(p.Faction, false);
                        rv.Name.text = rowLabel;
                        if (lobby)
                        {
                            bool isReady = p.Ready;
                            // A ready player gets a crystal pill; a player who is not ready gets a
                            // dark grey pill with muted text.
                            rv.PillBg.color = isReady ? MenuKit.Crystal : new Color(0.2f, 0.23f, 0.25f, 1f);
                            rv.PillText.color = isReady ? MenuKit.DarkText : MenuKit.Muted;
                            rv.PillText.text = isReady ? "Ready" : "Not ready";
                        }
                        else
                        {
                            rv.PillBg.color = MenuKit.Cyan;
                            rv.PillText.color = MenuKit.DarkText;
                            rv.PillText.text = room.Descriptor != null ? "Team " + room.Descriptor.TeamFor(p.Owner).ToString() : "In match";
                        }
                    }
                    // AI row for co-op
                    if (room.Mode == "coop" && room.Descriptor != null && idx < rosterRows.Length)
                    {
                        RosterRowView rv = rosterRows[idx++];
                        rv.Root.SetActive(true);
                        rv.Name.text = "Computer";
                        rv.PillBg.color = new Color(0.2f, 0.23f, 0.25f, 1f);
                        rv.PillText.color = MenuKit.Muted;
                        rv.PillText.text = "Team 2";
                    }
                    // Rows past the last one filled are hidden, which clears players who have
                    // left.
                    for (int i = idx; i < rosterRows.Length; i++) rosterRows[i].Root.SetActive(false);
                }
                ready!.gameObject.SetActive(lobby);
                // The label names the action, so a ready player sees "Not ready".
                readyLabel!.text = currentReady ? "Not ready" : "Ready";
                ready.interactable = canMutate && lobby;
                MenuKit.SetPrimaryEnabled(ready, readyLabel, ready.interactable);
                // The side can be switched only in the lobby, when the room supports factions and
                // before readying. So the side sent with Ready stays fixed while ready.
                factionToggle!.gameObject.SetActive(lobby && room.FactionsSupported && !currentReady);
                factionToggle.interactable = canMutate && lobby;
                factionToggleLabel!.text = "Side: " + FactionCatalog.FactionName(faction, false) + " (tap to switch)";
                // Launch is visible only to the host in the lobby, and enabled only when the room
                // reports that everyone is ready.
                launch!.gameObject.SetActive(lobby && room.HostOwner == coordinator.OwnOwner);
                launch.interactable = canMutate && lobby && room.AllReady;
                MenuKit.SetPrimaryEnabled(launch, launchLabel, launch.interactable);
                // Rejoin appears only while the match is running.
                ticket!.gameObject.SetActive(room.Phase == "running");
                ticket.interactable = canMutate && room.Phase == "running";
                MenuKit.SetPrimaryEnabled(ticket, ticketLabel, ticket.interactable);
                leave!.interactable = canMutate;
                // Once the match runs, leaving is labelled as a forfeit.
                leaveLabel!.text = room.Phase == "running" ? "Leave match (forfeit)" : "Leave room";
                leaveLabel.color = leave.interactable ? MenuKit.Red : MenuKit.Muted;
            }
            // Status priority: a notice first, then the missing-coordinator message, then the busy
            // message, and otherwise the error or state text.
            status!.text = !string.IsNullOrEmpty(notice) ? notice : coordinator == null ? "Private room service is not connected." : busy ? "Contacting the private room service..." : ErrorText(coordinator.Error, coordinator.State);
            // The status turns red for the failure notice containing "unavailable", when there is
            // no coordinator, or when a coordinator that is not busy reports an error. A busy
            // coordinator stays muted.
            bool noticeError = false;
            if (!string.IsNullOrEmpty(notice)) noticeError = notice.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0;
            else if (coordinator == null) noticeError = true;
            else if (!busy) noticeError = coordinator.Error != PartyError.None;
            status!.color = noticeError ? MenuKit.Red : MenuKit.Muted;
        }
        /// <summary>
        /// Maps each PartyError to a line for the player. Without a matched error, the text depends
        /// on state: Idle asks the player to sign in, Launching says the match launched, and any
        /// other state says that closing keeps room membership.
        /// </summary>
        private static string ErrorText(PartyError error, PartyState state)
        {
            switch (error)
            {
                case PartyError.Authentication: return "Sign in to use private online rooms.";
                case PartyError.Busy: return "A request is already in progress.";
                case PartyError.Validation: return "Check the room mode or invite code.";
                case PartyError.NotFound: return "The room is unavailable. Refresh or create a new room.";
                case PartyError.NotHost: return "Only the room host can perform that action.";
                case PartyError.NotAllReady: return "At least two players must be ready before launch.";
                case PartyError.Compatibility: return "The server response is incompatible. Reconnect after checking the game version.";
                case PartyError.Canceled: return "Request canceled. Closing this panel did not leave the room.";
                case PartyError.Transport: return "The private room service is unavailable. Try again.";
                default: if (state == PartyState.Idle) return "Sign in to create or join a private room."; if (state == PartyState.Launching) return "Server match launched. Connection and full online game integration are separate."; return "Room state comes from the server. Closing this panel keeps your room membership.";
            }
        }
        /// <summary>
        /// Passing false to SetParent keeps the new object's local values instead of recomputing
        /// them to preserve world position under a scaled canvas.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            return (RectTransform)gameObject.transform;
        }
        /// <summary>
        /// Fills the parent exactly, with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// A label whose preferred and min heights are both set, so the parent layout group neither
        /// grows nor shrinks it.
        /// </summary>
        private static Text FixedLabel(Transform parent, string value, int height, MenuKit.FontRole role, int size, Color color)
        {
            Text text = MenuKit.Label(parent, "Label", role, size, color, TextAnchor.MiddleLeft);
            text.text = value;
            LayoutElement layout = text.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height; layout.minHeight = height;
            return text;
        }
        /// <summary>
        /// A vertical stack with spacing 8 and no padding. It controls child widths and heights
        /// without stretching heights; its own height comes from the parent layout.
        /// </summary>
        private static GameObject Section(string name, Transform parent)
        {
            RectTransform root = Rect(name, parent);
            VerticalLayoutGroup layout = root.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8; layout.childControlWidth = layout.childControlHeight = layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return root.gameObject;
        }
        /// <summary>
        /// Builds an InputField from scratch: a 44-high layout element, a dark background as target
        /// graphic, and text and placeholder both inset 10 horizontally and 3 vertically, so typed
        /// text lines up with the hint. The layout element is returned so callers can register or
        /// resize it. Input is capped at 43 characters.
        /// </summary>
        private static InputField Field(Transform parent, string name, string placeholder, out LayoutElement element)
        {
            RectTransform root = Rect(name, parent);
            element = root.gameObject.AddComponent<LayoutElement>();
            element.preferredHeight = element.minHeight = 44f;
            Image background = root.gameObject.AddComponent<Image>();
            background.color = new Color(0.13f, 0.15f, 0.11f);
            InputField field = root.gameObject.AddComponent<InputField>();
            field.targetGraphic = background;
            field.characterLimit = 43;
            Text text = Rect("Text", root).gameObject.AddComponent<Text>();
            Stretch(text.rectTransform); text.alignment = TextAnchor.MiddleLeft;
            text.rectTransform.offsetMin = new Vector2(10, 3); text.rectTransform.offsetMax = new Vector2(-10, -3);
            text.font = MenuKit.Resolve(MenuKit.FontRole.Body); text.fontSize = 14; text.color = MenuKit.TextColor; field.textComponent = text;
            Text hint = Rect("Placeholder", root).gameObject.AddComponent<Text>();
            Stretch(hint.rectTransform); hint.alignment = TextAnchor.MiddleLeft;
            hint.rectTransform.offsetMin = new Vector2(10, 3); hint.rectTransform.offsetMax = new Vector2(-10, -3);
            hint.font = MenuKit.Resolve(MenuKit.FontRole.Body); hint.fontSize = 14; hint.color = new Color(MenuKit.Muted.r, MenuKit.Muted.g, MenuKit.Muted.b, 0.7f); hint.text = placeholder; field.placeholder = hint;
            return field;
        }
    }
}
