using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CrystalCommand.Core
{
    /// <summary>The local player's selection: several units, or one building.</summary>
    public sealed class SelectionState
    {
        private static readonly ReadOnlyCollection<EntityKey> None = new ReadOnlyCollection<EntityKey>(new EntityKey[0]);

        public ReadOnlyCollection<EntityKey> SelectedUnits { get; private set; } = None;

        public EntityKey? SelectedBuilding { get; private set; }

        /// <summary>Selects these units; a unit selection drops the building.</summary>
        public void SelectUnits(IEnumerable<EntityKey> units)
        {
            SelectedUnits = new ReadOnlyCollection<EntityKey>(new List<EntityKey>(units ?? None));
            SelectedBuilding = null;
        }

        /// <summary>Selects one building and drops the units.</summary>
        public void SelectBuilding(EntityKey building)
        {
            SelectedUnits = None;
            SelectedBuilding = building;
        }

        public void Clear()
        {
            SelectedUnits = None;
            SelectedBuilding = null;
        }
    }
}
