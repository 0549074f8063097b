/*
 * Shows one refusal toast at a time and rate-limits pushes against the time of the last accepted
 * one. Callers pass the current time into each call; the presenter stores only timestamps and the
 * refusal and text on display.
 */
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Headless presenter for toast notifications. Handles throttle timing and state.
    /// </summary>
    public sealed class ToastPresenter
    {
        private readonly float _duration;
        private readonly float _sameThrottle;
        private readonly float _diffThrottle;
        
        private SafeRefusal _currentRefusal = SafeRefusal.None;
        private string _currentText = string.Empty;
        private float _hideTime = -1f;
        /// <summary>
        /// Starts far in the past so that a first push at ordinary times clears the throttle.
        /// </summary>
        private float _lastShownTime = -9999f;

        public ToastPresenter(float duration = 3.0f, float sameThrottle = 1.0f, float diffThrottle = 0.5f)
        {
            _duration = duration;
            _sameThrottle = sameThrottle;
            _diffThrottle = diffThrottle;
        }

        public bool IsVisible(float now) => now < _hideTime && !string.IsNullOrEmpty(_currentText);

        public string CurrentText => _currentText;

        public SafeRefusal CurrentRefusal => _currentRefusal;

        /// <summary>
        /// Attempts to push a new refusal toast. Returns true if the toast was accepted and displayed.
        /// </summary>
        public bool PushRefusal(SafeRefusal refusal, UiLocale locale, float now)
        {
            if (refusal == SafeRefusal.None)
            {
                return false;
            }

            // Repeating the refusal on display waits sameThrottle, while a different one waits
            // diffThrottle. With the defaults, A at 10 is accepted and hides at 13, A again at
            // 10.8 is refused, and B at 10.6 is accepted. A refused push leaves all state
            // unchanged.
            float throttle = (refusal == _currentRefusal) ? _sameThrottle : _diffThrottle;
            if (now - _lastShownTime < throttle)
            {
                return false;
            }

            _currentRefusal = refusal;
            _lastShownTime = now;
            _hideTime = now + _duration;
            _currentText = LocaleAdapter.GetRefusalText(refusal, locale);

            return true;
        }

        public void Reset()
        {
            _currentRefusal = SafeRefusal.None;
            _currentText = string.Empty;
            _hideTime = -1f;
            _lastShownTime = -9999f;
        }
    }
}
