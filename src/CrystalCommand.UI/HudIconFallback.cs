using System;
using System.Text;
using CrystalCommand.Definitions;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Short text shown in a card's icon box while no sprite resolves: the initials of a
    /// several-word name ("Light Tank" -> "LT"), else the name's first three letters ("Barracks" -> "BAR").
    /// </summary>
    public static class HudIconFallback
    {
        private const int MaxLetters = 3;

        public static string Unit(string unitId)
        {
            return Abbreviate(UnitDefinitions.TryGet(unitId, out UnitDefinition def) ? def.DisplayName : unitId);
        }

        public static string Building(string buildingId)
        {
            return Abbreviate(BuildingDefinitions.TryGet(buildingId, out BuildingDefinition def) ? def.DisplayName : buildingId);
        }

        private static string Abbreviate(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "?";
            }
            string[] words = name.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "?";
            }
            if (words.Length == 1)
            {
                string word = words[0];
                return word.Substring(0, Math.Min(MaxLetters, word.Length)).ToUpperInvariant();
            }
            var initials = new StringBuilder(MaxLetters);
            for (int i = 0; i < words.Length && initials.Length < MaxLetters; i++)
            {
                initials.Append(char.ToUpperInvariant(words[i][0]));
            }
            return initials.ToString();
        }
    }
}
