/*
 * Holds the recipe's build costs as a fixed table of five read-only pairs, each an item name with
 * its required amount.
 */
namespace CoreGyro;

internal struct BuildCost
{
    internal readonly string Item;
    internal readonly int Amount;
    internal BuildCost(string item, int amount) { Item = item; Amount = amount; }
}

internal static class RecipeSpec
{
    internal static readonly BuildCost[] Items =
    {
        new("RoundLog", 20), new("Copper", 15), new("BronzeNails", 20),
        new("DeerHide", 10), new("SurtlingCore", 5),
    };
}
