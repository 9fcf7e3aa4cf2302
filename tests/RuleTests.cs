/*
 * Checks the parsing rules directly, without starting a game: BaitCatalog.Parse on yaml text,
 * Materials.Parse on recipe strings and TreasureRules.IsVanillaFish on prefab names. Malformed
 * input is expected to throw FormatException with a message that contains a given fragment.
 */
using System;
using FishermansFixes;
using Xunit;

/// <summary>The rules the jobs rest on: baits.yaml, recipes and the game's own fish.</summary>
public class RuleTests
{
    /// <summary>
    /// Each row pairs malformed yaml with a fragment of its error. The first row also shows the
    /// "baits.yaml:LINE:" prefix.
    /// </summary>
    [Theory]
    [InlineData("FishingBait:\n\tfish: []\n", "baits.yaml:2: Use spaces, not tabs.")]
    [InlineData("  fish: []\n", "Start with a bait prefab name.")]
    [InlineData("FishingBait:\n  depth: 3\n", "Unknown field 'depth'.")]
    [InlineData("FishingBait:\n  fish: []\nFishingBait:\n", "Duplicate bait 'FishingBait'.")]
    [InlineData("FishingBait:\n  fish:\n    - Fish1\n    - Fish1\n", "Duplicate fish 'Fish1'.")]
    [InlineData("FishingBait:\n  basics:\n    - levelUnlock: 101\n", "levelUnlock must be a whole number from 0 to 100.")]
    [InlineData("FishingBait:\n  basics:\n    - biome: Moon\n", "Unknown biome 'Moon'.")]
    [InlineData("FishingBait:\n  basics:\n    - recipe: 'Wood[1]\n", "Unclosed quote.")]
    [InlineData("FishingBait:\n  fish:\n      - Fish1\n", "Use 2 spaces for sections and 4 spaces for dashed rows.")]
    public void BaitCatalogRefusesMalformedYaml(string yaml, string error)
    {
        Assert.Contains(error, Assert.Throws<FormatException>(() => BaitCatalog.Parse(yaml)).Message);
    }

    [Fact]
    public void BaitCatalogReadsQuotesCommentsAndBiomes()
    {
        // Covers a leading "---", trailing "#" comments and a single-quoted recipe with the quotes
        // stripped. "Black Forest" maps to tier 1, and an empty fish list still counts as HasFish,
        // unlike an absent list.
        BaitDefinition bait = BaitCatalog.Parse("---\nMyBait: # custom\n  basics:\n    - biome: Black Forest\n    - recipe: 'Wood[1]' # cheap\n  fish: []\n").Baits["MyBait"];
        Assert.Equal(1, bait.Tier);
        Assert.Equal("Wood[1]", bait.Recipe);
        Assert.True(bait.HasFish);
    }

    [Fact]
    public void MaterialsParseAmountsAndRefuseMalformedOnes()
    {
        // A space after the comma is allowed, and each entry becomes an item and an amount.
        var costs = Materials.Parse("Wood[20], Resin[5]");
        Assert.Equal(new[] { "Wood:20", "Resin:5" }, costs.ConvertAll(c => c.Item + ":" + c.Amount));
        // Refused in turn: no brackets, a zero amount, a negative amount, no name, a repeated
        // item, a space inside a name, and empty text.
        foreach (string invalid in new[] { "Wood", "Wood[0]", "Wood[-1]", "[3]", "Wood[1],Wood[2]", "Wo od[1]", "" })
            Assert.Throws<FormatException>(() => Materials.Parse(invalid));
    }

    [Fact]
    public void OnlyTheGamesOwnFishAreVanilla()
    {
        // Only Fish1 to Fish12 without leading zeros, plus the exact name Fish4_cave, count as the
        // game's own fish.
        foreach (string name in new[] { "Fish1", "Fish12", "Fish4_cave" }) Assert.True(TreasureRules.IsVanillaFish(name), name);
        foreach (string name in new[] { "Fish0", "Fish13", "Fish01", "Fishing", "Fish4_caves" }) Assert.False(TreasureRules.IsVanillaFish(name), name);
    }
}
