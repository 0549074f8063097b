/*
 * Adapts a possibly null PlayerEconomySnapshot to IHudEconomyView: a null snapshot makes
 * IsAvailable false and every number 0, which HudPresenter shows as dashes.
 */
using CrystalCommand.Core;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Facade that translates PlayerEconomySnapshot into IHudEconomyView.
    /// </summary>
    public sealed class SnapshotEconomyView : IHudEconomyView
    {
        private readonly PlayerEconomySnapshot _snapshot;

        public bool IsAvailable => _snapshot != null;

        public double Credits => _snapshot?.Credits ?? 0d;

        public double MaxStorage => _snapshot?.MaxStorage ?? 0d;

        public double EnergyProduced => _snapshot?.EnergyProduced ?? 0d;

        public double EnergyConsumed => _snapshot?.EnergyConsumed ?? 0d;

        public SnapshotEconomyView(PlayerEconomySnapshot snapshot)
        {
            _snapshot = snapshot;
        }
    }
}
