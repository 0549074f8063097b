using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Карточка пункта меню: button-хост с иконкой + Title + Subtitle +
    /// Badge.
    /// </summary>
    public sealed class MenuCard
    {
        /// <summary>
        /// This is a plain holder of a card's parts. Nothing here creates or wires them, so each
        /// field stays null until its builder assigns it.
        /// </summary>
        public Button    Button;
        public Image     Background;     // подложка (rounded panel, stroke)
        public Image     Accent;         // левая цветная полоса (акцент)
        public Image     Icon;           // квадрат-иконка-плейсхолдер
        public Text      IconFallback;   // буква A/L/H внутри иконки до реального asset
        public Text      Title;
        public Text      Subtitle;
        public Image     BadgeBg;        // фон бейджа A/L/H
        public Text      Badge;          // буква бейджа A/L/H
    }
}
