// Stand-in for the game, which cannot run here: its items, item database, status effects, player,
// localization and text input, with the members FoodTweaks and the example host use, doing their plain work
// on the data the host gives them. Methods that FoodTweaks patches are kept from inlining so the patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { Material, Consumable }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public Sprite m_icon;
        }

        public SharedData m_shared = new SharedData();

        public Sprite GetIcon() => m_shared.m_icon;
    }
}

public class StatusEffect
{
    public float m_ttl;
}

/// <summary>An effect that restores or changes regeneration; a resistance is a plain StatusEffect.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthUpFront, m_healthOverTime, m_staminaUpFront, m_staminaOverTime, m_eitrUpFront, m_eitrOverTime;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); }
}

public class Player : MonoBehaviour
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    private readonly List<Food> m_foods = new List<Food>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    public List<Food> GetFoods() => m_foods;

    /// <summary>Eating a food again starts it anew, at the item's full values.</summary>
    public void EatFood(ItemDrop.ItemData item)
    {
        var sh = item.m_shared;
        m_foods.RemoveAll(f => f.m_item == item);
        m_foods.Add(new Food { m_item = item, m_time = sh.m_foodBurnTime, m_health = sh.m_food, m_stamina = sh.m_foodStamina, m_eitr = sh.m_foodEitr });
    }

    /// <summary>Eaten food weakens in a straight line as its time runs out, and is gone at zero.</summary>
    public void UpdateFood(float dt)
    {
        foreach (var f in m_foods)
        {
            var sh = f.m_item.m_shared;
            f.m_time -= dt;
            float left = f.m_time / sh.m_foodBurnTime;
            f.m_health = sh.m_food * left;
            f.m_stamina = sh.m_foodStamina * left;
            f.m_eitr = sh.m_foodEitr * left;
        }
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = stamina = eitr = 0f;
        foreach (var f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>A "$token" becomes its translation; other text stays as it is.</summary>
    public string Localize(string text) =>
        text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out var t) ? t : text;
}

public class TextInput : MonoBehaviour
{
    // The game's text dialog is never shown here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}
