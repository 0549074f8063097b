using System.Collections.Generic;
using CrystalCommand.Core;
using UnityEngine;

namespace CrystalCommand.Input
{
    /// <summary>An entity as the input layer sees it on screen.</summary>
    public interface IVisibleEntityView
    {
        EntityKey Key { get; }
        long Owner { get; }
        int Team { get; }
        EntityKind Kind { get; }
        string DefinitionId { get; }
        WorldPosition Position { get; }
        bool IsAlive { get; }
    }

    /// <summary>The entities currently visible to the local player.</summary>
    public interface IVisibleEntityProvider
    {
        IEnumerable<IVisibleEntityView> GetVisibleEntities();
    }

    /// <summary>The strategy camera: world and screen points both ways.</summary>
    public interface IRtsCamera
    {
        bool TryWorldToScreen(WorldPosition world, out Vector2 screen);
        bool TryScreenToGround(Vector2 screen, out WorldPosition ground);
    }

    /// <summary>Tells whether a screen point is over the UI, where world input stops.</summary>
    public interface IUiCapture
    {
        bool IsPointerOverUi(Vector2 screenPosition);
    }

    /// <summary>How near the pointer must be to an entity to pick it.</summary>
    public static class PickRadius
    {
        /// <summary>Smallest pick radius, in inches of screen.</summary>
        public const float MinInches = 0.12f;
        public const double UnitRadius = 2.0;
        public const double BuildingRadius = 6.0;
        public const double ResourceRadius = 3.0;

        /// <summary>Screen radius in pixels of the entity drawn at <paramref name="screenPoint"/>: its world
        /// radius as the camera projects it, never less than <see cref="MinInches"/> at this dpi.</summary>
        public static float For(IVisibleEntityView view, IRtsCamera camera, Vector2 screenPoint, float dpi)
        {
            float min = (dpi > 0f ? dpi : 96f) * MinInches;
            if (view == null || camera == null) return min;
            double radius = view.Kind == EntityKind.Building ? BuildingRadius
                : view.Kind == EntityKind.Resource ? ResourceRadius : UnitRadius;
            WorldPosition p = view.Position;
            if (!camera.TryWorldToScreen(new WorldPosition(p.X + radius, p.Y, p.Z), out Vector2 edge)) return min;
            return Mathf.Max(min, Vector2.Distance(screenPoint, edge));
        }
    }
}
