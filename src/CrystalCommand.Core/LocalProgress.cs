using System;

namespace CrystalCommand.Core
{
    /// <summary>Commander levels 1..100 from total XP: reaching level L takes 50 * L * (L - 1) XP.</summary>
    public static class LocalProgress
    {
        public const int MaxLevel = 100;

        /// <summary>Total XP at which <paramref name="level"/> begins (level 1 begins at 0).</summary>
        public static long XpForLevel(int level)
        {
            if (level <= 1) return 0;
            return 50L * level * (level - 1);
        }

        /// <summary>The level a total XP reaches; negative XP counts as 0.</summary>
        public static int LevelForXp(long xp)
        {
            int level = 1;
            while (level < MaxLevel && XpForLevel(level + 1) <= xp) level++;
            return level;
        }
    }
}
