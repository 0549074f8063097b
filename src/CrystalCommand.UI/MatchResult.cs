/*
 * Shows an end-of-match modal that is built entirely in code. Awake creates a panel with a title,
 * an info line and a restart button under this object, and adds an overlay Canvas when no parent
 * has one. What the panel shows comes from an IMatchResultView: Bind supplies one along with a
 * restart callback, and SetOutcome wraps raw values into one. Update calls Refresh every frame,
 * which hides the panel when there is no outcome and otherwise rewrites the localized texts,
 * colors and button state. The restart callback runs only when the view allows a restart and
 * reports the host.
 */
using System;
using System.Globalization;
using CrystalCommand.Contracts;
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>Screen-space result modal (outcome panel with restart action).</summary>
    public sealed class MatchResult : MonoBehaviour
    {
        /// <summary>
        /// Refresh reads this view again on every frame, so changes in a live view appear without
        /// rebinding.
        /// </summary>
        private IMatchResultView _view;
        /// <summary>
        /// Only Bind sets this callback; SetOutcome replaces the view but keeps it.
        /// </summary>
        private Action _onRestartAction;

        /// <summary>
        /// BuildUiHierarchy creates this in Awake. While it is null, Refresh returns at once, so
        /// Bind or SetOutcome before Awake only stores the view until the first Update.
        /// </summary>
        private GameObject _panelRoot;
        private Text _titleText;
        private Text _infoText;
        private Button _restartButton;
        private Text _restartButtonText;

        public void Bind(IMatchResultView view, Action onRestartAction)
        {
            _view = view;
            _onRestartAction = onRestartAction;
            Refresh();
        }

        public void SetOutcome(MatchOutcome outcome, bool canRestart = true, bool isHost = true, string reason = "", int winnerTeam = 0)
        {
            // Wraps the values in a fixed snapshot; a later Bind replaces it. For example,
            // SetOutcome(outcome, winnerTeam: 2) with the default empty reason shows the winner
            // line for team 2.
            _view = new SimpleMatchResultView(outcome, canRestart, isHost, reason, winnerTeam);
            Refresh();
        }

        private void Awake()
        {
            BuildUiHierarchy();
        }

        private void Update()
        {
            Refresh();
        }

        public void Refresh()
        {
            if (_panelRoot == null)
            {
                return;
            }

            // A missing view and an outcome of None are handled the same way: the panel is hidden.
            if (_view == null || _view.Outcome == MatchOutcome.None)
            {
                // The activeSelf checks call SetActive only when the state actually changes, even
                // though this runs every frame.
                if (_panelRoot.activeSelf)
                {
                    _panelRoot.SetActive(false);
                }
                return;
            }

            if (!_panelRoot.activeSelf)
            {
                _panelRoot.SetActive(true);
            }

            // The locale is read on each call, so a language switch shows on the next frame.
            UiLocale locale = LocaleAdapter.CurrentLocale;
            _titleText.text = MatchResultPresenter.GetOutcomeTitle(_view.Outcome, locale);
            _titleText.color = MatchResultPresenter.GetOutcomeColor(_view.Outcome);

            // The info text follows a fixed priority: a non-empty Reason, used as a locale key,
            // wins; otherwise a positive WinnerTeam fills the winner template; otherwise the text
            // is empty.
            if (!string.IsNullOrEmpty(_view.Reason))
            {
                _infoText.text = LocaleAdapter.Get(_view.Reason, locale);
            }
            else if (_view.WinnerTeam > 0)
            {
                // Both placeholder styles are replaced, so the winner template may use either one.
                // For example, a template such as "Team {0} wins" with team 2 becomes "Team 2
                // wins". The invariant culture keeps the digits plain.
                _infoText.text = LocaleAdapter.Get("winner", locale)
                    .Replace("%s", _view.WinnerTeam.ToString(CultureInfo.InvariantCulture))
                    .Replace("{0}", _view.WinnerTeam.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                _infoText.text = string.Empty;
            }

            // The button is clickable only when both flags are true. The label call gets the two
            // flags separately, so it can word each disabled case differently.
            bool interactable = _view.CanRestart && _view.IsHost;
            _restartButton.interactable = interactable;
            _restartButtonText.text = MatchResultPresenter.GetRestartButtonText(_view.CanRestart, _view.IsHost, locale);
            // When the button is disabled, the label is drawn white at 55% alpha.
            _restartButtonText.color = interactable ? Color.white : new Color(1f, 1f, 1f, 0.55f);
        }

        private void OnRestartClicked()
        {
            // Checks the same condition as the button's interactable state, so a click before the
            // next Refresh cannot run a restart the view no longer allows.
            if (_view != null && _view.CanRestart && _view.IsHost)
            {
                _onRestartAction?.Invoke();
            }
        }

        private void BuildUiHierarchy()
        {
            // Returns early when the panel already exists, so a second call does not build a
            // second panel.
            if (_panelRoot != null)
            {
                return;
            }

            // A Canvas is added only when no parent has one; otherwise the modal renders inside
            // the existing canvas.
            if (GetComponentInParent<Canvas>() == null)
            {
                Canvas c = gameObject.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                gameObject.AddComponent<CanvasScaler>();
                gameObject.AddComponent<GraphicRaycaster>();
            }

            // Root Panel
            _panelRoot = new GameObject("ResultModal");
            // Passing false keeps the local layout values instead of preserving the world
            // position.
            _panelRoot.transform.SetParent(transform, false);
            RectTransform panelRect = _panelRoot.AddComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 400×260 panel centered on its parent.
            panelRect.sizeDelta = new Vector2(400f, 260f);

            Image panelImg = _panelRoot.AddComponent<Image>();
            panelImg.color = new Color(0.0627451f, 0.078431375f, 0.10980392f, 0.95f);

            // Title
            GameObject titleObj = new GameObject("Title");
            titleObj.transform.SetParent(_panelRoot.transform, false);
            RectTransform titleRect = titleObj.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -20f);
            // Stretched across the panel width with a 20-unit margin on each side (-40 in total),
            // 50 tall, starting 20 below the top edge.
            titleRect.sizeDelta = new Vector2(-40f, 50f);
            _titleText = titleObj.AddComponent<Text>();
            _titleText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _titleText.fontSize = 36;
            _titleText.alignment = TextAnchor.MiddleCenter;

            // Info Description
            GameObject infoObj = new GameObject("Info");
            infoObj.transform.SetParent(_panelRoot.transform, false);
            RectTransform infoRect = infoObj.AddComponent<RectTransform>();
            infoRect.anchorMin = new Vector2(0f, 1f);
            infoRect.anchorMax = new Vector2(1f, 1f);
            infoRect.pivot = new Vector2(0.5f, 1f);
            infoRect.anchoredPosition = new Vector2(0f, -80f);
            // Sits below the title, starting 80 below the top edge and 60 tall, with the same side
            // margins.
            infoRect.sizeDelta = new Vector2(-40f, 60f);
            _infoText = infoObj.AddComponent<Text>();
            _infoText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _infoText.fontSize = 16;
            _infoText.alignment = TextAnchor.MiddleCenter;
            _infoText.color = new Color(0.78431374f, 0.78431374f, 0.78431374f);

            // Restart Button
            GameObject btnObj = new GameObject("RestartButton");
            btnObj.transform.SetParent(_panelRoot.transform, false);
            RectTransform btnRect = btnObj.AddComponent<RectTransform>();
            btnRect.anchorMin = new Vector2(0.5f, 0f);
            btnRect.anchorMax = new Vector2(0.5f, 0f);
            btnRect.pivot = new Vector2(0.5f, 0f);
            // Anchored at bottom center, 24 above the panel's bottom edge, 240×48.
            btnRect.anchoredPosition = new Vector2(0f, 24f);
            btnRect.sizeDelta = new Vector2(240f, 48f);

            Image btnImg = btnObj.AddComponent<Image>();
            btnImg.color = new Color(0.15686275f, 0.3529412f, 0.5882353f);
            _restartButton = btnObj.AddComponent<Button>();
            _restartButton.onClick.AddListener(OnRestartClicked);

            GameObject btnTextObj = new GameObject("Text");
            btnTextObj.transform.SetParent(btnObj.transform, false);
            RectTransform btnTextRect = btnTextObj.AddComponent<RectTransform>();
            btnTextRect.anchorMin = Vector2.zero;
            btnTextRect.anchorMax = Vector2.one;
            // With anchors at zero and one and a zero size delta, the label fills the button
            // exactly.
            btnTextRect.sizeDelta = Vector2.zero;
            _restartButtonText = btnTextObj.AddComponent<Text>();
            _restartButtonText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _restartButtonText.fontSize = 18;
            _restartButtonText.alignment = TextAnchor.MiddleCenter;

            // The panel starts hidden until Refresh sees an outcome.
            _panelRoot.SetActive(false);
        }

        /// <summary>
        /// Fixed snapshot of the values given to SetOutcome.
        /// </summary>
        private sealed class SimpleMatchResultView : IMatchResultView
        {
            public MatchOutcome Outcome { get; }
            public bool CanRestart { get; }
            public bool IsHost { get; }
            public string Reason { get; }
            public int WinnerTeam { get; }

            public SimpleMatchResultView(MatchOutcome outcome, bool canRestart, bool isHost, string reason, int winnerTeam)
            {
                Outcome = outcome;
                CanRestart = canRestart;
                IsHost = isHost;
                Reason = reason;
                WinnerTeam = winnerTeam;
            }
        }
    }
}
