// Replacement for ModHub, the outside menu hub that FoodTweaks joins and that no registry serves: ModHubAPI
// keeps the registered menus and the input blocks, the hub window (opened with F1) has one button per menu,
// HubUI draws with GUI at screen size (no scaling), and HubNet asks ZNet about the network.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ModHub
{
    [BepInPlugin("modhub", "ModHub", "1.0.0")]
    public class ModHubPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (Input.GetKeyDown(ModHubAPI.HubKey) && ModHubAPI.InputBlocks.Count == 0) ModHubAPI.OpenHub();
            else if (ModHubAPI.IsHubOpen && Input.GetKeyDown(KeyCode.Escape)) ModHubAPI.CloseHub();
        }

        private void OnGUI()
        {
            if (!ModHubAPI.IsHubOpen) return;
            Rect win = HubUI.Centered(HubUI.BeginScaled(), 400, 120 + 50 * ModHubAPI.Menus.Count);
            HubUI.Window(win, "ModHub", false);
            if (HubUI.CloseButton(win)) { ModHubAPI.CloseHub(); return; }
            float y = win.y + 80;
            foreach (var menu in ModHubAPI.Menus)
            {
                if (HubUI.Button(new Rect(win.x + 40, y, win.width - 80, 40), menu.Key))
                {
                    ModHubAPI.CloseHub();
                    menu.Value();
                    return;
                }
                y += 50;
            }
        }
    }

    public static class ModHubAPI
    {
        public const KeyCode HubKey = KeyCode.F1;
        private const string HubId = "modhub";

        public static readonly Dictionary<string, Action> Menus = new Dictionary<string, Action>();
        /// <summary>While any block is set, the game takes no player input.</summary>
        public static readonly HashSet<string> InputBlocks = new HashSet<string>();

        public static bool IsHubOpen => InputBlocks.Contains(HubId);

        public static void RegisterMenu(string title, Action open) => Menus[title] = open;

        public static void SetInputBlock(string id, bool block)
        {
            if (block) InputBlocks.Add(id);
            else InputBlocks.Remove(id);
        }

        public static void OpenHub() => SetInputBlock(HubId, true);
        public static void CloseHub() => SetInputBlock(HubId, false);
    }

    public static class HubUI
    {
        public static readonly Color GoldBright = new Color(1f, 0.85f, 0.4f, 1f);
        public static readonly GUIStyle LabelStyle = new GUIStyle(), LabelDimStyle = new GUIStyle(),
            LabelCenterStyle = new GUIStyle(), HeaderStyle = new GUIStyle(), ButtonStyle = new GUIStyle(),
            TextFieldStyle = new GUIStyle(), TileLabelHoverStyle = new GUIStyle();

        public static Vector2 BeginScaled() => new Vector2(Screen.width, Screen.height);
        public static void EndScaled() { }

        public static Rect Centered(Vector2 screen, float w, float h) => new Rect((screen.x - w) / 2f, (screen.y - h) / 2f, w, h);

        public static void Window(Rect r, string title, bool draggable) => GUI.Box(r, title);
        public static bool CloseButton(Rect win) => GUI.Button(new Rect(win.xMax - 52, win.y + 22, 30, 30), "X", ButtonStyle);
        public static void Header(Rect r, string text) => GUI.Label(r, text, HeaderStyle);
        public static bool Button(Rect r, string text) => GUI.Button(r, text, ButtonStyle);
        public static bool Toggle(Rect r, bool value, string text) => GUI.Toggle(r, value, text);
        public static string TextField(Rect r, string text) => GUI.TextField(r, text, TextFieldStyle);

        /// <summary>
        /// The label with valueText, a slider from min to max, and a field where a value can be typed
        /// (shown in format, kept within min and max).
        /// </summary>
        public static float SliderText(Rect r, string label, float value, float min, float max, string valueText, string format)
        {
            float lw = r.width * 0.34f, sw = r.width * 0.4f;
            GUI.Label(new Rect(r.x, r.y, lw, r.height), label + " " + valueText, LabelStyle);
            value = GUI.HorizontalSlider(new Rect(r.x + lw, r.y, sw, r.height), value, min, max);
            string text = GUI.TextField(new Rect(r.x + lw + sw + 10, r.y, r.width - lw - sw - 10, r.height), value.ToString(format, CultureInfo.InvariantCulture), TextFieldStyle);
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float typed) ? Math.Clamp(typed, min, max) : value;
        }

        // Backgrounds and icons are not recorded: the text screen shows what can be read or clicked.
        public static void Slot(Rect r, bool hover, bool selected) { }
        public static void DrawSprite(Rect r, Sprite sprite) { }

        public static GUIStyle NoWrap(GUIStyle style) => new GUIStyle(style) { wordWrap = false };
    }

    public static class HubNet
    {
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>A client's connection to its server; null on the server or offline.</summary>
        public static ZRpc ServerRpc() => ZNet.instance == null || IsServer ? null : ZNet.instance.GetPeers().FirstOrDefault()?.m_rpc;

        public static ZNetPeer FindPeer(ZRpc rpc) => ZNet.instance == null ? null : ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);

        public static bool IsAdmin(ZNetPeer peer) => peer != null && ZNet.m_adminList.Contains(peer.m_playerName);
    }
}
