namespace CrystalCommand.Core
{
    /// <summary>Numeric guards shared by the game and its UI.</summary>
    public static class CoreLimits
    {
        /// <summary>True for a number that is neither NaN nor infinite.</summary>
        public static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
