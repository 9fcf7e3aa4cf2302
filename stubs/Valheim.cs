// Stand-in for Valheim's own game classes (assembly_valheim) that the plug-in patches or reads: items and
// inventory, fish and the fishing float, the player and its attack, recipes, ObjectDB, ZNetScene and MessageHud.
// Each does the game's plain behaviour; methods that a patch targets are not inlined so that every caller sees it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, TwoHandedWeapon, Ammo, Fish }

        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public class SharedData
    {
        public ItemData.ItemType m_itemType;
        public string m_ammoType = "";
        public Skills.SkillType m_skillType;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The item is always appended in this stub, with no stacking and no check for space, unlike
    /// Valheim, which merges stacks and returns false when the inventory is full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        return m_inventory.Find(item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName &&
            (matchPrefabName == null || item.m_dropPrefab.name == matchPrefabName));
    }
}

public class Skills
{
    public enum SkillType { None = 0, Fishing = 104 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skillType) { float level; return m_levels.TryGetValue(skillType, out level) ? level : 0f; }
    public void SetSkillLevel(SkillType skillType, float level) { m_levels[skillType] = level; }
}

public class Character : MonoBehaviour
{
    public readonly Skills m_skills = new Skills();
    public float GetSkillLevel(Skills.SkillType skillType) { return m_skills.GetSkillLevel(skillType); }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem, m_ammoItem;

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, unlike Valheim, where it decides whether the
    /// equip effects play.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) m_ammoItem = item;
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) m_rightItem = item;
        else return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (weapon.m_shared.m_ammoType.Length == 0) return true;
        return Attack.StartDraw(this, weapon) && Attack.EquipAmmoItem(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_queuedAttackTimer;

    private void Awake() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class Attack
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        return ammo != null && character.EquipItem(ammo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) { return FindAmmo(character, weapon) != null; }
}

public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();
}

public class Fish : MonoBehaviour
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public DropTable m_extraDrops = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestBate(FishingFloat ff)
    {
        foreach (BaitSetting setting in m_baits)
            if (setting.m_bait && setting.m_bait.name == ff.GetBait() && UnityEngine.Random.value < setting.m_chance) return true;
        return false;
    }
}

public class FishingFloat : MonoBehaviour
{
    public string m_bait = "";

    public string GetBait() { return m_bait; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        Inventory inventory = ((Humanoid)owner).GetInventory();
        inventory.AddItem(fish.GetComponent<ItemDrop>().m_itemData.Clone());
        foreach (GameObject drop in fish.m_extraDrops.m_drops) inventory.AddItem(drop.GetComponent<ItemDrop>().m_itemData.Clone());
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); m_recipes = new List<Recipe>(other.m_recipes); }

    /// <summary>
    /// The list is searched on every call in this stub, so items added after Awake are found,
    /// unlike Valheim, which looks the name up in a table built from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    /// <summary>
    /// Searched directly here as well, unlike Valheim's name table built in Awake.
    /// </summary>
    public GameObject GetPrefab(string name) { return m_prefabs.Find(prefab => prefab.name == name); }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() { instance = this; }
    /// <summary>
    /// Prints to the console in this stub, unlike Valheim, which shows the message on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text) { Console.WriteLine("[" + type + "] " + text); }
    private void OnDestroy() { if (instance == this) instance = null; }
}
