/*
 * Applies configured food and mead values to the consumable items in the loaded item database.
 * Before anything is changed, it keeps a snapshot of each item's unmodified values, keyed by
 * prefab name. Every pass then rebuilds the item values from that snapshot, a per-item override
 * and a global multiplier, so repeated passes never compound. Harmony postfixes run the pass after
 * the database wakes, after it copies another database and when the local player spawns. A prefix
 * also resets eaten foods to their item values when degradation is off.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FoodTweaks
{
    internal static class FoodApplier
    {
        // Every StatusEffect numeric field a meal can carry (vanilla varies by field name per effect type)
        public static readonly string[] SeFields =
        {
            "m_healthUpFront", "m_healthOverTime", "m_staminaUpFront", "m_staminaOverTime",
            "m_eitrUpFront", "m_eitrOverTime",
            "m_healthRegenMultiplier", "m_staminaRegenMultiplier", "m_eitrRegenMultiplier"
        };

        /// <summary>
        /// Unmodified food values for one prefab, captured the first time the item is seen and
        /// never updated afterwards.
        /// </summary>
        internal class FoodOrig
        {
            public float Health;
            public float Stamina;
            public float Eitr;
            public float Duration;
            public float Regen;
        }

        /// <summary>
        /// Food snapshots by prefab name; an entry here marks the item as food for every later
        /// pass.
        /// </summary>
        private static readonly Dictionary<string, FoodOrig> _foodOrig = new Dictionary<string, FoodOrig>();
        /// <summary>
        /// Mead snapshots by prefab name: the "ttl" key plus each entry of SeFields that exists as
        /// a float field on that item's status effect type.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, float>> _meadOrig = new Dictionary<string, Dictionary<string, float>>();
        /// <summary>
        /// Keyed by full type name plus field name; null results are cached too, so a missing field
        /// is looked up only once per type.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Both lists are cleared and refilled by Collect on every ApplyAll, so they hold only
        /// items from the current database.
        /// </summary>
        public static readonly List<ItemDrop> FoodItems = new List<ItemDrop>();
        public static readonly List<ItemDrop> MeadItems = new List<ItemDrop>();

        public static FoodOrig GetFoodOrig(string prefab)
        {
            FoodOrig o;
            return _foodOrig.TryGetValue(prefab, out o) ? o : null;
        }

        public static Dictionary<string, float> GetMeadOrig(string prefab)
        {
            Dictionary<string, float> o;
            return _meadOrig.TryGetValue(prefab, out o) ? o : null;
        }

        /// <summary>
        /// Sorts consumables into food or mead, recording originals only for unseen prefab names,
        /// then lists every known item present in this database.
        /// </summary>
        private static void Collect(ObjectDB db)
        {
            FoodItems.Clear();
            MeadItems.Clear();

            foreach (var go in db.m_items)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                // Skips entries with no ItemDrop or no shared data, and non-consumables, so only
                // consumables reach the snapshot and lists.
                if (drop == null || drop.m_itemData?.m_shared == null) continue;
                var sh = drop.m_itemData.m_shared;
                if (sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;

                var id = go.name;

                // Checking the snapshots first keeps the classification stable: a food zeroed by a
                // 0 multiplier on an earlier pass still has a snapshot and stays food.
                if (!_foodOrig.ContainsKey(id) && !_meadOrig.ContainsKey(id))
                {
                    // Any positive health, stamina or eitr makes the item food; consumables with
                    // none of these and no status effect are ignored entirely.
                    if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f)
                    {
                        _foodOrig[id] = new FoodOrig
                        {
                            Health = sh.m_food, Stamina = sh.m_foodStamina, Eitr = sh.m_foodEitr,
                            Duration = sh.m_foodBurnTime, Regen = sh.m_foodRegen
                        };
                    }
                    else if (sh.m_consumeStatusEffect != null)
                    {
                        var se = sh.m_consumeStatusEffect;
                        // The ttl is always stored, while other fields are stored only when this
                        // status effect type declares them as floats.
                        var o = new Dictionary<string, float> { { FoodData.MTtl, se.m_ttl } };
                        foreach (var f in SeFields)
                        {
                            var fi = Field(se.GetType(), f);
                            // The cast holds because Field returns only float fields.
                            if (fi != null) o[f] = (float)fi.GetValue(se);
                        }
                        _meadOrig[id] = o;
                    }
                }

                // A prefab name in both snapshots cannot occur, because only one branch records
                // it.
                if (_foodOrig.ContainsKey(id)) FoodItems.Add(drop);
                else if (_meadOrig.ContainsKey(id)) MeadItems.Add(drop);
            }
        }

        /// <summary>
        /// Looks up a field by name through Harmony's AccessTools and treats a non-float field as
        /// absent.
        /// </summary>
        private static FieldInfo Field(System.Type t, string name)
        {
            var key = t.FullName + "." + name;
            FieldInfo fi;
            if (_fieldCache.TryGetValue(key, out fi)) return fi;
            fi = AccessTools.Field(t, name);
            // Rejecting non-float fields lets callers cast and assign float values without type
            // checks.
            if (fi != null && fi.FieldType != typeof(float)) fi = null;
            _fieldCache[key] = fi;
            return fi;
        }

        /// <summary>
        /// Reports whether an item's status effect can carry a field; "ttl" counts for any item
        /// with a status effect.
        /// </summary>
        public static bool MeadHasField(ItemDrop drop, string field)
        {
            var se = drop.m_itemData.m_shared.m_consumeStatusEffect;
            return se != null && (field == FoodData.MTtl || Field(se.GetType(), field) != null);
        }

        /// <summary>
        /// Rebuilds each listed item's values as override-or-original times the matching global
        /// multiplier. For example, an original health of 30 with HealthMult 1.5 gives 45, and an
        /// override of 40 gives 60.
        /// </summary>
        public static void ApplyAll()
        {
            var db = ObjectDB.instance;
            // Returns early while the database is missing or empty, so snapshots are never taken
            // from an unloaded database.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                Collect(db);
                var d = FoodTweaksPlugin.Active;

                foreach (var drop in FoodItems)
                {
                    var id = drop.gameObject.name;
                    var sh = drop.m_itemData.m_shared;
                    // Always present, because Collect adds an item to FoodItems only when it has a
                    // snapshot.
                    var o = _foodOrig[id];
                    // Values are clamped at 0, so a negative multiplier or override yields 0
                    // rather than a negative stat.
                    sh.m_food = Mathf.Max(0f, (FoodData.Get(d.Food, id, FoodData.FHealth) ?? o.Health) * d.HealthMult);
                    sh.m_foodStamina = Mathf.Max(0f, (FoodData.Get(d.Food, id, FoodData.FStamina) ?? o.Stamina) * d.StaminaMult);
                    sh.m_foodEitr = Mathf.Max(0f, (FoodData.Get(d.Food, id, FoodData.FEitr) ?? o.Eitr) * d.EitrMult);
                    // Burn time has a floor of 1, so a DurationMult of 0 gives 1 rather than 0.
                    sh.m_foodBurnTime = Mathf.Max(1f, (FoodData.Get(d.Food, id, FoodData.FDuration) ?? o.Duration) * d.DurationMult);
                    sh.m_foodRegen = Mathf.Max(0f, (FoodData.Get(d.Food, id, FoodData.FRegen) ?? o.Regen) * d.RegenMult);
                }

                foreach (var drop in MeadItems)
                {
                    var id = drop.gameObject.name;
                    var se = drop.m_itemData.m_shared.m_consumeStatusEffect;
                    if (se == null) continue;
                    var o = _meadOrig[id];

                    // Only the mead duration is scaled by a global multiplier; the other status
                    // effect fields use the override or the original unchanged.
                    var ttl = FoodData.Get(d.Mead, id, FoodData.MTtl) ?? o[FoodData.MTtl];
                    se.m_ttl = Mathf.Max(0f, ttl * d.MeadDurationMult);

                    foreach (var kv in o)
                    {
                        if (kv.Key == FoodData.MTtl) continue;
                        var fi = Field(se.GetType(), kv.Key);
                        if (fi == null) continue;
                        // Iterating the snapshot writes back originals for fields whose override
                        // was removed, which undoes earlier edits.
                        fi.SetValue(se, FoodData.Get(d.Mead, id, kv.Key) ?? kv.Value);
                    }
                }

                FoodTweaksPlugin.Log.LogInfo($"Applied: {FoodItems.Count} foods, {MeadItems.Count} meads");
            }
            catch (System.Exception e)
            {
                FoodTweaksPlugin.Log.LogError("Apply failed: " + e);
            }
        }

        /// <summary>
        /// Computes a food field with the same override-or-original times multiplier rule ApplyAll
        /// uses, without touching any item; an unknown prefab or field gives 0.
        /// </summary>
        public static float FoodFinal(FoodData d, string prefab, string field)
        {
            var o = GetFoodOrig(prefab);
            if (o == null) return 0;
            switch (field)
            {
                case FoodData.FHealth:
                    return (FoodData.Get(d.Food, prefab, field) ?? o.Health) * d.HealthMult;
                case FoodData.FStamina:
                    return (FoodData.Get(d.Food, prefab, field) ?? o.Stamina) * d.StaminaMult;
                case FoodData.FEitr:
                    return (FoodData.Get(d.Food, prefab, field) ?? o.Eitr) * d.EitrMult;
                case FoodData.FDuration:
                    return (FoodData.Get(d.Food, prefab, field) ?? o.Duration) * d.DurationMult;
                case FoodData.FRegen:
                    return (FoodData.Get(d.Food, prefab, field) ?? o.Regen) * d.RegenMult;
            }
            return 0;
        }

        /// <summary>
        /// Returns the snapshot value, so it reflects the item as first seen rather than its
        /// current state; an unknown prefab or field gives 0.
        /// </summary>
        public static float FoodVanilla(string prefab, string field)
        {
            var o = GetFoodOrig(prefab);
            if (o == null) return 0;
            switch (field)
            {
                case FoodData.FHealth: return o.Health;
                case FoodData.FStamina: return o.Stamina;
                case FoodData.FEitr: return o.Eitr;
                case FoodData.FDuration: return o.Duration;
                case FoodData.FRegen: return o.Regen;
            }
            return 0;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class Patch_ObjectDB_Awake
    {
        /// <summary>
        /// Priority.Last orders this postfix after other patches' postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() { FoodApplier.ApplyAll(); }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class Patch_ObjectDB_CopyOtherDB
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix() { FoodApplier.ApplyAll(); }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Patch_Player_OnSpawned
    {
        private static void Postfix(Player __instance)
        {
            // Spawns of other players are ignored.
            if (__instance == Player.m_localPlayer) FoodApplier.ApplyAll();
        }
    }

    // Keep eaten food at its full item values when degradation is disabled
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Patch_Player_GetTotalFoodValue
    {
        /// <summary>
        /// The loop copies the current item values, which already include overrides and
        /// multipliers, into each eaten food before the total is computed.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (!FoodTweaksPlugin.Active.NoDegradation) return;
            var foods = __instance.GetFoods();
            if (foods == null) return;
            foreach (var f in foods)
            {
                var sh = f?.m_item?.m_shared;
                if (sh == null) continue;
                f.m_health = sh.m_food;
                f.m_stamina = sh.m_foodStamina;
                f.m_eitr = sh.m_foodEitr;
            }
        }
    }
}
