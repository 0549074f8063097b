/*
 * Holds a read-only snapshot of one selected building for a HUD panel. The constructor stores
 * every value as given, with no clamping or checks, and derives only whether the building can be
 * sold.
 */
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>選中建築的面板快照。</summary>
    /// <param name="key">實體身份。</param>
    /// <param name="definitionId">定義 id。</param>
    /// <param name="displayName">顯示名。</param>
    /// <param name="isBuilt">是否已建完。</param>
    /// <param name="isRepairing">是否修復中。</param>
    /// <param name="hitPointFraction">生命值比例（0..1）。</param>
    /// <param name="sellRefund">出售退還量。</param>
    /// <param name="repairCost">修復花費。</param>
    /// <param name="canRepair">是否可修復。</param>
    public sealed class HudSelectedBuildingView
    {
        public HudSelectedBuildingView(EntityKey key, string definitionId, string displayName, bool isBuilt, bool isRepairing, double hitPointFraction, double sellRefund, double repairCost, bool canRepair)
        {
            Key = key;
            DefinitionId = definitionId;
            DisplayName = displayName;
            IsBuilt = isBuilt;
            IsRepairing = isRepairing;
            // The value is stored unclamped, so the 0..1 range in the summary is up to the caller.
            HitPointFraction = hitPointFraction;
            SellRefund = sellRefund;
            RepairCost = repairCost;
            CanRepair = canRepair;
            // The comparison is ordinal, so it is case-sensitive: only the exact id
            // "ConstructionYard" makes CanSell false. A null or empty definitionId compares
            // unequal, so CanSell is true for it.
            CanSell = !string.Equals(definitionId, "ConstructionYard", System.StringComparison.Ordinal);
        }

        public EntityKey Key { get; }
        public string DefinitionId { get; }
        public string DisplayName { get; }
        public bool IsBuilt { get; }
        public bool IsRepairing { get; }
        public double HitPointFraction { get; }
        public double SellRefund { get; }
        public double RepairCost { get; }
        public bool CanRepair { get; }
        /// <summary>建造場（ConstructionYard）不可出售。</summary>
        public bool CanSell { get; }
    }
}
