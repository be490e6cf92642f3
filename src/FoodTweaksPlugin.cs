using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ModHub;

namespace FoodTweaks
{
    /// <summary>
    /// The plug-in BepInEx loads. Active settings are the server's while it sent some, otherwise the local
    /// ones from the config file.
    /// </summary>
    [BepInPlugin(GUID, "FoodTweaks", "1.0.0")]
    public class FoodTweaksPlugin : BaseUnityPlugin
    {
        public const string GUID = "foodtweaks";

        internal static ManualLogSource Log;
        internal static FoodData Local = new FoodData();
        internal static FoodData Server;
        internal static bool IsAdminOnServer;
        /// <summary>Moves on with every change, so an open menu knows to reload its draft.</summary>
        internal static int DataVersion;

        internal static FoodData Active => Server ?? Local;
        internal static bool HasServerData => Server != null;
        // Same order as FoodMenu.WhoLine: host, then no server data, then admin.
        internal static bool CanEdit => HubNet.IsServer || !HasServerData || IsAdminOnServer;

        internal static string FilePath => Path.Combine(Paths.ConfigPath, GUID + ".cfg");

        private void Awake()
        {
            Log = Logger;
            // No file means the defaults.
            Local = FoodData.Parse(File.Exists(FilePath) ? File.ReadAllText(FilePath) : null);
            new Harmony(GUID).PatchAll();
            ModHubAPI.RegisterMenu("Food", FoodMenu.Open);
        }

        private void Update() { FoodMenu.Update(); }

        private void OnGUI() { FoodMenu.Draw(); }

        /// <summary>
        /// Stores the settings as local, writes the file and applies them; a server sends them on to every
        /// player.
        /// </summary>
        internal static void SaveLocal(FoodData data)
        {
            Local = data;
            File.WriteAllText(FilePath, data.Serialize());
            Changed();
            FoodSync.BroadcastIfServer();
        }

        internal static void Changed()
        {
            DataVersion++;
            FoodApplier.ApplyAll();
        }
    }
}
