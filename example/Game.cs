// The world that the example plays (shared/HOST.md): the game's items, fish and recipes, the network, the local
// player with the rod equipped and a stack of each bait, and the player's commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

public sealed class Game
{
    // The game's own bait rules, as the default baits.yaml states them.
    private static readonly string[][] NativeBaits =
    {
        new[] { "FishingBait", "Fish1", "Fish2" }, new[] { "FishingBaitForest", "Fish5" }, new[] { "FishingBaitSwamp", "Fish6" },
        new[] { "FishingBaitOcean", "Fish3", "Fish8" }, new[] { "FishingBaitCave", "Fish4", "Fish4_cave" },
        new[] { "FishingBaitPlains", "Fish7" }, new[] { "FishingBaitMistlands", "Fish9", "Fish12" },
        new[] { "FishingBaitAshlands", "Fish11" }, new[] { "FishingBaitDeepNorth", "Fish10" },
    };
    /// <summary>
    /// The rod and every bait share this ammo type, which is what lets FindAmmo and GetAmmoItem
    /// match any bait in the inventory to the rod.
    /// </summary>
    private const string BaitAmmo = "$item_fishingbait";

    /// <summary>
    /// Null when vanilla is set, so the status command then lists no settings.
    /// </summary>
    public readonly BaseUnityPlugin Plugin;
    public readonly ObjectDB Database;
    public readonly Player Player;
    private readonly FejdStartup menu;

    public Game(string configPath, bool vanilla, int serverPort = 0, string serverHost = null, int hostPort = 0)
    {
        // Must be set before LoadPlugins, because the plug-in's base constructor combines this
        // path with its GUID to find its .cfg file.
        Paths.ConfigPath = configPath;
        // Takes the first plug-in found, so the assembly is expected to hold a [BepInPlugin]
        // class.
        if (!vanilla) Plugin = Chainloader.LoadPlugins(typeof(FishermansFixes.Plugin).Assembly)[0];
        menu = new GameObject("_FejdStartup").AddComponent<FejdStartup>();

        GameObject main = new GameObject("_GameMain");
        // Kept inactive while prefabs and recipes are added, so the Awake of ZNetScene and
        // ObjectDB waits for SetActive(true) below and finds the database already full.
        main.SetActive(false);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        Database = main.AddComponent<ObjectDB>();
        CraftingStation workbench = Station(scene, "piece_workbench"), artisan = Station(scene, "piece_artisanstation");
        foreach (string name in new[] { "Wood", "Resin", "Stone", "TrophyGreydwarf", "TrophyDraugr", "AmberPearl" })
            Item(name, ItemDrop.ItemData.ItemType.Material);
        Item("FishingRod", ItemDrop.ItemData.ItemType.TwoHandedWeapon, BaitAmmo).GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Fishing;
        foreach (string[] rule in NativeBaits) Item(rule[0], ItemDrop.ItemData.ItemType.Ammo, BaitAmmo);
        // Runs after every bait item exists, because Prefab(rule[0]) looks the bait up in the
        // database. Each fish bites on its bait with chance 0.5 and drops an AmberPearl besides
        // itself.
        foreach (string[] rule in NativeBaits)
            foreach (string name in rule.Skip(1))
            {
                Fish fish = Item(name, ItemDrop.ItemData.ItemType.Fish).AddComponent<Fish>();
                fish.m_baits.Add(new Fish.BaitSetting { m_bait = Prefab(rule[0]).GetComponent<ItemDrop>(), m_chance = 0.5f });
                fish.m_extraDrops.m_drops.Add(Prefab("AmberPearl"));
            }
        // Each call yields 20 of the named bait from 20 FishingBait and one trophy, at the artisan
        // station.
        Recipe(artisan, "FishingBaitForest", "FishingBait", "TrophyGreydwarf");
        Recipe(artisan, "FishingBaitSwamp", "FishingBait", "TrophyDraugr");
        main.SetActive(true);

        if (serverHost != null) ZNet.SetServerHost(serverHost, hostPort);
        else ZNet.SetServer(true, serverPort);
        new GameObject("_ZNet").AddComponent<ZNet>();

        new GameObject("_Hud").AddComponent<MessageHud>();
        Player = new GameObject("Player").AddComponent<Player>();
        // Only the rod is equipped. No bait is, so the ammo item stays null until an equip or a
        // cast picks one.
        ItemDrop.ItemData rod = Give("FishingRod", 1);
        foreach (string[] rule in NativeBaits) Give(rule[0], 20);
        Player.EquipItem(rod);
    }

    private GameObject Prefab(string name) { return Database.GetItemPrefab(name); }

    /// <summary>
    /// The drop prefab points back to the prefab itself, so every clone of its item data reports
    /// the prefab's name, which the commands print and match on. An empty ammo type marks items
    /// that are neither bait nor rod.
    /// </summary>
    private GameObject Item(string name, ItemDrop.ItemData.ItemType type, string ammo = "")
    {
        GameObject prefab = new GameObject(name);
        ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = prefab; data.m_shared.m_itemType = type; data.m_shared.m_ammoType = ammo;
        Database.m_items.Add(prefab);
        return prefab;
    }

    private static CraftingStation Station(ZNetScene scene, string name)
    {
        GameObject prefab = new GameObject(name);
        scene.m_prefabs.Add(prefab);
        return prefab.AddComponent<CraftingStation>();
    }

