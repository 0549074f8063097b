using System;

namespace CrystalCommand.Core
{
    /// <summary>The arguments of one unit command: the units, or one target entity, and the ability or stance.</summary>
    public sealed class CommandPayload
    {
        private CommandPayload(long[] unitIds, EntityKey? target, string ability, UnitStance? stance)
        {
            UnitIds = unitIds ?? Array.Empty<long>();
            Target = target;
            Ability = ability;
            Stance = stance;
        }

        public long[] UnitIds { get; }
        public EntityKey? Target { get; }
        /// <summary>Named ability ("DeployMcv", "Reclaim", "LoadDecoy"); null means the units' own ability.</summary>
        public string Ability { get; }
        public UnitStance? Stance { get; }

        public static CommandPayload UnitsAbility(long[] unitIds, string ability) => new CommandPayload(unitIds, null, ability, null);

        public static CommandPayload Entity(EntityKey key) => new CommandPayload(null, key, null, null);

        public static CommandPayload Units(long[] unitIds) => new CommandPayload(unitIds, null, null, null);

        public static CommandPayload UnitsStance(long[] unitIds, UnitStance stance) => new CommandPayload(unitIds, null, null, stance);
    }
}
