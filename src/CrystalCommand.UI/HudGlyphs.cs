/*
 * Draws cross and check icons from thin rotated Image bars inside a square container centred on
 * the parent. Bar endpoints are given as fractions of the square (0 to 1, origin at the
 * bottom-left), and Bar turns them into offsets from the centre. It then sizes, places and rotates
 * one Image per bar. SetColor recolors an existing glyph.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>
    /// 텍스트/이모지 대신 두 개의 막대 이미지로 그리는 십자표/체크표 아이콘.
    /// </summary>
    public static class HudGlyphs
    {
        public static RectTransform Cross(Transform parent, float size, float thickness, Color color)
        {
            RectTransform root = Container(parent, "Cross", size);
            // The two diagonals, inset 18% from each edge.
            Bar(root, new Vector2(0.18f, 0.18f), new Vector2(0.82f, 0.82f), size, thickness, color);
            Bar(root, new Vector2(0.18f, 0.82f), new Vector2(0.82f, 0.18f), size, thickness, color);
            return root;
        }

        public static RectTransform Check(Transform parent, float size, float thickness, Color color)
        {
            RectTransform root = Container(parent, "Check", size);
            // A short stroke down to the bottom, then a long stroke up to the right; their ends
            // overlap near (0.36 to 0.40, 0.20) so the joint shows no gap.
            Bar(root, new Vector2(0.12f, 0.50f), new Vector2(0.40f, 0.20f), size, thickness, color);
            Bar(root, new Vector2(0.36f, 0.20f), new Vector2(0.90f, 0.80f), size, thickness, color);
            return root;
        }

        public static void SetColor(RectTransform glyph, Color color)
        {
            if (glyph == null) return;
            // Includes inactive children, so hidden bars are recolored too.
            Image[] imgs = glyph.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++) imgs[i].color = color;
        }

        private static RectTransform Container(Transform parent, string name, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            // The container is centred on the parent at the requested size.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = Vector2.zero;
            return rect;
        }

        private static void Bar(RectTransform root, Vector2 from, Vector2 to, float size,
                                float thickness, Color color)
        {
            GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(root, false);
            RectTransform rect = (RectTransform)bar.transform;
            // Turns fractions into offsets from the centre; with size 20, (0.18, 0.18) becomes
            // (-6.4, -6.4) and (0.82, 0.82) becomes (6.4, 6.4).
            Vector2 fromPos = (from - new Vector2(0.5f, 0.5f)) * size;
            Vector2 toPos = (to - new Vector2(0.5f, 0.5f)) * size;
            Vector2 delta = toPos - fromPos;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The length is the endpoint distance plus half the thickness so ends overlap at
            // joints; in the example, about 18.1 plus half the thickness.
            rect.sizeDelta = new Vector2(delta.magnitude + thickness * 0.5f, thickness);
            rect.anchoredPosition = (fromPos + toPos) * 0.5f;
            // Rotates the bar onto the line between its endpoints; the example delta (12.8, 12.8)
            // gives 45 degrees.
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            Image img = bar.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }
    }
}
