// Plain stand-in for Jotunn's configs (pieces, requirements, piece tables and categories), written from Hearthfolk's calls.
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}
