using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FoodTweaks;
using HarmonyLib;
using ModHub;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example host anew for a test and drives it as a user of the example does.</summary>
internal static class World
{
    public static string ConfigDir;
    public static StringWriter Log;

    /// <summary>Ends the last test's world and process (its objects, open windows and patches), then starts.</summary>
    public static void Start(string settings = null, string configDir = null, params string[] args)
    {
        if (FoodMenu.IsOpen) FoodMenu.Close();
        ModHubAPI.CloseHub();
        foreach (var go in Engine.Objects.ToArray()) Object.Destroy(go);
        new Harmony(FoodTweaksPlugin.GUID).UnpatchAll(FoodTweaksPlugin.GUID);
        Console.SetOut(Log = new StringWriter());
        ConfigDir = configDir ?? Directory.CreateTempSubdirectory().FullName;
        BepInEx.Paths.ConfigPath = ConfigDir;
        if (settings != null) File.WriteAllText(FoodTweaksPlugin.FilePath, settings);
        Host.Start(ConfigDir, args);
        Engine.Frame();
    }

    public static ItemDrop.ItemData.SharedData Shared(string prefab) => Host.Find(prefab).m_itemData.m_shared;

    /// <summary>The control with this text, or else the first whose text holds it.</summary>
    public static Drawn Control(string text) =>
        GUI.drawn.FirstOrDefault(d => d.Text == text) ?? GUI.drawn.First(d => d.Text.Contains(text));

    public static bool Shows(string text) => GUI.drawn.Any(d => d.Text.Contains(text));

    public static void Click(string text) => ClickAt(Control(text));

    public static void ClickAt(Drawn c) => Host.Command($"click {c.Rect.x + c.Rect.width / 2:0} {c.Rect.y + c.Rect.height / 2:0}");

    public static void Key(string key) => Host.Command("key " + key);

    /// <summary>Types into the first field on the row of the label that shows this text.</summary>
    public static void TypeInto(string label, string text)
    {
        var l = Control(label);
        ClickAt(GUI.drawn.First(d => d.Kind.StartsWith("field") && d.Rect.y == l.Rect.y && d.Rect.xMax > l.Rect.x));
        Host.Command("type " + text);
    }

    public static void OpenMenu()
    {
        Key("F1");
        Click("Food");
    }

    /// <summary>Runs frames until the condition holds, polling the test's own connections too.</summary>
    public static void Until(Func<bool> done, params ZRpc[] others)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 10, "timed out");
            Engine.Frame();
            foreach (var rpc in others) rpc.Update();
        }
    }
}
