/*
 * Checks that saved settings are loaded and applied to the host's items, that repeated application
 * gives the same values, that no-degradation holds food steady only while it is on, and that
 * FoodData.Parse tolerates junk.
 */
using FoodTweaks;
using ModHub;
using Xunit;

public class PluginTests
{
    [Fact]
    public void Start_LoadsSavedSettings_PatchesAndJoinsHub()
    {
        World.Start("v1\nmult.health=2\nfood|Bread|stamina=50\n");

        // A base of 30 with mult.health=2 gives 60.
        Assert.Equal(60f, World.Shared("CookedMeat").m_food);
        Assert.Equal(50f, World.Shared("Bread").m_foodStamina);
        Assert.Contains("Food", ModHubAPI.Menus.Keys);
    }

    [Fact]
    public void Apply_OverridesTimesMultipliers_ClampsAndNeverCompounds()
    {
        World.Start("mult.health=2\nmult.duration=0\nmult.meadduration=3\nfood|CookedMeat|health=40\n" +
                    "mead|MeadHealing|m_healthOverTime=80\n");
        var stone = Host.Item("Stone", "Камень", sh => { });
        Host.Db.m_items.Add(stone);

        for (int pass = 0; pass < 3; pass++)
        {
            // The override of 40 is still multiplied by 2 to give 80; a duration multiplier of 0
            // is clamped, leaving Bread at 1 s; the mead's 10 s becomes 30 with x3, while its
            // overridden field is used as written.
            Assert.Equal(80f, World.Shared("CookedMeat").m_food);
            Assert.Equal(10f, World.Shared("CookedMeat").m_foodStamina);
            Assert.Equal(1f, World.Shared("Bread").m_foodBurnTime);
            var se = (SE_Stats)World.Shared("MeadHealing").m_consumeStatusEffect;
            Assert.Equal(30f, se.m_ttl);
            Assert.Equal(80f, se.m_healthOverTime);
            Assert.Equal(25f, se.m_healthUpFront);
            // Copying the database and respawning both apply the settings again, and the values
            // must not compound.
            if (pass == 0) Host.Db.CopyOtherDB(Host.Db);
            else Host.Player.OnSpawned();
        }
        // Stone has no food values and no effect, so it is in neither list.
        Assert.DoesNotContain(stone.GetComponent<ItemDrop>(), FoodApplier.FoodItems);
        Assert.DoesNotContain(stone.GetComponent<ItemDrop>(), FoodApplier.MeadItems);
    }

    [Fact]
    public void NoDegradation_KeepsEatenFoodFull_OnlyWhileOn()
    {
        World.Start("nodegrade=1\n");
        Host.Player.EatFood(Host.Find("CookedMeat").m_itemData);
        Host.Player.UpdateFood(600);

        Host.Player.GetTotalFoodValue(out float hp, out float stamina, out _);
        Assert.Equal((30f, 10f), (hp, stamina));

        // Saving empty settings switches no-degradation off, after which health drops to 7.5.
        FoodTweaksPlugin.SaveLocal(new FoodData());
        Host.Player.UpdateFood(300);
        Host.Player.GetTotalFoodValue(out hp, out _, out _);
        Assert.Equal(7.5f, hp);
    }

    [Fact]
    public void Parse_SkipsJunkAndKeepsTheLastValue()
    {
        // Malformed lines, the three-part food line and the commented line are skipped, so
        // EitrMult stays 1 and only C remains, with its last value, 3; Clone must serialize the
        // same.
        var d = FoodData.Parse("v1\nnodegrade=yes\nmult.eitr=abc\nfood|A|B|health=5\n# food|C|health=1\nfood|C|health=2\nfood|C|health=3\nnodegrade=2");

        Assert.True(d.NoDegradation);
        Assert.Equal(1f, d.EitrMult);
        Assert.Equal(new[] { "C" }, d.Food.Keys);
        Assert.Equal(3f, FoodData.Get(d.Food, "C", FoodData.FHealth));
        Assert.Equal(d.Serialize(), d.Clone().Serialize());
    }
}
