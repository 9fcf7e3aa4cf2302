/*
 * Each test starts a single-player game with Session.Start, sometimes after writing a baits.yaml
 * text first, then drives it with text commands through Game.Execute and checks the replies and
 * the captured console log. Hits runs a "bite" command and takes the number before the slash in
 * its reply. Edit rewrites the cfg or yaml on disk while the game keeps running, and Until plays
 * frames until the change shows, so edits only take effect between frames.
 */
using System.IO;
using System.Linq;
using FishermansFixes;
using UnityEngine;
using Xunit;

/// <summary>Jobs 1 to 8, in a single-player game.</summary>
public class GameTests : Session
{
    [Fact]
    public void LoadsBindsItsSettingsAndWritesTheGamesBaitRules()
    {
        Start();
        Assert.Contains("[Info:FishermansFixes] FishermansFixes 1.0.0 loaded.", Log);
        // The default cfg is expected to hold seven "key = value" lines, and the written
        // baits.yaml to define nine baits.
        Assert.Equal(7, File.ReadAllLines(CfgPath).Count(line => line.Contains(" = ")));
        Assert.Equal(9, BaitCatalog.Parse(File.ReadAllText(YamlPath)).Baits.Count);
    }

    [Fact]
    public void BaitsYamlDecidesWhichFishBite()
    {
        // Three cases in one file: a listed fish replaces FishingBait's fish, an empty list leaves
        // the swamp bait with no bite, and a bait with only basics keeps its game fish.
        // FishingBaitOcean is not mentioned, so it keeps its game fish as well.
        Start("FishingBait:\n  fish:\n    - Fish5\nFishingBaitSwamp:\n  fish: []\nFishingBaitPlains:\n  basics:\n    - levelUnlock: 0\n");
        Assert.True(Hits("FishingBait", "Fish5") > 0);
        Assert.Equal(0, Hits("FishingBait", "Fish1"));
        Assert.Equal(0, Hits("FishingBaitSwamp", "Fish6"));
        Assert.True(Hits("FishingBaitOcean", "Fish3") > 0);
        Assert.True(Hits("FishingBaitPlains", "Fish7") > 0);
    }

    [Fact]
    public void LowerTierProgressionAddsTheFishOfLowerBiomes()
    {
        Start();
        Assert.True(Hits("FishingBaitForest", "Fish1") > 0);
        // Progression only adds fish from lower biomes, so the first bait never gets Fish5.
        Assert.Equal(0, Hits("FishingBait", "Fish5"));
        Edit(CfgPath, "Lower Tier Progression = true", "Lower Tier Progression = false");
        // With progression off, the forest bait loses Fish1 but keeps Fish5.
        Until(() => Hits("FishingBaitForest", "Fish1") == 0);
        Assert.True(Hits("FishingBaitForest", "Fish5") > 0);
    }

    [Fact]
    public void LockedBaitWaitsForTheFishingLevel()
    {
        // Only the forest bait is locked, at Fishing level 20.
        Start("FishingBaitForest:\n  basics:\n    - levelUnlock: 20\n");
        Assert.Equal("equip FishingBaitForest: False", Game.Execute("equip FishingBaitForest"));
        Assert.Contains("[Center] Requires Fishing level 20 to use this bait.", Log);
        // Casting with a locked bait falls back to plain FishingBait rather than failing.
        Assert.Equal("cast: True, bait in use: FishingBait", Game.Execute("cast"));
        Game.Execute("level 20");
        Assert.Equal("equip FishingBaitForest: True", Game.Execute("equip FishingBaitForest"));
        Assert.Equal("cast: True, bait in use: FishingBaitForest", Game.Execute("cast"));
        // Dropping the level again makes the already-equipped forest bait fall back as well.
        Game.Execute("level 0");
        Assert.Equal("cast: True, bait in use: FishingBait", Game.Execute("cast"));
        // This leaves only the rod and the locked bait, so there is no bait to fall back on, and
        // both equipping and casting fail.
        Game.Player.GetInventory().GetAllItems().RemoveAll(item => item.m_dropPrefab.name != "FishingRod" && item.m_dropPrefab.name != "FishingBaitForest");
        Assert.Equal("equip FishingBaitForest: False", Game.Execute("equip FishingBaitForest"));
        Assert.StartsWith("cast: False", Game.Execute("cast"));
    }

