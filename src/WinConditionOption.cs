/*
 * Pairs a win condition with a numeric target and formats it for display.
 */
using System.Xml.Serialization;
using SquareHeroes;
using System.Resources;

namespace SquareHeroes
{
    public struct WinConditionOption
    {
        public WinCondition Condition;
        public int Value;
        public bool IsDefault;

        public string GetTranslatedValue(ResourceManager resources)
        {
            // TeamLives borrows the Lives label. Value == 1 requests the singular form, so 3 team
            // lives prints "3" followed by Lives' plural label.
            var targetCondition =
                (Condition == WinCondition.TeamLives
                    ? WinCondition.Lives
                    : Condition);
            return string.Format("{0} {1}",
                Value,
                targetCondition.GetTranslatedValue(resources, Value == 1));
        }
    }
}
