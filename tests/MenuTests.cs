/*
 * Drives the FoodTweaks menu the way a user would: each test starts a fresh world, sometimes with
 * settings text, opens the menu through the hub, then clicks, types or presses keys on the labels
 * as drawn and checks what GUI.drawn shows. TypeInto names a field by its current text, so a
 * field's new text is used for the next call.
 */
using System.IO;
using System.Linq;
using FoodTweaks;
using ModHub;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void HubOpensMenu_EscCloseAndBackCloseIt_InputBlockedWhileOpen()
    {
        World.Start();
        World.OpenMenu();
        Assert.True(FoodMenu.IsOpen);
        // While the menu is open it holds exactly one input block, "foodtweaks", and closing it
        // must release that block.
        Assert.Equal(new[] { "foodtweaks" }, ModHubAPI.InputBlocks);
        Assert.True(TextInput.IsVisible());

        World.Key("Escape");
        Assert.False(FoodMenu.IsOpen);
        Assert.Empty(ModHubAPI.InputBlocks);
        Assert.False(TextInput.IsVisible());

        World.OpenMenu();
        World.Click("X");
        Assert.False(FoodMenu.IsOpen);

        World.OpenMenu();
        // "<" closes the menu but leaves the hub open.
        World.Click("<");
        Assert.False(FoodMenu.IsOpen);
        Assert.True(ModHubAPI.IsHubOpen);
    }

    [Fact]
    public void GeneralPage_ToggleAndSnappedMultipliers_MarkTheDraftUnsaved()
    {
        World.Start("food|Bread|health=5\n");
        World.OpenMenu();
        Assert.True(World.Shows("Отдельно изменено: еды — 1, медовух — 0."));

        World.Click("Еда не теряет силу со временем");
        // Multipliers are snapped: 1.234 shows as x1.25, and 9 is held to x5.
        World.TypeInto("Здоровье x1", "1.234");
        World.TypeInto("Длительность x1", "9");

        Assert.True(World.Shows("[x] Еда не теряет силу со временем"));
        Assert.True(World.Shows("Здоровье x1.25"));
        Assert.Single(GUI.drawn, d => d.Text == "Длительность x1");
        Assert.True(World.Shows("Длительность x5"));
        Assert.True(World.Shows("Есть несохранённые изменения"));
        // Edits stay in the draft, so the active settings are untouched until they are applied.
        Assert.False(FoodTweaksPlugin.Active.NoDegradation);
    }

    [Fact]
    public void List_TabsSearchAndMarks_OpenTheItemPage()
    {
        World.Start("food|Bread|health=5\n");
        World.OpenMenu();
        // The tab counts come from the host's three foods and three meads; only Bread, overridden
        // in the settings, carries the "изм." mark.
        World.Click("Еда (3)");
        Assert.True(World.Shows("Медовуха (3)"));
        Assert.Single(GUI.drawn, d => d.Text.Contains("изм."));

        World.TypeInto("поиск...", "хлеб");
        Assert.True(World.Shows("Хлеб") && !World.Shows("Жареное мясо"));
        // The search matches prefab names as well as display names: "soup" finds EitrSoup's "Суп с
        // эйтром".
        World.TypeInto("хлеб", "soup");
        Assert.True(World.Shows("Суп с эйтром") && !World.Shows("Хлеб"));
        World.TypeInto("soup", "zzz");
        Assert.True(World.Shows("Ничего не найдено"));
        World.TypeInto("zzz", "");

        World.Click("Хлеб");
        Assert.True(World.Shows("Bread"));
    }

    [Fact]
    public void FoodPage_TypedValuesResetsAndFinalLine()
    {
        World.Start();
        World.OpenMenu();
        World.Click("Еда (3)");
        World.Click("Жареное мясо");

        World.TypeInto("Здоровье", "50");
        // "1,5" is read as 1.5 and "-" as 0; the summary line shows a burn time of 1200 s as "20
        // мин".
        World.TypeInto("Выносливость", "1,5");
        World.TypeInto("Эйтр", "-");
        Assert.True(World.Shows("здоровье 50 · выносливость 1.5 · эйтр 0 · 20 мин"));
        // Only health and stamina differ from their base values, so only they get a reset button;
        // the first one resets health.
        Assert.Equal(2, GUI.drawn.Count(d => d.Text == "сброс"));

        World.Click("сброс");
        Assert.True(World.Shows("здоровье 30 · выносливость 1.5"));

        // The item-wide reset clears stamina too and removes the changed mark.
        World.Click("Сбросить этот предмет");
        Assert.True(World.Shows("здоровье 30 · выносливость 10"));
        Assert.False(World.Shows("изм."));
    }

    [Fact]
    public void MeadPage_CapturedFieldsShowAllAndDurationHint()
    {
        World.Start();
        World.OpenMenu();
        World.Click("Медовуха (3)");
        World.Click("Медовуха здоровья");
        // By default only the fields this mead's effect sets are listed; "Показать все поля"
        // toggles the rest, and the second click hides them again.
        Assert.True(World.Shows("Здоровье сразу") && World.Shows("Здоровье за действие"));
        Assert.False(World.Shows("Выносливость сразу"));

        World.Click("Показать все поля");
        Assert.True(World.Shows("Выносливость сразу"));
        World.Click("Показать все поля");

        World.Click("Медовуха от холода");
        // A plain StatusEffect has only its duration to edit.
        Assert.True(World.Shows("меняется только длительность"));
        Assert.False(World.Shows("Здоровье сразу"));
        World.TypeInto("Длительность, сек", "900");
        World.Click("Сбросить этот предмет");
        // The item reset button is drawn only while the item has changes.
        Assert.False(World.Shows("Сбросить этот предмет"));
        Assert.False(World.Shows("изм."));
    }

    [Fact]
    public void BottomBar_VanillaCancelAndApply_SavesTheFileForTheNextStart()
    {
        World.Start("mult.health=2\n");
        World.OpenMenu();
        World.Click("Общие настройки");

        World.Click("Всё как в ванилле");
        Assert.True(World.Shows("Здоровье x1") && World.Shows("Есть несохранённые изменения"));
        // Cancelling drops the draft back to the saved x2, and the Esc hint replaces the unsaved
        // notice.
        World.Click("Отменить");
        Assert.True(World.Shows("Здоровье x2") && World.Shows("Esc — закрыть"));

        World.TypeInto("Здоровье x2", "3");
        World.Click("Применить *");
        Assert.True(World.Shows("Сохранено и применено"));
        // A base of 30 with a multiplier of 3 gives 90, and a restart on the same config folder
        // loads the saved file again.
        Assert.Equal(90f, World.Shared("CookedMeat").m_food);
        Assert.Contains("mult.health=3\n", File.ReadAllText(FoodTweaksPlugin.FilePath));

        World.Start(configDir: World.ConfigDir);
        Assert.Equal(90f, World.Shared("CookedMeat").m_food);
    }
}
