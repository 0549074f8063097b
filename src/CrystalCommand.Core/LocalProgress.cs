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

        /// <summary>Seconds a versus match must last to give XP.</summary>
        public const double MinMatchSeconds = 120.0;

        /// <summary>XP a finished versus match gives: 100 for a win, 40 otherwise, plus 2 per full minute up to 30.</summary>
        public static long MatchXp(bool won, double seconds)
        {
            long minutes = double.IsFinite(seconds) ? Math.Min(30L, (long)Math.Floor(Math.Max(0.0, seconds) / 60.0)) : 0L;
            return (won ? 100L : 40L) + 2L * minutes;
        }
    }
}
