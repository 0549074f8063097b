/*
 * Turns left-button mouse input into unit selection while bound to a match and player. Update
 * records the pointer every frame and starts a press only off the UI. It grows a normalized drag
 * box once the pointer has moved DragThreshold pixels. On release it either selects own units
 * whose projected positions lie in the box, or picks one near the pointer using PickRadius. Bind
 * must run before any selection happens; Unbind drops the press and box but keeps the last
 * selection.
 */
using System;
using CrystalCommand.Core;
using UnityEngine;

namespace CrystalCommand.Input
{
    /// <summary>Who the local player is in the bound match.</summary>
    public readonly struct PlayerIdentity
    {
        public PlayerIdentity(long owner, int team)
        {
            Owner = owner;
            Team = team;
        }

        public long Owner { get; }
        public int Team { get; }
    }

    /// <summary>The left-button drag box, in screen pixels.</summary>
    public readonly struct DragBoxState
    {
        public DragBoxState(bool isActive, Rect screenRect)
        {
            IsActive = isActive;
            ScreenRect = screenRect;
        }

        public bool IsActive { get; }
        public Rect ScreenRect { get; }
    }

    /// <summary>Mouse input on desktop: follows the pointer, draws a drag box with the left button and on release
    /// selects the own units inside it (a click without drag selects the own unit under the pointer, or nothing).</summary>
    public sealed class DesktopActions : MonoBehaviour
    {
        /// <summary>Pixels the pointer must move with the button held before a drag box opens.</summary>
        public const float DragThreshold = 6f;

        private IVisibleEntityProvider _entities;
        private IRtsCamera _camera;
        private IUiCapture _uiCapture;
        /// <summary>
        /// Set by a press that began off the UI and cleared on release, Bind or Unbind, so only
        /// such a press can open a box or select.
        /// </summary>
        private bool _pressed;
        private Vector2 _pressPosition;

        public bool IsBound { get; private set; }
        public long BoundMatchUid { get; private set; }
        public PlayerIdentity Identity { get; private set; }
        public SelectionState Selection { get; private set; } = new SelectionState();
        public Vector2 MousePosition { get; private set; }
        public DragBoxState DragBox { get; private set; }

        /// <summary>
        /// Clears any press and box left from the previous binding, so a button held across a
        /// rebind cannot select in the new match. A null selection is replaced with an empty one so
        /// later Clear and SelectUnits calls have a target.
        /// </summary>
        public void Bind(long matchUid, PlayerIdentity identity, SelectionState selection,
                         IVisibleEntityProvider entities, IRtsCamera camera, IUiCapture uiCapture)
        {
            BoundMatchUid = matchUid;
            Identity = identity;
            Selection = selection ?? new SelectionState();
            _entities = entities;
            _camera = camera;
            _uiCapture = uiCapture;
            _pressed = false;
            DragBox = default;
            IsBound = true;
        }

        public void Unbind()
        {
            IsBound = false;
            _pressed = false;
            DragBox = default;
        }

        private void Update()
        {
            Vector3 mouse = UnityEngine.Input.mousePosition;
            MousePosition = new Vector2(mouse.x, mouse.y);
            // The pointer is tracked even when unbound, so MousePosition stays current.
            if (!IsBound) return;

            if (UnityEngine.Input.GetMouseButtonDown(0) && (_uiCapture == null || !_uiCapture.IsPointerOverUi(MousePosition)))
            {
                _pressed = true;
                _pressPosition = MousePosition;
            }
            if (!_pressed) return;

            if (UnityEngine.Input.GetMouseButton(0))
            {
                // Once active, the box stays active even if the pointer returns near the press
                // point. A press at (100,100) held at (104,104) is about 5.66 px away, so no box
                // opens; at (105,104) it is about 6.40 px and the box opens.
                if (DragBox.IsActive || Vector2.Distance(_pressPosition, MousePosition) >= DragThreshold)
                    DragBox = new DragBoxState(true, Box(_pressPosition, MousePosition));
                return;
            }

            _pressed = false;
            if (DragBox.IsActive)
            {
                SelectInside(DragBox.ScreenRect);
                DragBox = default;
            }
            else
            {
                SelectAt(MousePosition);
            }
        }

        /// <summary>
        /// Normalizes two corners given in any order: a press at (200,50) dragged to (120,90) gives
        /// x 120, y 50, width 80, height 40.
        /// </summary>
        private static Rect Box(Vector2 a, Vector2 b)
            => new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(a.x - b.x), Math.Abs(a.y - b.y));

        /// <summary>
        /// A unit counts only if it is alive, of kind Unit, and has a valid key from the bound
        /// match and the local owner. Team is not compared, so allies' units are not selected.
        /// </summary>
        private bool IsOwnUnit(IVisibleEntityView v)
            => v != null && v.IsAlive && v.Kind == EntityKind.Unit && v.Key.IsValid
               && v.Key.MatchUid == BoundMatchUid && v.Owner == Identity.Owner;

        private void SelectInside(Rect box)
        {
            var picked = new System.Collections.Generic.List<EntityKey>();
            if (_entities != null && _camera != null)
            {
                foreach (IVisibleEntityView v in _entities.GetVisibleEntities())
                {
                    if (IsOwnUnit(v) && _camera.TryWorldToScreen(v.Position, out Vector2 p) && box.Contains(p))
                        picked.Add(v.Key);
                }
            }
            // An empty result clears the selection, including when no provider or camera is set.
            if (picked.Count > 0) Selection.SelectUnits(picked);
            else Selection.Clear();
        }

        private void SelectAt(Vector2 point)
        {
            // Unlike the box path, a missing provider or camera leaves the current selection
            // untouched here.
            if (_entities == null || _camera == null) return;
            float dpi = Screen.dpi;
            foreach (IVisibleEntityView v in _entities.GetVisibleEntities())
            {
                if (!IsOwnUnit(v) || !_camera.TryWorldToScreen(v.Position, out Vector2 p)) continue;
                // The first own unit in provider order whose radius covers the point wins, not the
                // nearest one.
                float radius = PickRadius.For(v, _camera, p, dpi);
                if (Vector2.Distance(p, point) <= radius)
                {
                    Selection.SelectUnits(new[] { v.Key });
                    return;
                }
            }
            Selection.Clear();
        }
    }
}
