using CrystalCommand.Core;
using CrystalCommand.Presentation;
using UnityEngine;

namespace CrystalCommand.UI
{
    /// <summary>Relation of a scored unit's owner to the viewer.</summary>
    public enum HudScoreRelation { Own, Friendly, Enemy, Neutral }

    /// <summary>Top-level tabs of the HUD sidebar.</summary>
    public enum HudSidebarTab { Build, Infantry, Vehicles, Air }

    public interface IHudActionIngress
    {
        void RequestPlaceBuilding(string definitionId);
        void RequestProduceUnit(long buildingId, string unitId);
        void RequestCancelProduction(long buildingId, int queueIndex, string unitId);
        void RequestRestartMatch();
    }
}
