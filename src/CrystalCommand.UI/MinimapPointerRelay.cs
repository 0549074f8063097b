/*
 * Passes the pointer down, drag and up events this component receives to callbacks given through
 * Init, so code elsewhere can handle minimap input. A callback that was never set, or was passed
 * as null, is skipped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace CrystalCommand.UI
{
    public sealed class MinimapPointerRelay : MonoBehaviour,
        IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        System.Action<PointerEventData> _onDown;
        System.Action<PointerEventData> _onDrag;
        System.Action<PointerEventData> _onUp;

        public void Init(
            System.Action<PointerEventData> onDown,
            System.Action<PointerEventData> onDrag,
            System.Action<PointerEventData> onUp)
        {
            _onDown = onDown;
            _onDrag = onDrag;
            _onUp = onUp;
        }

        public void OnPointerDown(PointerEventData eventData) => _onDown?.Invoke(eventData);
        public void OnDrag(PointerEventData eventData) => _onDrag?.Invoke(eventData);
        public void OnPointerUp(PointerEventData eventData) => _onUp?.Invoke(eventData);
    }
}
