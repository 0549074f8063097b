/*
 * Builds a modal panel in code and fills it with server-confirmed online data from an
 * OnlineProfileCoordinator: either a commander profile with optional feedback on a just-ended
 * match, or a two-page Top 50 leaderboard. Bind supplies the HTTP client and replaces the
 * coordinator, and ShowProfile or ShowLeaderboard builds the hierarchy on first use, shows it and
 * starts a request. A uiGeneration counter is bumped by Bind, Hide and each Request, so a result
 * or failure from an awaited request that is no longer current is dropped. Render rebuilds every
 * text and button state from the coordinator, including once per frame while visible.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CrystalCommand.Core;
using CrystalCommand.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ScrollRect = UnityEngine.UI.ScrollRect;

namespace CrystalCommand.UI
{
    /// <summary>Separate modal for confirmed online progress; it is never merged into local completion.</summary>
    public sealed class OnlineProgressPanel : MonoBehaviour
    {
        /// <summary>
        /// Owned by this panel: it is disposed on rebind and on destroy, and null means no client
        /// is bound, which makes Render show the not-connected message.
        /// </summary>
        private OnlineProfileCoordinator coordinator;
        private Canvas canvas;
        /// <summary>
        /// Result of HudCanvasUtil.EnsureCanvas; when true the panel sets the canvas sorting order
        /// and passes the flag on to UpdateScale each frame.
        /// </summary>
        private bool ownsCanvas;
        private bool visible;
        private bool disposed;
        private bool leaderboardMode;
        private RectTransform safeArea;
        private RectTransform panel;
        private GameObject blocker;
        private Text heading;
        private Text status;
        private Text body;
        private Text reward;
        private Text pageSummary;
        private Button profileButton;
        private Button leaderboardButton;
        private Button refreshButton;
        private Button previousButton;
        private Button nextButton;
        /// <summary>
        /// Holds only a stamp that passed MatchStamp.TryCreate, and is cleared by Bind, Hide and
        /// any invalid SetMatchContext call.
        /// </summary>
        private MatchStamp? endedMatch;
        /// <summary>
        /// Staleness token: an awaited Request compares the value it claimed against this field and
        /// ignores its outcome if anything has bumped it since.
        /// </summary>
        private long uiGeneration;
        /// <summary>
        /// Leaderboard page; the navigation buttons only move it between 1 and 2.
        /// </summary>
        private int page = 1;
        public bool IsOpen => visible && !disposed;
        public bool IsBusy => !disposed && coordinator != null && coordinator.IsBusy;

        /// <summary>Replaces the scoped refresh service with one for the given client.</summary>
        public void Bind(IMatchHttpClient http)
        {
            if (disposed)
            {
                return;
            }
            // Bumping first makes any request still awaiting on the old coordinator discard its
            // result.
            uiGeneration += 1L;
            coordinator?.Dispose();
            // A null client leaves no coordinator.
            coordinator = http == null ? null : new OnlineProfileCoordinator(http);
            endedMatch = null;
            page = 1;
            if (visible)
            {
                Render();
            }
        }

        /// <summary>Sets a validated transient just-ended match; null/invalid clears feedback without storing the match code.</summary>
        public void SetMatchContext(MatchStamp? match)
        {
            // Cleared up front so null or invalid input leaves no earlier match behind.
            endedMatch = null;
            if (match.HasValue && MatchStamp.TryCreate(match.Value.MatchUid, match.Value.Epoch, match.Value.Generation, out MatchStamp validated))
            {
                endedMatch = validated;
            }
            if (visible)
            {
                Render();
            }
        }

        public void ShowProfile() => Show(false);
        public void ShowLeaderboard()
        {
            // The leaderboard always opens on page 1, while the profile view keeps the current
            // page value.
            page = 1;
            Show(true);
        }

        private void Show(bool leaderboard)
        {
            if (disposed)
            {
                return;
            }
            // Must run before blocker is touched, because blocker only exists once the hierarchy
            // is built.
            EnsureHierarchy();
            leaderboardMode = leaderboard;
            visible = true;
            blocker.SetActive(true);
            Render();
            // Request does nothing if the coordinator is missing or already busy, so reopening
            // during a load just shows the loading state.
            Request();
        }

        /// <summary>Closes immediately and cancels this scoped request.</summary>
        public void Hide()
        {
            if (disposed)
            {
                return;
            }
            // Bumping the generation keeps a pending Request from rendering or writing its failure
            // text after the panel closes.
            uiGeneration += 1L;
            visible = false;
            // The match context is dropped on close, so reopening shows no reward feedback until
            // SetMatchContext is called again.
            endedMatch = null;
            coordinator?.Cancel();
            // Null checks are needed because Hide can run before EnsureHierarchy has created these
            // objects.
            if (body != null) body.text = string.Empty;
            if (reward != null) reward.text = string.Empty;
            if (blocker != null) blocker.SetActive(false);
        }

        private void OnDestroy()
        {
            if (disposed)
            {
                return;
            }
            // Hide runs before disposed is set, because Hide returns early once disposed is true.
            Hide();
            disposed = true;
            coordinator?.Dispose();
            coordinator = null;
            if (safeArea != null)
            {
                // safeArea is the root of everything EnsureHierarchy built, so destroying it
                // removes the whole panel.
                HudCanvasUtil.DestroyOwned(safeArea.gameObject);
            }
        }

        private void Update()
        {
            if (!visible || disposed)
            {
                return;
            }
            HudCanvasUtil.UpdateScale(canvas, ownsCanvas);
            HudSidebarLayout.ApplySafeArea(safeArea);
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            // Sizes the panel to the safe area in canvas units less a 24-unit margin, clamped to
            // 120–500 wide and 120–680 tall; for example a 1080-pixel-wide safe area at scale 2
            // gives 540 - 24 = 516, clamped to 500.
            panel.sizeDelta = new Vector2(Mathf.Clamp(Screen.safeArea.width / scale - 24f, 120f, 500f), Mathf.Clamp(Screen.safeArea.height / scale - 24f, 120f, 680f));
            // Rendering every frame picks up coordinator state changes even when no request of
            // this panel is completing.
            Render();
        }

        /// <summary>
        /// async void has no caller to receive exceptions, so every failure is handled in the catch
        /// block below.
        /// </summary>
        private async void Request()
        {
            if (!visible || disposed || coordinator == null || coordinator.IsBusy)
            {
                return;
            }
            // The coordinator is captured so that a replacement by Bind during the await is
            // detected by the reference check.
            OnlineProfileCoordinator current = coordinator;
            // Pre-increment claims a new generation, which also invalidates any earlier request
            // still awaiting.
            long generation = ++uiGeneration;
            try
            {
                // No token is passed; closing cancels through coordinator.Cancel in Hide instead.
                Task task = leaderboardMode ? current.RefreshLeaderboardAsync(page, CancellationToken.None) : current.RefreshProfileAsync(CancellationToken.None);
                // Rendering before the await lets a busy coordinator show the loading text and
                // disable buttons at once.
                Render();
                await task;
                // The result is shown only if the panel is still open, not destroyed, the
                // generation is unchanged and the coordinator is the same one.
                if (!visible || disposed || generation != uiGeneration || !ReferenceEquals(current, coordinator))
                {
                    return;
                }
                Render();
            }
            catch (Exception)
            {
                // Failure text is written only for the current open request, so a stale failure
                // cannot overwrite newer status.
                if (!disposed && generation == uiGeneration && visible)
                {
                    status.text = "Online progress is unavailable. Try refresh.";
                }
            }
        }

        private void Render()
        {
            // A null blocker means the hierarchy has not been built yet, so there is nothing to
            // draw.
            if (blocker == null)
            {
                return;
            }
            bool busy = coordinator != null && coordinator.IsBusy;
            // Loaded covers every coordinator state except NotSignedIn and Incompatible; mode,
            // refresh and page buttons are only enabled when loaded and not busy.
            bool loaded = coordinator != null && coordinator.State != OnlineProfileState.NotSignedIn && coordinator.State != OnlineProfileState.Incompatible;
            heading.text = leaderboardMode ? "Online Top Commanders [Alpha]" : "Online Commander Profile [Alpha]";
            profileButton.interactable = leaderboardButton.interactable = refreshButton.interactable = loaded && !busy;
            previousButton.gameObject.SetActive(leaderboardMode);
            nextButton.gameObject.SetActive(leaderboardMode);
            pageSummary.gameObject.SetActive(leaderboardMode);
            reward.gameObject.SetActive(!leaderboardMode && endedMatch.HasValue);
            // All text is cleared first so nothing from the other mode or an earlier state lingers
            // when a section returns early.
            body.text = string.Empty;
            reward.text = string.Empty;
            pageSummary.text = string.Empty;
            if (coordinator == null)
            {
                status.text = "Online progress is not connected. Sign in to continue.";
                return;
            }
            status.text = busy ? "Loading confirmed online progress..." : ErrorText(coordinator.Error, coordinator.State);
            if (leaderboardMode)
            {
                OnlineLeaderboardPage confirmed = coordinator.Leaderboard;
                previousButton.interactable = loaded && !busy && page == 2;
                // Next is enabled only on page 1 when more than 25 rows are loaded; for example 30
                // loaded rows enable it, while exactly 25 do not.
                nextButton.interactable = loaded && !busy && page == 1 && confirmed != null && confirmed.LoadedCount > 25;
                pageSummary.text = "Page " + page + " of 2 · " + (confirmed != null ? confirmed.LoadedCount + " commanders in loaded Top 50" : "No confirmed rows loaded");
                // If the loaded data is for a different page, the body stays empty until the
                // matching page arrives.
                if (confirmed == null || confirmed.Page != page)
                {
                    return;
                }
                StringBuilder text = new StringBuilder("Lifetime online XP · not a PvP rating\n");
                foreach (OnlineLeaderboardEntry row in confirmed.Rows)
                {
                    text.Append(row.Rank).Append(". ").Append(row.Username).Append(" · Level ").Append(row.Level).Append(" · ").Append(row.TotalXp).Append(" XP\n");
                }
                if (confirmed.Rows.Count == 0)
                {
                    text.Append("No commanders on this page.");
                }
                body.text = text.ToString();
            }
            else
            {
                OnlineCommanderProfile confirmed = coordinator.Profile;
                if (confirmed != null)
                {
                    StringBuilder text = new StringBuilder("Confirmed online progress\n");
                    text.Append("Level ").Append(confirmed.Level).Append(" · ").Append(confirmed.TotalXp).Append(" lifetime XP\n");
                    // Both modes are always listed in a fixed order, with "pvp" and "coop" used as
                    // keys into ModeStats.
                    foreach (string mode in new[] { "pvp", "coop" })
                    {
                        OnlineCommanderStats stats = confirmed.ModeStats[mode];
                        text.Append(mode == "pvp" ? "PvP" : "Co-op vs AI").Append(": ").Append(stats.Matches).Append(" eligible matches · ").Append(stats.Wins).Append(" wins · ").Append(stats.Losses).Append(" losses\n");
                    }
                    text.Append("Offline progress is separate. Online XP is granted only by the server.");
                    body.text = text.ToString();
                }
                // Reward feedback is shown only in profile mode and only while a validated ended
                // match is set.
                if (endedMatch.HasValue)
                {
                    OnlineMatchProgress feedback = coordinator.GetMatchFeedback(endedMatch);
                    switch (feedback.Status)
                    {
                        case OnlineMatchProgressStatus.Awarded:
                            reward.text = "+" + feedback.Xp + " XP · Saved for this match";
                            break;
                        case OnlineMatchProgressStatus.NotEligible:
                            reward.text = "This match did not qualify for an online XP award.";
                            break;
                        case OnlineMatchProgressStatus.MetadataFailed:
                            reward.text = "This match's save status is unavailable. Refresh to check; no award is confirmed here.";
                            break;
                        default:
                            // Any status not handled above is treated as still pending.
                            reward.text = "Waiting for this match's confirmed award. Refresh to check.";
                            break;
                    }
                }
            }
        }

        private static string ErrorText(OnlineProfileError error, OnlineProfileState state)
        {
            switch (error)
            {
                case OnlineProfileError.MissingSession: return "Sign in to view online progress.";
                case OnlineProfileError.Busy: return "An online progress request is already in progress.";
                case OnlineProfileError.InvalidPage: return "Only Top 50 pages 1 and 2 are available.";
                case OnlineProfileError.Cancelled: return "Request canceled. Refresh to load online progress.";
                case OnlineProfileError.Incompatible: return "The online progress response is incompatible. Reconnect after checking the game version.";
                case OnlineProfileError.RequestFailed: return "Online progress is unavailable. Refresh to retry.";
                // With no error, the text depends on the state: Confirmed, NotSignedIn, or a
                // generic prompt for any other state.
                default: return state == OnlineProfileState.Confirmed ? "Confirmed by the online service." : state == OnlineProfileState.NotSignedIn ? "Sign in to view online progress." : "Refresh to load confirmed online progress.";
            }
        }

        private void EnsureHierarchy()
        {
            // The hierarchy is built once; an existing safeArea means it is already there.
            if (safeArea != null)
            {
                return;
            }
            ownsCanvas = HudCanvasUtil.EnsureCanvas(gameObject, out canvas);
            if (ownsCanvas && canvas != null)
            {
                // Sorting order is only set on a canvas this panel owns, so a shared canvas keeps
                // its own setting.
                canvas.sortingOrder = 40;
            }
            // Nesting is safe area, then full-screen blocker scrim, then the centered panel, so
            // hiding the blocker hides everything.
            safeArea = Rect("OnlineProgressSafeArea", transform);
            HudSidebarLayout.ApplySafeArea(safeArea);
            blocker = Rect("OnlineProgressBlocker", safeArea).gameObject;
            Stretch((RectTransform)blocker.transform);
            MenuScrim.Apply(blocker.AddComponent<Image>());
            panel = Rect("OnlineProgressPanel", blocker.transform);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(480f, 650f);
            panel.gameObject.AddComponent<Image>().color = new Color(0.09f, 0.11f, 0.08f);
            heading = Label(panel, string.Empty, 22);
            RectTransform headingRect = heading.rectTransform;
            headingRect.anchorMin = new Vector2(0f, 1f); headingRect.anchorMax = Vector2.one; headingRect.pivot = new Vector2(0.5f, 1f); headingRect.sizeDelta = new Vector2(-24f, 44f); headingRect.anchoredPosition = new Vector2(0f, -4f);

            RectTransform viewport = Rect("ScrollViewport", panel);
            // Insets leave room for the heading at the top (44 tall, 4 down) and the Close footer
            // at the bottom (44 tall, 8 up).
            Stretch(viewport); viewport.offsetMin = new Vector2(12f, 60f); viewport.offsetMax = new Vector2(-12f, -54f);
            viewport.gameObject.AddComponent<Image>().color = new Color(0.06f, 0.07f, 0.05f);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.viewport = viewport;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            RectTransform content = Rect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = Vector2.one; content.pivot = new Vector2(0.5f, 1f); content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f; layout.padding = new RectOffset(8, 8, 8, 8); layout.childControlWidth = layout.childControlHeight = layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            // Content height follows its children's preferred sizes, which lets the ScrollRect
            // scroll vertically when the text grows.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.content = content;

            // Switching to the profile leaves page unchanged, and switching to the leaderboard
            // resets it to 1.
            profileButton = Button(content, "Online profile", () => { leaderboardMode = false; Request(); });
            leaderboardButton = Button(content, "Online Top Commanders", () => { leaderboardMode = true; page = 1; Request(); });
            status = Paragraph(content, "ProgressStatus");
            body = Paragraph(content, "OnlineProgressBody");
            reward = Paragraph(content, "MatchAwardFeedback");
            pageSummary = Paragraph(content, "LoadedLeaderboardSummary");
            // Each page button only acts from the opposite page, so page stays within 1–2.
            previousButton = Button(content, "Previous page", () => { if (page == 2) { page = 1; Request(); } });
            nextButton = Button(content, "Next page", () => { if (page == 1) { page = 2; Request(); } });
            refreshButton = Button(content, "Refresh from server", Request);

            RectTransform footer = Rect("CloseArea", panel);
            footer.anchorMin = Vector2.zero; footer.anchorMax = new Vector2(1f, 0f); footer.pivot = new Vector2(0.5f, 0f);
            footer.sizeDelta = new Vector2(-24f, 44f); footer.anchoredPosition = new Vector2(0f, 8f);
            // Close is laid out by stretching over the footer rather than by the layout group, and
            // it goes through Hide, which cancels the request.
            Button(footer, "Close", Hide, false);
            // The hierarchy starts hidden, and only Show activates the blocker.
            blocker.SetActive(false);
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            return (RectTransform)gameObject.transform;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static Text Label(Transform parent, string text, int size)
        {
            Text label = Rect("Label", parent).gameObject.AddComponent<Text>();
            // Uses Unity's built-in runtime font, so no font asset is needed.
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = size; label.color = new Color(0.88f, 0.92f, 0.82f);
            // Rich text is off so usernames and other server text appear literally instead of
            // being parsed as markup.
            label.alignment = TextAnchor.MiddleCenter; label.supportRichText = false; label.text = text;
            return label;
        }

        private static Text Paragraph(Transform parent, string name)
        {
            Text text = Label(parent, string.Empty, 16);
            text.gameObject.name = name; text.alignment = TextAnchor.UpperLeft;
            // A 44-unit minimum height keeps an empty paragraph from collapsing in the vertical
            // layout.
            text.gameObject.AddComponent<LayoutElement>().minHeight = 44f;
            return text;
        }

        private static Button Button(Transform parent, string text, UnityAction action, bool layout = true)
        {
            // The button's object is named after its label text.
            RectTransform rect = Rect(text, parent);
            if (layout)
            {
                LayoutElement element = rect.gameObject.AddComponent<LayoutElement>();
                element.preferredHeight = element.minHeight = 44f;
            }
            else
            {
                // Buttons outside the layout group fill their parent instead of getting a fixed
                // height.
                Stretch(rect);
            }
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = new Color(0.23f, 0.27f, 0.15f);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(action);
            Stretch(Label(rect, text, 16).rectTransform);
            return button;
        }
    }
}