    [Fact]
    public void BaitRecipesReplaceOrAddTheGamesRecipes()
    {
        // An unquoted recipe and a quoted recipe both replace the game's recipe. An empty quoted
        // recipe keeps the game's recipe, as the swamp line below shows.
        Start("FishingBait:\n  basics:\n    - recipe: Wood[2],Resin[1]\nFishingBaitForest:\n  basics:\n    - recipe: \"Stone[3]\"\nFishingBaitSwamp:\n  basics:\n    - recipe: \"\"\n");
        string recipes = Game.Execute("recipes");
        Assert.Contains("FishingBait x20 at piece_workbench level 1: Wood[2],Resin[1]", recipes);
        Assert.Contains("FishingBaitForest x20 at piece_artisanstation level 1: Stone[3]", recipes);
        // Replacing the forest recipe drops all of the game's ingredients, including its trophy.
        Assert.DoesNotContain("TrophyGreydwarf", recipes);
        Assert.Contains("FishingBaitSwamp x20 at piece_artisanstation level 1: FishingBait[20],TrophyDraugr[1]", recipes);
    }

    [Fact]
    public void UnknownIngredientKeepsTheGamesRecipes()
    {
        // An ingredient that names no known prefab is logged, and that bait keeps the game's
        // recipe instead of failing the whole file.
        Start("FishingBaitForest:\n  basics:\n    - recipe: Unobtainium[1]\n");
        Assert.Contains("Unknown material prefab 'Unobtainium'.", Log);
        Assert.Contains("FishingBaitForest x20 at piece_artisanstation level 1: FishingBait[20],TrophyGreydwarf[1]", Game.Execute("recipes"));
    }

    [Fact]
    public void FishingRodRecipeFollowsTheSettingAndKeepsTheLastValid()
    {
        Start();
        Assert.Contains("FishingRod x1 at piece_workbench level 2: Wood[20],Resin[5]", Game.Execute("recipes"));
        Edit(CfgPath, "Wood[20],Resin[5]", "Stone[7]");
        Until(() => Game.Execute("recipes").Contains("FishingRod x1 at piece_workbench level 2: Stone[7]"));
        // "Stone[x]" has no whole-number amount. The error is logged and the recipe stays
        // Stone[7].
        Edit(CfgPath, "Stone[7]", "Stone[x]");
        Until(() => Log.Contains("Settings were not applied; keeping the last valid ones: Invalid material 'Stone[x]'."));
        Assert.Contains("FishingRod x1 at piece_workbench level 2: Stone[7]", Game.Execute("recipes"));
    }

    [Fact]
    public void TreasureIsRemovedFromTheGamesOwnFishOnly()
    {
        Start();
        // The new prefab's name does not match the game's fish names, so its AmberPearl extra drop
        // must survive while Fish1's treasure is stripped.
        GameObject other = new GameObject("FishOfAnotherMod");
        other.AddComponent<ItemDrop>().m_itemData.m_dropPrefab = other;
        other.AddComponent<Fish>().m_extraDrops.m_drops.Add(Game.Database.GetItemPrefab("AmberPearl"));
        Game.Database.m_items.Add(other);
        Assert.Equal("catch Fish1: Fish1", Game.Execute("catch Fish1"));
        Assert.Equal("catch FishOfAnotherMod: FishOfAnotherMod, AmberPearl", Game.Execute("catch FishOfAnotherMod"));
    }

    [Fact]
    public void EditsApplyWhileTheGameRunsAndSwitchingOffRestoresTheGame()
    {
        Start("FishingBait:\n  basics:\n    - recipe: Wood[2]\n  fish:\n    - Fish2\n");
        Assert.Equal(0, Hits("FishingBait", "Fish1"));
        Edit(YamlPath, "Fish2", "Fish1");
        Until(() => Hits("FishingBait", "Fish1") > 0);
        // Appending "broken: [" makes the fourth line of this yaml invalid, so the log names
        // baits.yaml:4. FishingBait keeps the Fish1-only definition, and Fish2 still gets no
        // bites.
        Edit(YamlPath, "Wood[2]", "Wood[2]\nbroken: [");
        Until(() => Log.Contains("baits.yaml was not applied; keeping the last valid definitions: baits.yaml:4:"));
        Assert.Equal(0, Hits("FishingBait", "Fish2"));
        // Turning the bait setting off brings back the game's fish and removes the FishingBait x20
        // recipe line.
        Edit(CfgPath, "Bait = true", "Bait = false");
        Until(() => Hits("FishingBait", "Fish2") > 0);
        Assert.DoesNotContain("FishingBait x20", Game.Execute("recipes"));
        Edit(CfgPath, "Remove Treasure = true", "Remove Treasure = false");
        // With Remove Treasure off, Fish1 drops AmberPearl again.
        Until(() => Game.Execute("catch Fish1") == "catch Fish1: Fish1, AmberPearl");
    }
}
