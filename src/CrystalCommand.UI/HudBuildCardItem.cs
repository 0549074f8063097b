/*
 * Builds and refreshes one clickable build-option card for a HUD sidebar, and provides static
 * sizing helpers for the sidebar and menu shell. Create assembles the Unity UI object tree: a
 * background button, an icon with a text fallback, a tilted money marker, and a text block holding
 * name, price and stats rows. It also wires click and hover callbacks to the definition id and the
 * current tooltip. UpdateVisuals is called repeatedly with entry data. It returns early when every
 * input matches the cached previous call; otherwise it recolours by availability state, rewrites
 * the price and tooltip, and finally lets ApplyStats decide whether the stats row shows, which
 * resizes the text block through SetStatsVisible. HudSidebarLayout holds fixed sizes per touch or
 * compact mode and turns Screen.safeArea into canvas units or container anchors.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Owns the UI objects of a single card and the last inputs it painted, so repeated refreshes
    /// with unchanged data cost one comparison.
    /// </summary>
    internal sealed class HudBuildCardItem
    {
        public static readonly Color SecondaryTextColor = new Color(0.69019604f, 0.6745098f, 0.5882353f, 1f);
        public static readonly Color PowerGainColor = new Color(0.4862745f, 0.8392157f, 0.4392157f, 1f);
        private static readonly Color MutedColor = new Color(0.47058824f, 0.47058824f, 0.47058824f, 1f);
        public GameObject root;
        public Button button;
        public Image bg;
        public Outline outline;
        public Image iconImage;
        public Text iconFallbackText;
        public Text nameText;
        public Text priceText;
        public GameObject moneyMarker;
        public RectTransform textBlock;
        public GameObject statsRow;
        public Image clockIcon;
        public Text timeText;
        public Image boltIcon;
        public Text powerText;
        public Sprite cachedSprite;
        public bool iconResolved;
        /// <summary>
        /// InvalidateIcon restores iconResolved and this field to these same starting values.
        /// </summary>
        public float lastIconResolveTime = -999f;
        public readonly HudBuildEntry CachedLockedEntry = new HudBuildEntry("", "", 0, BuildAvailabilityState.Available, 0, 0);
        private string _definitionId;
        private string _currentTip;
        /// <summary>
        /// These starting values sit alongside _hasAppliedVisuals, which alone forces the first
        /// UpdateVisuals to repaint; -2 for credits stays distinct from the -1 used for negative
        /// credits.
        /// </summary>
        private double _lastCost = -1.0;
        private double _lastBuildTime = -1.0;
        /// <summary>
        /// NaN never compares equal, so an entry whose Power is NaN fails the cache check on every
        /// call and always repaints.
        /// </summary>
        private double _lastPower = double.NaN;
        private long _lastCreditsFloor = -2L;
        private Action<string> _onHoverEnter;
        private Action _onHoverExit;
        private float _height;
        private BuildAvailabilityState _lastState;
        private string _lastDisplayName;
        private bool _lastIsSelected;
        private UiLocale _lastLocale;
        private string _lastPrereqText;
        private Sprite _lastSprite;
        private bool _hasAppliedVisuals;
        public float Height => _height;
        /// <summary>
        /// Reads activeSelf, so this reports the row's own flag even if the card itself is hidden.
        /// </summary>
        public bool StatsVisible => statsRow != null && statsRow.activeSelf;
        /// <summary>
        /// Clearing _hasAppliedVisuals makes the next UpdateVisuals repaint even when every
        /// argument matches the previous call.
        /// </summary>
        public void InvalidateIcon()
        { iconResolved = false; lastIconResolveTime = -999f; _hasAppliedVisuals = false; }
        /// <summary>
        /// Builds the full hierarchy under parent, sizes every part from height through
        /// HudBuildCardLayout, and leaves the stats row hidden until UpdateVisuals decides
        /// otherwise.
        /// </summary>
        public static HudBuildCardItem Create(RectTransform parent, string definitionId, float height, Font labelFont, Font bodyFont, Action<string> onClick, Action<string> onHoverEnter, Action onHoverExit)
        {
            var item = new HudBuildCardItem();
            item._definitionId = definitionId;
            item._onHoverEnter = onHoverEnter;
            item._onHoverExit = onHoverExit;
            item._height = height;
            var cardGo = new GameObject("Card_" + definitionId, new Type[]
            {
                typeof(RectTransform),
                typeof(Image),
                typeof(Button),
                typeof(Outline),
                typeof(LayoutElement)
            });
            cardGo.transform.SetParent(parent, false);
            item.root = cardGo;
            var cardRt = cardGo.GetComponent<RectTransform>();
            // Only the height is set; the width already on the RectTransform is kept.
            cardRt.sizeDelta = new Vector2(cardRt.sizeDelta.x, height);
            // Minimum and preferred height both equal height, with no flexible share, so a parent
            // layout group keeps the card at exactly that height.
            var cardLe = cardGo.GetComponent<LayoutElement>();
            cardLe.minHeight = height;
            cardLe.preferredHeight = height;
            cardLe.flexibleHeight = 0f;
            item.bg = cardGo.GetComponent<Image>();
            item.bg.color = new Color(0.1764706f, 0.21568628f, 0.27450982f, 1f);
            // The background is the only raycast target in the card, since every child below turns
            // raycasts off, so clicks and hover on any part land on this Button and hover
            // component.
            item.bg.raycastTarget = true;
            item.outline = cardGo.GetComponent<Outline>();
            item.outline.effectColor = new Color(0.40784314f, 0.43137255f, 0.32941177f, 1f);
            item.outline.effectDistance = new Vector2(1f, -1f);
            item.outline.enabled = false;
            item.button = cardGo.GetComponent<Button>();
            // The click passes the id given at creation, not any later state of the item.
            string capturedId = definitionId;
            item.button.onClick.AddListener(() =>
            { onClick?.Invoke(capturedId); });
            var hover = cardGo.AddComponent<HudCardHover>();
            // The tip is read when the pointer enters, so it reflects the latest UpdateVisuals;
            // before the first call it is null.
            hover.Enter = () => { item._onHoverEnter?.Invoke(item._currentTip); };
            hover.Exit = () => { item._onHoverExit?.Invoke(); };
            float iconSize = HudBuildCardLayout.IconSize(height);
            var iconGo = new GameObject("Icon", new Type[]
            {
                typeof(RectTransform),
                typeof(Image)
            });
            iconGo.transform.SetParent(cardGo.transform, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0f, 0.5f);
            iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            // The icon sits 4 units in from the card's left edge and is vertically centred.
            iconRt.anchoredPosition = new Vector2(4f, 0f);
            iconRt.sizeDelta = new Vector2(iconSize, iconSize);
            item.iconImage = iconGo.GetComponent<Image>();
            item.iconImage.raycastTarget = false;
            item.iconImage.preserveAspect = true;
            var fallbackGo = new GameObject("Fallback", new Type[]
            {
                typeof(RectTransform),
                typeof(Text)
            });
            // Stretches over the whole icon area so the abbreviation centres where the sprite
            // would be.
            fallbackGo.transform.SetParent(iconGo.transform, false);
            var fallbackRt = fallbackGo.GetComponent<RectTransform>();
            fallbackRt.anchorMin = Vector2.zero;
            fallbackRt.anchorMax = Vector2.one;
            fallbackRt.offsetMin = Vector2.zero;
            fallbackRt.offsetMax = Vector2.zero;
            item.iconFallbackText = fallbackGo.GetComponent<Text>();
            item.iconFallbackText.alignment = TextAnchor.MiddleCenter;
            item.iconFallbackText.fontSize = 11;
            item.iconFallbackText.fontStyle = FontStyle.Bold;
            item.iconFallbackText.color = new Color(0.91764706f, 0.89411765f, 0.80784315f, 1f);
            item.iconFallbackText.raycastTarget = false;
            var moneyGo = new GameObject("MoneyMarker", new Type[]
            {
                typeof(RectTransform),
                typeof(Text)
            });
            moneyGo.transform.SetParent(cardGo.transform, false);
            var moneyRt = moneyGo.GetComponent<RectTransform>();
            moneyRt.anchorMin = new Vector2(0f, 1f);
            moneyRt.anchorMax = new Vector2(0f, 1f);
            moneyRt.pivot = new Vector2(0f, 1f);
            // Pinned near the icon's top-right corner and tilted 15 degrees; with an icon size of
            // 40 it starts at x 36, overlapping the icon by 4.
            moneyRt.anchoredPosition = new Vector2(iconSize - 4f, -2f);
            moneyRt.sizeDelta = new Vector2(14f, 14f);
            moneyRt.localEulerAngles = new Vector3(0f, 0f, 15f);
            var moneyText = moneyGo.GetComponent<Text>();
            moneyText.text = "$";
            moneyText.fontSize = 12;
            moneyText.fontStyle = FontStyle.Bold;
            moneyText.alignment = TextAnchor.MiddleCenter;
            moneyText.color = new Color(1f, 0.49019608f, 0.49019608f, 1f);
            moneyText.raycastTarget = false;
            item.moneyMarker = moneyGo;
            // Stays hidden until UpdateVisuals sees the Unaffordable state.
            item.moneyMarker.SetActive(false);
            var textBlockGo = new GameObject("TextBlock", new Type[]
            {
                typeof(RectTransform)
            });
            textBlockGo.transform.SetParent(cardGo.transform, false);
            item.textBlock = textBlockGo.GetComponent<RectTransform>();
            // Spans the card horizontally and centres vertically; its actual offsets are set by
            // SetStatsVisible.
            item.textBlock.anchorMin = new Vector2(0f, 0.5f);
            item.textBlock.anchorMax = new Vector2(1f, 0.5f);
            item.textBlock.pivot = new Vector2(0f, 0.5f);
            float nameH = HudBuildCardLayout.NameRowHeight(height);
            float priceH = HudBuildCardLayout.PriceRowHeight(height);
            float statsH = HudBuildCardLayout.StatsRowHeight(height);
            // Rows stack downward from the block's top: name from 0, price from nameH, stats from
            // nameH + priceH.
            item.nameText = RowText(item.textBlock, "Name", 0f, nameH, HudBuildCardLayout.NameFontSize(height));
            item.nameText.fontStyle = FontStyle.Bold;
            item.nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            item.nameText.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks long names down to size 7 instead of overflowing the truncated row.
            item.nameText.resizeTextForBestFit = true;
            item.nameText.resizeTextMinSize = 7;
            item.nameText.resizeTextMaxSize = HudBuildCardLayout.NameFontSize(height);
            item.priceText = RowText(item.textBlock, "Price", nameH, priceH, HudBuildCardLayout.PriceFontSize(height));
            item.priceText.horizontalOverflow = HorizontalWrapMode.Wrap;
            item.priceText.verticalOverflow = VerticalWrapMode.Truncate;
            item.priceText.resizeTextForBestFit = true;
            item.priceText.resizeTextMinSize = 7;
            item.priceText.resizeTextMaxSize = HudBuildCardLayout.PriceFontSize(height);
            var statsGo = new GameObject("Stats", new Type[]
            {
                typeof(RectTransform)
            });
            statsGo.transform.SetParent(item.textBlock, false);
            var statsRt = statsGo.GetComponent<RectTransform>();
            statsRt.anchorMin = new Vector2(0f, 1f);
            statsRt.anchorMax = new Vector2(1f, 1f);
            statsRt.pivot = new Vector2(0f, 1f);
            // Places the stats row directly under the price row, statsH tall, using the same
            // top-down offsets as RowText.
            statsRt.offsetMin = new Vector2(0f, -(nameH + priceH + statsH));
            statsRt.offsetMax = new Vector2(0f, -(nameH + priceH));
            item.statsRow = statsGo;
            float sIcon = HudBuildCardLayout.StatsIconSize(height);
            int sFont = HudBuildCardLayout.StatsFontSize(height);
            // Horizontal slots, with sIcon 12 as an example: clock at 0, time at 14 (30 wide),
            // bolt at 44, power at 58 (40 wide). ApplyStats shifts the bolt and power left when
            // there is no time.
            item.clockIcon = StatIcon(statsRt, "Clock", "clock", 0f, sIcon);
            item.timeText = StatText(statsRt, "Time", sIcon + 2f, 30f, sFont);
            item.boltIcon = StatIcon(statsRt, "Bolt", "bolt", sIcon + 32f, sIcon);
            item.powerText = StatText(statsRt, "Power", sIcon * 2f + 34f, 40f, sFont);
            // Besides hiding the row, this is the first call that gives textBlock its offsets.
            item.SetStatsVisible(false);
            item.ApplyFonts(labelFont, bodyFont);
            return item;
        }
        /// <summary>
        /// Creates a full-width row anchored to the block's top; with top 20 and rowHeight 14 the
        /// offsets span y -34 to -20.
        /// </summary>
        private static Text RowText(RectTransform block, string name, float top, float rowHeight, int fontSize)
        {
            var go = new GameObject(name, new Type[]
            {
                typeof(RectTransform),
                typeof(Text)
            });
            go.transform.SetParent(block, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(0f, -(top + rowHeight));
            rt.offsetMax = new Vector2(0f, -top);
            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.fontSize = fontSize;
            text.raycastTarget = false;
            return text;
        }
        /// <summary>
        /// The sprite comes from HudIconSprites by key, and the icon is tinted with the secondary
        /// text colour.
        /// </summary>
        private static Image StatIcon(RectTransform row, string name, string sprite, float x, float size)
        {
            var go = new GameObject(name, new Type[]
            {
                typeof(RectTransform),
                typeof(Image)
            });
            go.transform.SetParent(row, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.sprite = HudIconSprites.Get(sprite);
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.color = SecondaryTextColor;
            return img;
        }
        /// <summary>
        /// The label stretches over the row's height at a fixed width, and overflow is allowed so a
        /// longer value draws past its slot instead of being clipped.
        /// </summary>
        private static Text StatText(RectTransform row, string name, float x, float width, int fontSize)
        {
            var go = new GameObject(name, new Type[]
            {
                typeof(RectTransform),
                typeof(Text)
            });
            go.transform.SetParent(row, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(width, 0f);
            var text = go.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.fontSize = fontSize;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.color = SecondaryTextColor;
            return text;
        }
        /// <summary>
        /// Toggles the row only when its state changes, but always recomputes the text block's
        /// offsets. The block is centred on the card, BlockHeight tall, with left inset TextLeft
        /// and a 4-unit right inset; a block height of 40 gives y offsets of -20 and 20.
        /// </summary>
        private void SetStatsVisible(bool visible)
        {
            if (statsRow != null && statsRow.activeSelf != visible)
            {
                statsRow.SetActive(visible);
            }
            if (textBlock != null)
            {
                float left = HudBuildCardLayout.TextLeft(_height);
                float blockHeight = HudBuildCardLayout.BlockHeight(_height, visible);
                textBlock.offsetMin = new Vector2(left, -blockHeight * 0.5f);
                textBlock.offsetMax = new Vector2(-4f, blockHeight * 0.5f);
            }
        }
        /// <summary>
        /// Names and the fallback abbreviation use the label font; price and stats use the body
        /// font. Null checks let this run on a partly built card.
        /// </summary>
        public void ApplyFonts(Font labelFont, Font bodyFont)
        {
            if (nameText != null) nameText.font = labelFont;
            if (priceText != null) priceText.font = bodyFont;
            if (iconFallbackText != null) iconFallbackText.font = labelFont;
            if (timeText != null) timeText.font = bodyFont;
            if (powerText != null) powerText.font = bodyFont;
        }
        /// <summary>
        /// Repaints the card from entry and its context. locale defaults to
        /// LocaleAdapter.CurrentLocale, and negative currentCredits means the player's balance is
        /// left out of the tooltip.
        /// </summary>
        public void UpdateVisuals(IHudBuildEntry entry, bool isSelected, Sprite icon, string fallbackAbbr, string prereqNames, float currentCredits, UiLocale? locale = null)
        {
            UiLocale activeLocale = locale ?? LocaleAdapter.CurrentLocale;
            // Credits are compared as whole numbers. For example, 149.2 and 149.7 both floor to
            // 149 and skip the repaint, while any negative value becomes -1.
            long creditsFloor = currentCredits >= 0f ? (long)Math.Floor(currentCredits) : -1L;
            // Cost, build time and power are compared as doubles with exact equality, and the icon
            // by reference.
            bool identical = _hasAppliedVisuals
                && entry.State == _lastState
                && entry.Cost == _lastCost
                && entry.BuildTime == _lastBuildTime
                && entry.Power == _lastPower
                && string.Equals(entry.DisplayName, _lastDisplayName, StringComparison.Ordinal)
                && isSelected == _lastIsSelected
                && creditsFloor == _lastCreditsFloor
                && activeLocale == _lastLocale
                && string.Equals(prereqNames, _lastPrereqText, StringComparison.Ordinal)
                && icon == _lastSprite;
            if (identical)
            {
                return;
            }
            // Every input is recorded before painting, so the next identical call returns early.
            _lastState = entry.State;
            _lastCost = entry.Cost;
            _lastBuildTime = entry.BuildTime;
            _lastPower = entry.Power;
            _lastDisplayName = entry.DisplayName;
            _lastIsSelected = isSelected;
            _lastCreditsFloor = creditsFloor;
            _lastLocale = activeLocale;
            _lastPrereqText = prereqNames;
            _lastSprite = icon;
            _hasAppliedVisuals = true;
            nameText.text = entry.DisplayName;
            bool available = entry.State == BuildAvailabilityState.Available;
            bool unaffordable = entry.State == BuildAvailabilityState.Unaffordable;
            bool locked = entry.State == BuildAvailabilityState.Locked;
            if (icon != null)
            {
                iconImage.sprite = icon;
                // Non-available icons keep their colours but drop to 40% opacity.
                iconImage.color = available ? Color.white : new Color(1f, 1f, 1f, 0.4f);
                iconFallbackText.gameObject.SetActive(false);
            }
            else
            {
                iconImage.sprite = null;
                // With no sprite, the image becomes a dark tile behind the abbreviation text.
                iconImage.color = new Color(0.11764706f, 0.1254902f, 0.13725491f, 1f);
                iconFallbackText.gameObject.SetActive(true);
                iconFallbackText.text = fallbackAbbr;
                iconFallbackText.color = available ? new Color(0.91764706f, 0.89411765f, 0.80784315f, 1f) : MutedColor;
            }
            // Locked cards are muted, never outlined, and show a prerequisite line in the price
            // slot when one exists.
            if (locked)
            {
                bg.color = new Color(0.13725491f, 0.13725491f, 0.15686275f, 1f);
                nameText.color = MutedColor;
                priceText.color = MutedColor;
                moneyMarker.SetActive(false);
                outline.enabled = false;
                string prereqLine = HudPrerequisiteText.RequiresLine(prereqNames, activeLocale);
                // When HudPrerequisiteText returns nothing, the card falls back to showing the
                // price as if it had no prerequisite.
                if (string.IsNullOrEmpty(prereqLine))
                {
                    priceText.text = "$ " + LocaleAdapter.FormatCredits(entry.Cost);
                    // The tooltip casts the cost to long, which truncates; a cost of 99.9 reads as
                    // 99 credits. The price row instead uses LocaleAdapter.FormatCredits.
                    _currentTip = entry.DisplayName + "\n" + ((long)entry.Cost) + " credits";
                }
                else
                {
                    priceText.text = prereqLine;
                    _currentTip = entry.DisplayName + "\n" + prereqLine;
                }
            }
            else if (unaffordable)
            {
                // Unaffordable cards keep the muted name but show the price in the same red as the
                // money marker, which is made visible here.
                bg.color = new Color(0.13725491f, 0.13725491f, 0.15686275f, 1f);
                nameText.color = MutedColor;
                priceText.color = new Color(1f, 0.49019608f, 0.49019608f, 1f);
                priceText.text = "$ " + LocaleAdapter.FormatCredits(entry.Cost);
                moneyMarker.SetActive(true);
                outline.enabled = false;
                // The balance is added only when credits were non-negative. With cost 250 and
                // credits 180.6 the tip ends in 250 credits (you have 180).
                if (creditsFloor >= 0L)
                {
                    _currentTip = entry.DisplayName + "\n" + ((long)entry.Cost) + " credits (you have " + creditsFloor + ")";
                }
                else
                {
                    _currentTip = entry.DisplayName + "\n" + ((long)entry.Cost) + " credits";
                }
            }
            else
            {
                // This branch covers every state other than Locked and Unaffordable; only here can
                // selection add the highlight, so a selected locked or unaffordable card shows no
                // outline.
                nameText.color = new Color(0.91764706f, 0.89411765f, 0.80784315f, 1f);
                priceText.color = new Color(0.9411765f, 0.8f, 0.45490196f, 1f);
                priceText.text = "$ " + LocaleAdapter.FormatCredits(entry.Cost);
                moneyMarker.SetActive(false);
                if (isSelected)
                {
                    bg.color = new Color(0.21176471f, 0.30588236f, 0.40784314f, 1f);
                    outline.enabled = true;
                    outline.effectColor = new Color(0.9411765f, 0.6745098f, 0.20392157f, 1f);
                }
                else
                {
                    bg.color = new Color(0.1764706f, 0.21568628f, 0.27450982f, 1f);
                    outline.enabled = false;
                }
                // Unlike the other branches, this tooltip is a single line joined by a middle dot.
                _currentTip = entry.DisplayName + " · " + ((long)entry.Cost) + " credits";
            }
            // Stats are applied last because they may resize the text block that the rows above
            // sit in.
            ApplyStats(entry, locked, available);
        }
        /// <summary>
        /// Formats time and power through HudBuildCardLayout and treats an empty string as no
        /// value.
        /// </summary>
        private void ApplyStats(IHudBuildEntry entry, bool locked, bool available)
        {
            string timeText = HudBuildCardLayout.FormatTime(entry.BuildTime);
            string powerText = HudBuildCardLayout.FormatPower(entry.Power);
            // Stats show only when the card is not locked, the card height leaves room for the
            // row, and at least one of the two values is non-empty.
            bool show = !locked && HudBuildCardLayout.StatsRowFits(_height) && (timeText.Length > 0 || powerText.Length > 0);
            SetStatsVisible(show);
            if (!show)
            {
                return;
            }
            // Unaffordable cards show stats in the muted colour.
            Color stat = available ? SecondaryTextColor : MutedColor;
            bool hasTime = timeText.Length > 0;
            // The icon and label toggle together, so a missing value leaves no orphan icon.
            clockIcon.gameObject.SetActive(hasTime);
            this.timeText.gameObject.SetActive(hasTime);
            this.timeText.text = timeText;
            clockIcon.color = stat;
            this.timeText.color = stat;
            bool hasPower = powerText.Length > 0;
            boltIcon.gameObject.SetActive(hasPower);
            this.powerText.gameObject.SetActive(hasPower);
            if (hasPower)
            {
                // Only a positive power value on an available card turns green; zero or negative
                // power keeps the stat colour.
                Color power = (entry.Power > 0.0 && available) ? PowerGainColor : stat;
                this.powerText.text = powerText;
                this.powerText.color = power;
                boltIcon.color = power;
                float sIcon = HudBuildCardLayout.StatsIconSize(_height);
                // Without a time value, the bolt moves to x 0 and the power label to sIcon + 2,
                // taking the time's slots. With a time value they return to the slots set in
                // Create.
                boltIcon.rectTransform.anchoredPosition = new Vector2(hasTime ? sIcon + 32f : 0f, 0f);
                this.powerText.rectTransform.anchoredPosition = new Vector2(hasTime ? sIcon * 2f + 34f : sIcon + 2f, 0f);
            }
        }
    }
    /// <summary>
    /// Fixed HUD sizes chosen by touch or compact mode, plus conversions of the screen safe area
    /// for menu containers.
    /// </summary>
    public static class HudSidebarLayout
    {
        public const float TabBarHeight = 28f;
        public const float TouchTabBarHeight = 44f;
        public const float HandleSize = 44f;
        public const float HandleHitWidth = 44f;
        public const float HandleHeight = 72f;
        public const float HandleVisualWidth = 28f;
        public const float CollapsedRightReserve = 8f;
        public const float ScrollWheelStep = 48f;
        public static float TabBarHeightFor(bool touch) => touch ? TouchTabBarHeight : TabBarHeight;
        public static float SidebarWidth(bool compact) => compact ? 160f : 250f;
        public static float RowHeight(bool touch) => touch ? 44f : 26f;
        public static float CardHeight(bool compact) => compact ? 56f : 64f;
        public static float QueueRowHeight(bool touch) => touch ? 48f : 34f;
        /// <summary>
        /// Touch always counts as compact. Otherwise, a safe width of 960 is compact, giving a
        /// 160-wide sidebar and 56-high cards, while 1280 is not, giving 250 and 64.
        /// </summary>
        public static bool IsCompact(bool touch, float safeWidthInCanvasUnits) =>
            touch || safeWidthInCanvasUnits < 1000f;
        /// <summary>
        /// Converts Screen.safeArea from pixels to canvas units by dividing by the canvas scale
        /// factor, so a 2000-pixel width at scale 2 becomes 1000. A missing canvas or a
        /// non-positive, NaN or infinite scale uses 1.
        /// </summary>
        public static Rect SafeAreaInCanvasUnits(Canvas canvas)
        {
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                scale = 1f;
            }
            Rect sa = Screen.safeArea;
            return new Rect(sa.x / scale, sa.y / scale, sa.width / scale, sa.height / scale);
        }
        /// <summary>
        /// Centres a rectangle in the safe area, capped at 1360 by 900, inside a margin. The margin
        /// is 3.5% of the shorter side clamped to 8–48, then capped at 10% of that side. For
        /// 1920×1080 the margin is 37.8 and the result is 1360×900. For 200×100 the margin is 8 and
        /// the result is 184×84. Negative sizes count as zero.
        /// </summary>
        public static Rect MenuBounds(Rect safeArea)
        {
            float safeWidth = Mathf.Max(0f, safeArea.width);
            float safeHeight = Mathf.Max(0f, safeArea.height);
            float margin = Mathf.Min(Mathf.Clamp(Mathf.Min(safeWidth, safeHeight) * 0.035f, 8f, 48f), Mathf.Min(safeWidth, safeHeight) * 0.1f);
            float width = Mathf.Min(1360f, Mathf.Max(0f, safeWidth - 2f * margin));
            float height = Mathf.Min(900f, Mathf.Max(0f, safeHeight - 2f * margin));
            return new Rect(safeArea.center.x - width * 0.5f, safeArea.center.y - height * 0.5f, width, height);
        }
        /// <summary>
        /// Anchors container to the safe area, then shrinks it to MenuBounds by offsets relative to
        /// the safe area. safeArea must be in the same units as the container's offsets.
        /// </summary>
        public static void ApplyMenuShell(RectTransform container, Rect safeArea)
        {
            if (container == null)
            {
                return;
            }
            // ApplySafeArea zeroes the offsets, so it has to run before they are set below.
            ApplySafeArea(container);
            Rect bounds = MenuBounds(safeArea);
            // For a 1920×1080 safe area at the origin, the bounds start at (280, 90), giving
            // offsetMin (280, 90) and offsetMax (-280, -90).
            container.offsetMin = bounds.min - safeArea.min;
            container.offsetMax = bounds.max - safeArea.max;
        }
        /// <summary>
        /// Sets the anchors to the safe area as fractions of the screen, clamped to 0–1, with zero
        /// offsets. A safe area starting at pixel 88 on a 2436-wide screen gives an anchor x of
        /// about 0.036.
        /// </summary>
        public static void ApplySafeArea(RectTransform container)
        {
            if (container == null)
            {
                return;
            }
            float width = Screen.width;
            float height = Screen.height;
            // When the screen size is zero or negative, the container simply fills its parent
            // instead of dividing by zero.
            if (width <= 0f || height <= 0f)
            {
                container.anchorMin = Vector2.zero;
                container.anchorMax = Vector2.one;
                container.offsetMin = Vector2.zero;
                container.offsetMax = Vector2.zero;
                return;
            }
            Rect sa = Screen.safeArea;
            Vector2 amin = new Vector2(Mathf.Clamp01(sa.xMin / width), Mathf.Clamp01(sa.yMin / height));
            Vector2 amax = new Vector2(Mathf.Clamp01(sa.xMax / width), Mathf.Clamp01(sa.yMax / height));
            container.anchorMin = amin;
            container.anchorMax = amax;
            container.offsetMin = Vector2.zero;
            container.offsetMax = Vector2.zero;
        }
    }
}
