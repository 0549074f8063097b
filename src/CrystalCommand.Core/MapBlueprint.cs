/*
 * Holds a map's static layout as settable data classes. BlueTiberium.Select derives from it the
 * grid cells covered by blue crystal fields. For each field, Select converts the world bounding
 * box of its radius to cell ranges and yields the cells whose centres lie within FieldRadius. Cell
 * indexes are row-major: row z times GridWidth plus column x. Each cell is yielded once, even
 * where fields overlap.
 */
using System;
using System.Collections.Generic;

namespace CrystalCommand.Core
{
    /// <summary>The static layout of a match map.</summary>
    public sealed class MapBlueprint
    {
        public string BlueprintHash { get; set; }
        /// <summary>Biome name ("temperate", "desert", "arctic").</summary>
        public string Biome { get; set; }
        public double MapWidth { get; set; }
        public double MapHeight { get; set; }
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }
        public IReadOnlyList<BaseSite> BaseSites { get; set; }
        public IReadOnlyList<ObstacleGeometry> Obstacles { get; set; }
        /// <summary>Centres of the blue crystal fields.</summary>
        public IReadOnlyList<WorldPosition> BlueFields { get; set; }
    }

    /// <summary>A start position with its paved apron.</summary>
    public sealed class BaseSite
    {
        public WorldPosition Position { get; set; }
        public double ApronSize { get; set; }
    }

    /// <summary>An axis-aligned obstacle rectangle.</summary>
    public sealed class ObstacleGeometry
    {
        public ObstacleKind Kind { get; set; }
        public double CenterX { get; set; }
        public double CenterZ { get; set; }
        public double SizeX { get; set; }
        public double SizeZ { get; set; }
        public bool BlocksNavigation { get; set; }
    }

    /// <summary>Blue crystal: the richer resource growing in the blueprint's blue fields.</summary>
    public static class BlueTiberium
    {
        /// <summary>Radius of one blue field in world units.</summary>
        public const double FieldRadius = 24.0;

        /// <summary>Grid cells (row * GridWidth + column) whose centre lies inside a blue field.</summary>
        public static IEnumerable<int> Select(MapBlueprint blueprint)
        {
            // Nothing is yielded for a missing blueprint or field list, a non-positive grid, or a
            // non-positive map size. !(x > 0) also rejects a NaN size, which a <= 0 test would let
            // through.
            if (blueprint == null || blueprint.BlueFields == null || blueprint.GridWidth <= 0 || blueprint.GridHeight <= 0
                || !(blueprint.MapWidth > 0) || !(blueprint.MapHeight > 0))
                yield break;
            double cellX = blueprint.MapWidth / blueprint.GridWidth;
            double cellZ = blueprint.MapHeight / blueprint.GridHeight;
            var seen = new HashSet<int>();
            foreach (WorldPosition field in blueprint.BlueFields)
            {
                // Fields with a NaN or infinite centre are skipped.
                if (!field.IsFinite) continue;
                // For a 256-wide map on a 64-cell grid, cellX is 4. A field at X 100 spans columns
                // floor(76/4)=19 to floor(124/4)=31, clamped to the grid.
                int minX = Math.Max(0, (int)Math.Floor((field.X - FieldRadius) / cellX));
                int maxX = Math.Min(blueprint.GridWidth - 1, (int)Math.Floor((field.X + FieldRadius) / cellX));
                int minZ = Math.Max(0, (int)Math.Floor((field.Z - FieldRadius) / cellZ));
                int maxZ = Math.Min(blueprint.GridHeight - 1, (int)Math.Floor((field.Z + FieldRadius) / cellZ));
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Distance is measured from the cell centre. Column 19's centre is at 78,
                        // so dx is -22.
                        double dx = (x + 0.5) * cellX - field.X;
                        double dz = (z + 0.5) * cellZ - field.Z;
                        int cell = z * blueprint.GridWidth + x;
                        // seen.Add fails for a cell already yielded by an earlier field. The
                        // method is lazy, so each enumeration reruns the whole scan.
                        if (dx * dx + dz * dz <= FieldRadius * FieldRadius && seen.Add(cell))
                            yield return cell;
                    }
                }
            }
        }
    }
}
