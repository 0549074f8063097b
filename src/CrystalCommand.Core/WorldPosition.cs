namespace CrystalCommand.Core
{
    /// <summary>A point on the battlefield; X and Z span the ground plane, Y is height.</summary>
    public readonly struct WorldPosition
    {
        public WorldPosition(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>True when no coordinate is NaN or infinite.</summary>
        public bool IsFinite => CoreLimits.Finite(X) && CoreLimits.Finite(Y) && CoreLimits.Finite(Z);
    }
}