    private void Recipe(CraftingStation station, string item, params string[] materials)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item; recipe.m_item = Prefab(item).GetComponent<ItemDrop>(); recipe.m_amount = 20;
        recipe.m_craftingStation = station;
        recipe.m_resources = materials.Select(m => new Piece.Requirement { m_resItem = Prefab(m).GetComponent<ItemDrop>(), m_amount = m == "FishingBait" ? 20 : 1 }).ToArray();
        Database.m_recipes.Add(recipe);
    }

    /// <summary>
    /// Clones the prefab's item data so that setting m_stack leaves the prefab alone. The returned
    /// clone is the object that EquipItem later finds in the inventory.
    /// </summary>
    private ItemDrop.ItemData Give(string name, int stack)
    {
        ItemDrop.ItemData item = Prefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        Player.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>One frame: Update on each live behaviour.</summary>
    public void Frame()
    {
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>()) gameObject.SendMessage("Update");
    }

    /// <summary>
    /// Runs frames in real time, about one every 33 ms, so "wait 1" plays roughly 30 frames before
    /// returning.
    /// </summary>
    public void Wait(float seconds)
    {
        float end = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < end) { Frame(); Thread.Sleep(33); }
    }

    public void Quit()
    {
        foreach (GameObject gameObject in Object.FindObjectsOfType<GameObject>()) Object.Destroy(gameObject);
    }

    /// <summary>Runs one player command and returns what it prints (null for none).</summary>
    public string Execute(string line)
    {
        // The case is chosen by first word plus word count, so "bite FishingBait Fish1" matches
        // "bite 3", and an extra or missing argument falls through to unknown command. A number
        // that float.Parse or int.Parse rejects throws out of this method.
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        switch (words[0] + " " + words.Length)
        {
        case "level 2":
            Player.m_skills.SetSkillLevel(Skills.SkillType.Fishing, float.Parse(words[1]));
            return null;
        case "wait 2":
            Wait(float.Parse(words[1]));
            return null;
        case "equip 2":
            // Find gives null when no inventory item has that prefab name, and EquipItem then
            // returns false, printed as "equip X: False".
            ItemDrop.ItemData item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == words[1]);
            return "equip " + words[1] + ": " + Player.EquipItem(item);
        case "cast 1":
            // The attack may equip a bait, so the ammo item is read after it to show which bait
            // the cast picked.
            bool cast = Player.StartAttack(null, false);
            ItemDrop.ItemData bait = Player.GetAmmoItem();
            return "cast: " + cast + ", bait in use: " + (bait == null ? "none" : bait.m_dropPrefab.name);
        case "bite 3": case "bite 4":
            // Without a fourth word 100 tries are made. With chance 0.5, "bite FishingBaitForest
            // Fish5" prints about 50/100, and a bait the fish does not take prints 0/100.
            int tries = words.Length == 4 ? int.Parse(words[3]) : 100, hits = 0;
            FishingFloat bite = Float(words[1]);
            Fish fish = Prefab(words[2])?.GetComponent<Fish>();
            if (fish == null) return "no fish " + words[2];
            for (int i = 0; i < tries; i++) if (fish.TestBate(bite)) hits++;
            Object.Destroy(bite.gameObject);
            return "bite " + words[1] + " " + words[2] + ": " + hits + "/" + tries;
        case "catch 2":
            Fish caught = Prefab(words[1])?.GetComponent<Fish>();
            if (caught == null) return "no fish " + words[1];
            // GetAllItems returns the inventory's own list, so whatever Catch adds appears after
            // index before; "catch Fish1" prints "catch Fish1: Fish1, AmberPearl".
            List<ItemDrop.ItemData> items = Player.GetInventory().GetAllItems();
            int before = items.Count;
            FishingFloat hook = Float("");
            hook.Catch(caught, Player);
            Object.Destroy(hook.gameObject);
            return "catch " + words[1] + ": " + string.Join(", ", items.Skip(before).Select(i => i.m_dropPrefab.name));
        case "recipes 1":
            // Lists only enabled recipes whose item name starts with Fishing, for example
            // "FishingBaitForest x20 at piece_artisanstation level 1:
            // FishingBait[20],TrophyGreydwarf[1]". A recipe with no station shows hand.
            return string.Join("\n", Database.m_recipes.Where(r => r && r.m_enabled && r.m_item && r.m_item.name.StartsWith("Fishing"))
                .Select(r => r.m_item.name + " x" + r.m_amount + " at " + (r.m_craftingStation ? r.m_craftingStation.name : "hand") + " level " + r.m_minStationLevel + ": " +
                    string.Join(",", r.m_resources.Select(q => q.m_resItem.name + "[" + q.m_amount + "]"))));
        case "status 1":
            StringBuilder status = new StringBuilder("status: " + ZNet.GetConnectionStatus() + " " + menu.m_connectionFailedError.text);
            if (Plugin) foreach (ConfigEntryBase entry in Plugin.Config.Values)
                status.Append("\n  " + entry.Definition.Key + " = " + entry.BoxedValue + (ReadOnly(entry) ? " (read-only)" : ""));
            return status.ToString();
        }
        return "unknown command: " + line;
    }

    private static bool ReadOnly(ConfigEntryBase entry)
    {
        // Matches the tag by type name and reads its ReadOnly field by reflection. A field that is
        // false or null gives false.
        object tag = entry.Description.Tags.FirstOrDefault(t => t.GetType().Name == "ConfigurationManagerAttributes");
        return tag != null && Equals(tag.GetType().GetField("ReadOnly").GetValue(tag), true);
    }

    private static FishingFloat Float(string bait)
    {
        FishingFloat ff = new GameObject("FishingFloat").AddComponent<FishingFloat>();
        ff.m_bait = bait;
        return ff;
    }
}
