/*
 * Names the supply truck and decoy definition ids and tests an id against them. The comparison is
 * ordinal and case-sensitive, so "supplytruck" or null gives false.
 */
using System;

namespace CrystalCommand.Core
{
    /// <summary>Supply trucks and the decoys they carry.</summary>
    public static class SupplyConfig
    {
        public const string TruckId = "SupplyTruck";
        public const string DecoyId = "Decoy";

        public static bool IsTruck(string definitionId) => string.Equals(definitionId, TruckId, StringComparison.Ordinal);

        public static bool IsDecoy(string definitionId) => string.Equals(definitionId, DecoyId, StringComparison.Ordinal);
    }
}
