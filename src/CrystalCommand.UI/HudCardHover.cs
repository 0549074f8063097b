/*
 * Forwards uGUI pointer enter and exit events to optional callbacks; a null callback means the
 * event is ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CrystalCommand.UI
{
    internal sealed class HudCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by the owner after creation; either callback may stay null.
        /// </summary>
        internal Action Enter;
        internal Action Exit;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Enter != null)
            {
                Enter();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (Exit != null)
            {
                Exit();
            }
        }
    }
}
