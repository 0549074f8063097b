// Stand-in for the Unity engine (the player loop and the input the engine delivers): the host's side, used by the
// example program and the tests in place of Unity's player.
//
// API (static class UnityEngine.EngineHost):
//   void SetScreen(int width, int height, Rect? safeArea = null)   screen size in pixels (and safe area; default: whole screen)
//   void Step(int frames = 1, float deltaTime = 1/60f)              run frames: Start, Update, LateUpdate, OnGUI, deferred destroys
//   GameObject Find(string path)                                     "Root/Child/Leaf" from a root object, or a unique name
//                                                                    among active objects; throws when none or ambiguous
//   bool Click(string path)                                          a Button (onClick if active and interactable) or the
//                                                                    pointer handlers (down, up, click; EventTrigger entries)
//                                                                    of the object or its nearest parent holding one
//   void Type(string path, string text)                              InputField: sets text (onValueChanged), then onEndEdit
//   void MovePointer(float x, float y)                               Input.mousePosition (origin bottom left); enter/exit and
//                                                                    drag events to what lies under it
//   void PressPointer(int button = 0) / ReleasePointer(int button = 0)  mouse button down/up at the pointer: pointer down,
//                                                                    up and click events to the raycast target under it
//   string PrintTree()                                               active objects indented by depth: name, a Text's
//                                                                    "text", [button] / [button, disabled], [input "..."],
//                                                                    [slider v]; inactive objects are skipped
//   IReadOnlyList<string> OpenedUrls                                 URLs given to Application.OpenURL
//   void Reset()                                                     destroys every object; clears prefs, time, URLs, pointer
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Test host in place of Unity's player. Unlike a real Unity pointer, Click skips raycasting
    /// and reaches its target even when something else lies above it.
    /// </summary>
    public static class EngineHost
    {
        private static GameObject pressed;
        private static GameObject hovered;
        private static Vector2 pressPosition;

        public static IReadOnlyList<string> OpenedUrls => Application.openedUrls;

        public static void SetScreen(int width, int height, Rect? safeArea = null)
        {
            Screen.width = width;
            Screen.height = height;
            Screen.safeAreaOverride = safeArea;
        }

        public static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                // Both deltaTime and time advance unscaled here, whereas in Unity they follow
                // Time.timeScale.
                Time.unscaledDeltaTime = Time.deltaTime = deltaTime;
                Time.unscaledTime += deltaTime;
                Time.time += deltaTime;
                Engine.Frame();
                Array.Clear(Input.down, 0, Input.down.Length);
                Array.Clear(Input.up, 0, Input.up.Length);
            }
        }

        public static GameObject Find(string path)
        {
            string[] parts = path.Split('/');
            foreach (GameObject go in Engine.Objects)
            {
                if (go.transform.parent != null || !go.activeSelf || go.name != parts[0]) continue;
                Transform t = parts.Length == 1 ? go.transform : go.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            var matches = new List<GameObject>();
            foreach (GameObject go in Engine.Objects)
                if (go.name == path && go.activeInHierarchy) matches.Add(go);
            if (matches.Count == 1) return matches[0];
            throw new ArgumentException(matches.Count == 0 ? "No active object at '" + path + "'." : "More than one active object is named '" + path + "'.");
        }

        public static bool Click(string path)
        {
            GameObject go = Find(path);
            Rect r = go.transform is RectTransform rt ? rt.ScreenRect() : new Rect();
            Input.mousePosition = r.center;
            Button button = go.GetComponent<Button>();
            // An enabled Button gets only OnPointerClick, with no pointer down or up, unlike a
            // real click in Unity.
            if (button != null && button.enabled)
            {
                if (!button.IsActive() || !button.IsInteractable()) return false;
                button.OnPointerClick(Pointer(r.center, 0));
                return true;
            }
            GameObject down = Press(go, r.center, 0);
            return Release(down ?? go, go, r.center, 0);
        }

        public static void Type(string path, string text)
        {
            InputField field = Find(path).GetComponent<InputField>()
                ?? throw new ArgumentException("'" + path + "' holds no InputField.");
            if (!field.IsActive() || !field.IsInteractable() || field.readOnly) return;
            field.ActivateInputField();
            field.text = text;
            field.DeactivateInputField();
        }

        public static void MovePointer(float x, float y)
        {
            var pos = new Vector2(x, y);
            Input.mousePosition = pos;
            GameObject hit = HitAt(pos);
            if (hit != hovered)
            {
                if (hovered) Send<IPointerExitHandler>(hovered, h => h.OnPointerExit(Pointer(pos, 0)), true);
                hovered = hit;
                if (hit) Send<IPointerEnterHandler>(hit, h => h.OnPointerEnter(Pointer(pos, 0)), true);
            }
            // Every move while pressed sends OnDrag, with no begin-drag event and no drag
            // threshold, unlike Unity's input module.
            if (pressed)
            {
                PointerEventData e = Pointer(pos, 0);
                e.pressPosition = pressPosition;
                e.dragging = true;
                Send<IDragHandler>(pressed, h => h.OnDrag(e), false);
            }
        }

        public static void PressPointer(int button = 0)
        {
            Input.buttons[button] = true;
            Input.down[button] = true;
            Vector2 pos = Input.mousePosition;
            GameObject hit = HitAt(pos);
            pressed = hit != null ? Press(hit, pos, button) ?? hit : null;
        }

        public static void ReleasePointer(int button = 0)
        {
            Input.buttons[button] = false;
            Input.up[button] = true;
            Vector2 pos = Input.mousePosition;
            if (pressed) Release(pressed, HitAt(pos), pos, button);
            pressed = null;
        }

        public static string PrintTree()
        {
            var sb = new StringBuilder();
            foreach (GameObject go in Engine.Objects.ToArray())
                if (go.transform.parent == null) Print(go, 0, sb);
            return sb.ToString();
        }

        public static void Reset()
        {
            foreach (GameObject go in Engine.Objects.ToArray())
                if (go && go.transform.parent == null) Engine.DestroyNow(go);
            Engine.FlushDestroys();
            PlayerPrefs.values.Clear();
            Application.openedUrls.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Input.mousePosition = Vector3.zero;
            Array.Clear(Input.buttons, 0, Input.buttons.Length);
            pressed = hovered = null;
        }

        /// <summary>The topmost active raycast target under a screen point: highest canvas sorting order, then last drawn.</summary>
        internal static GameObject HitAt(Vector2 point)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach (GameObject root in Engine.Objects)
                if (root.transform.parent == null && root.activeInHierarchy)
                    Hit(root.transform, point, 0, false, ref best, ref bestOrder);
            return best;
        }

        private static void Hit(Transform t, Vector2 point, int sorting, bool inCanvas, ref GameObject best, ref int bestOrder)
        {
            if (!t.gameObject.activeSelf) return;
            Canvas canvas = t.GetComponent<Canvas>();
            inCanvas |= canvas != null;
            if (canvas != null && canvas.enabled && canvas.isRootCanvas) sorting = canvas.sortingOrder;
            Graphic graphic = t.GetComponent<Graphic>();
            if (inCanvas && graphic != null && graphic.enabled && graphic.raycastTarget && t is RectTransform rt
                && rt.ScreenRect().Contains(point) && sorting >= bestOrder)
            {
                best = t.gameObject;
                bestOrder = sorting;
            }
            foreach (Transform c in t.children) Hit(c, point, sorting, inCanvas, ref best, ref bestOrder);
        }

        private static PointerEventData Pointer(Vector2 position, int button) => new PointerEventData(EventSystem.current)
        {
            position = position,
            pressPosition = position,
            button = (PointerEventData.InputButton)button,
        };

        /// <summary>Pointer down to the object or its nearest parent handling it; returns the object that took it.</summary>
        private static GameObject Press(GameObject target, Vector2 pos, int button)
        {
            pressPosition = pos;
            PointerEventData e = Pointer(pos, button);
            return Send<IPointerDownHandler>(target, h => h.OnPointerDown(e), true);
        }

        private static bool Release(GameObject pressedObject, GameObject over, Vector2 pos, int button)
        {
            PointerEventData e = Pointer(pos, button);
            e.pressPosition = pressPosition;
            GameObject up = Send<IPointerUpHandler>(pressedObject, h => h.OnPointerUp(e), true);
            GameObject clickTarget = Handler<IPointerClickHandler>(pressedObject);
            if (clickTarget != null && over != null && Handler<IPointerClickHandler>(over) == clickTarget)
                Send<IPointerClickHandler>(clickTarget, h => h.OnPointerClick(e), false);
            return up != null || clickTarget != null;
        }

        private static GameObject Handler<T>(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
                foreach (Component c in t.gameObject.components)
                    if (c is T && c is Behaviour b && b.isActiveAndEnabled) return t.gameObject;
            return null;
        }

        private static GameObject Send<T>(GameObject go, Action<T> call, bool bubble)
        {
            GameObject target = bubble ? Handler<T>(go) : go;
            if (target == null) return null;
            foreach (Component c in target.components.ToArray())
                if (c is T h && c is Behaviour b && b.isActiveAndEnabled)
                {
                    try { call(h); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            return target;
        }

        private static void Print(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeSelf) return;
            sb.Append(' ', depth * 2).Append(go.name);
            Text text = go.GetComponent<Text>();
            if (text != null && text.enabled) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            Button button = go.GetComponent<Button>();
            if (button != null && button.enabled) sb.Append(button.IsInteractable() ? " [button]" : " [button, disabled]");
            InputField input = go.GetComponent<InputField>();
            if (input != null && input.enabled) sb.Append(" [input \"").Append(input.text).Append("\"]");
            Slider slider = go.GetComponent<Slider>();
            if (slider != null && slider.enabled) sb.Append(" [slider ").Append(slider.value.ToString("0.##", CultureInfo.InvariantCulture)).Append(']');
            sb.Append('\n');
            foreach (Transform c in go.transform.children.ToArray()) Print(c.gameObject, depth + 1, sb);
        }
    }
}
