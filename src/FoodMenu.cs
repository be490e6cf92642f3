/*
 * An in-game editor window for per-item food and mead overrides and global multipliers, where all
 * edits go to a cloned draft rather than the live settings. Open builds sorted item lists from
 * FoodApplier and clones FoodTweaksPlugin.Active into _draft. Draw runs each GUI frame: it reloads
 * the draft when DataVersion changes and nothing is unsaved, then lays out the item list, the
 * detail pane and the bottom buttons. Edits set _dirty, and Apply either saves locally or hands
 * the data to FoodSync. Text typed into number boxes is buffered in _edit per field key, so input
 * that does not parse yet survives between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using ModHub;
using UnityEngine;

namespace FoodTweaks
{
    internal static class FoodMenu
    {
        /// <summary>
        /// Key passed to ModHubAPI.SetInputBlock; Open raises the block under it and Close lifts
        /// it.
        /// </summary>
        private const string Id = "foodtweaks";

        /// <summary>
        /// Layout sizes in scaled GUI units; RowH is the row pitch and Pad doubles as the 40-unit
        /// row height, so list rows sit 6 units apart.
        /// </summary>
        private const float W = 1000f, Pad = 40f, ListW = 320f, RowH = 46f, FieldH = 32f, Gap = 10f;

        private enum Kind { Food, Mead }

        /// <summary>
        /// One list row; Prefab (the game object name) is the key into the draft's Food and Mead
        /// dictionaries, while Name is only for display and sorting.
        /// </summary>
        private class Entry
        {
            public ItemDrop Drop;
            public string Prefab, Name;
            public Kind Kind;
        }

        /// <summary>
        /// Rows offered for a mead; DrawMead skips any key missing from that mead's original
        /// values, and keys ending in "Multiplier" count as neutral at 1 instead of 0.
        /// </summary>
        private static readonly Dictionary<string, string> MeadLabels = new Dictionary<string, string>
        {
            { FoodData.MTtl,               "Длительность, сек" },
            { "m_healthUpFront",           "Здоровье сразу" },
            { "m_healthOverTime",          "Здоровье за действие" },
            { "m_staminaUpFront",          "Выносливость сразу" },
            { "m_staminaOverTime",         "Выносливость за действие" },
            { "m_eitrUpFront",             "Эйтр сразу" },
            { "m_eitrOverTime",            "Эйтр за действие" },
            { "m_healthRegenMultiplier",   "Реген здоровья, ×" },
            { "m_staminaRegenMultiplier",  "Реген выносливости, ×" },
            { "m_eitrRegenMultiplier",     "Реген эйтра, ×" },
        };

        /// <summary>
        /// The five food stats edited for every food item, in display order.
        /// </summary>
        private static readonly (string key, string label)[] FoodFields =
        {
            (FoodData.FHealth, "Здоровье"), (FoodData.FStamina, "Выносливость"), (FoodData.FEitr, "Эйтр"),
            (FoodData.FDuration, "Длительность, сек"), (FoodData.FRegen, "Регенерация"),
        };

        /// <summary>
        /// Set by any draft edit and cleared by LoadDraft or a successful Apply; while set, Draw
        /// will not reload the draft, and Cancel/Apply are enabled.
        /// </summary>
        private static bool _dirty;
        private static FoodData _draft = new FoodData();
        /// <summary>
        /// DataVersion the draft was taken from; Draw compares it to spot settings that changed
        /// underneath the open window.
        /// </summary>
        private static int _loadedVersion = -1;

        private static List<Entry> _foods = new List<Entry>(), _meads = new List<Entry>();
        private static Entry _selected;

        private static Kind _tab = Kind.Food;
        private static string _search = "";
        private static bool _showAllMeadFields;
        private static Vector2 _listScroll, _rightScroll;
        /// <summary>
        /// Right-pane content height measured on the previous frame, since the scroll view must be
        /// sized before drawing; the first frame assumes 400.
        /// </summary>
        private static float _rightContentH = 400f;

        /// <summary>
        /// Raw text per field key ("food:…" or "mead:…") while the user types; it is cleared
        /// whenever the selection or draft is replaced, so boxes re-show draft values.
        /// </summary>
        private static readonly Dictionary<string, string> _edit = new Dictionary<string, string>();
        private static string _status;
        /// <summary>
        /// Time.unscaledTime until which _status replaces the bottom hint; SetStatus sets it 3
        /// seconds ahead.
        /// </summary>
        private static float _statusUntil;

        /// <summary>
        /// Row label styles, created once on the first DrawWindow; the selected variant differs
        /// only in its gold text colour.
        /// </summary>
        private static GUIStyle _rowLabel, _rowLabelSel;

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Does nothing without a local player; when FoodApplier.FoodItems is empty, ApplyAll is
        /// called before the lists are built from it.
        /// </summary>
        public static void Open()
        {
            if (Player.m_localPlayer == null) return;
            if (FoodApplier.FoodItems.Count == 0) FoodApplier.ApplyAll();

            BuildLists();
            LoadDraft();

            IsOpen = true;
            ModHubAPI.SetInputBlock(Id, true);
        }

        public static void Close()
        {
            IsOpen = false;
            // Buffered text is dropped on close; the draft itself stays, but Open reloads it
            // anyway.
            _edit.Clear();
            ModHubAPI.SetInputBlock(Id, false);
        }

        /// <summary>
        /// Per-frame check outside the GUI pass: closes the window when the local player is gone or
        /// Escape is pressed.
        /// </summary>
        public static void Update()
        {
            if (!IsOpen) return;
            if (Player.m_localPlayer == null) { Close(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Replaces the draft with a clone of the active settings, so nothing typed affects live
        /// values until Apply; any unsaved edits are discarded here.
        /// </summary>
        private static void LoadDraft()
        {
            _draft = FoodTweaksPlugin.Active.Clone();
            _dirty = false;
            _loadedVersion = FoodTweaksPlugin.DataVersion;
            _edit.Clear();
        }

        /// <summary>
        /// Entries are recreated on each open, so the old selection must be re-resolved by its
        /// ItemDrop rather than by reference.
        /// </summary>
        private static void BuildLists()
        {
            _foods = Make(FoodApplier.FoodItems, Kind.Food);
            _meads = Make(FoodApplier.MeadItems, Kind.Mead);

            // Unity's overloaded equality makes a destroyed ItemDrop compare equal to null, so a
            // selection whose item object is gone is dropped; if the item is no longer listed,
            // Find returns null and the pane falls back to general settings.
            if (_selected != null && _selected.Drop == null) _selected = null;
            // A kept selection points at its row in the rebuilt list, so the row shows as selected.
            if (_selected != null) _selected = (_selected.Kind == Kind.Food ? _foods : _meads).Find(e => e.Drop == _selected.Drop);
        }

        /// <summary>
        /// Skips null drops, localizes the item name when Localization exists (otherwise keeps the
        /// raw token), and sorts by name ignoring case in the current culture.
        /// </summary>
        private static List<Entry> Make(List<ItemDrop> items, Kind kind)
        {
            var list = new List<Entry>();
            foreach (var d in items)
            {
                if (d == null) continue;
                string raw = d.m_itemData.m_shared.m_name;
                string name = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                list.Add(new Entry { Drop = d, Prefab = d.gameObject.name, Name = name, Kind = kind });
            }
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return list;
        }

        /// <summary>
        /// With an empty search the tab's list itself is returned, not a copy. Otherwise the
        /// trimmed query is matched in the display name (culture-aware) or the prefab name
        /// (ordinal), both ignoring case. A search of only spaces trims to "", which matches every
        /// row.
        /// </summary>
        private static List<Entry> Filtered()
        {
            var src = _tab == Kind.Food ? _foods : _meads;
            if (string.IsNullOrEmpty(_search)) return src;
            string q = _search.Trim();
            return src.FindAll(e => e.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                                 || e.Prefab.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---------------- drawing ----------------

        public static void Draw()
        {
            if (!IsOpen) return;
            // Picks up settings that changed while the window is open, such as a server sync, but
            // only when there are no unsaved edits; with edits pending, the draft is kept and a
            // later Apply overwrites the newer data.
            if (!_dirty && _loadedVersion != FoodTweaksPlugin.DataVersion) LoadDraft();

            // BeginScaled returns the scaled screen size; the finally ensures EndScaled also runs
            // after an early return or exception inside DrawWindow.
            Vector2 screen = HubUI.BeginScaled();
            try { DrawWindow(screen); }
            finally { HubUI.EndScaled(); }
        }

        private static void DrawWindow(Vector2 screen)
        {
            if (_rowLabel == null)
            {
                _rowLabel = HubUI.NoWrap(HubUI.LabelStyle);
                _rowLabel.clipping = TextClipping.Clip;
                _rowLabelSel = new GUIStyle(_rowLabel);
                _rowLabelSel.normal.textColor = HubUI.GoldBright;
            }

            // Height is capped at 780, or the screen height minus 40 on smaller screens.
            float h = Mathf.Min(780f, screen.y - Pad);
            Rect win = HubUI.Centered(screen, W, h);
            HubUI.Window(win, "Food", false);

            if (HubUI.CloseButton(win)) { Close(); return; }

            // Back button: closes this window and reopens the hub.
            if (GUI.Button(new Rect(win.x + 22, win.y + 22, 30, 30), "<", HubUI.ButtonStyle))
            {
                Close();
                ModHubAPI.OpenHub();
                return;
            }

            // Edit permission is read once per frame and passed to both the detail pane and the
            // bottom buttons.
            bool can = FoodTweaksPlugin.CanEdit;

            // The content band leaves 88 units for the title and 110 for the bottom bar, whose
            // buttons sit at yMax - 96.
            float contentTop = win.y + 88f;
            float contentBottom = win.yMax - 110f;
            float innerX = win.x + Pad;

            DrawLeft(innerX, contentTop, contentBottom);

            // The right pane starts 30 units after the list and fills to the right padding: with W
            // 1000, rightX = win.x + 390 and rightW = 1000 - 40 - 390 = 570.
            float rightX = innerX + ListW + 30f;
            float rightW = win.xMax - Pad - rightX;
            Rect view = new Rect(rightX, contentTop, rightW, contentBottom - contentTop);
            DrawRight(view, can);

            DrawBottom(win, can);
        }
        private static void DrawLeft(float x, float y, float bottom)
        {
            // The general-settings tab counts as active whenever no item is selected; clicking it
            // clears the selection and buffered text.
            if (TabButton(new Rect(x, y, ListW, 36), "Общие настройки", _selected == null))
            { _selected = null; _edit.Clear(); }
            y += RowH;

            float half = 155f;
            // Switching tabs resets the list scroll but keeps the selection, so the right pane can
            // still show an item from the other tab.
            if (TabButton(new Rect(x, y, half, 34), "Еда (" + _foods.Count + ")", _tab == Kind.Food)) { _tab = Kind.Food; _listScroll = Vector2.zero; }
            if (TabButton(new Rect(x + half + Gap, y, half, 34), "Медовуха (" + _meads.Count + ")", _tab == Kind.Mead)) { _tab = Kind.Mead; _listScroll = Vector2.zero; }
            y += RowH - 2;

            _search = HubUI.TextField(new Rect(x, y, ListW, FieldH), _search);
            // Placeholder text is drawn over the field only while it is empty.
            if (string.IsNullOrEmpty(_search))
                GUI.Label(new Rect(x + Gap, y, 300, FieldH), "поиск...", HubUI.LabelDimStyle);
            y += FieldH + Gap;

            var items = Filtered();
            Rect view = new Rect(x, y, ListW, bottom - y);
            // Each row takes RowH of content height, with a minimum of the view height so the
            // scroll area never shrinks below the view.
            Rect content = new Rect(0, 0, ListW - 16, Mathf.Max(items.Count * RowH, view.height));

            // The draft dictionary for this tab decides which rows get the "changed" marker.
            var dict = _tab == Kind.Food ? _draft.Food : _draft.Mead;

            _listScroll = GUI.BeginScrollView(view, _listScroll, content, false, false, GUIStyle.none, GUIStyle.none);

            if (items.Count == 0)
                GUI.Label(new Rect(0, 0, ListW - 16, Pad), "Ничего не найдено", HubUI.LabelCenterStyle);

            for (int i = 0; i < items.Count; i++)
            {
                var e = items[i];
                Rect r = new Rect(0, i * RowH, ListW - 16, Pad);
                // Rows outside the visible scroll range are skipped: with scroll y 460 and view
                // height 300, row 5 (230–270) is skipped and row 10 (460–500) is drawn.
                if (r.yMax < _listScroll.y || r.y > _listScroll.y + view.height) continue;

                bool sel = _selected == e;
                bool hover = r.Contains(Event.current.mousePosition);
                HubUI.Slot(r, hover, sel);

                Sprite sprite = e.Drop.m_itemData.GetIcon();
                HubUI.DrawSprite(new Rect(r.x + 6, r.y + 4, FieldH, FieldH), sprite);

                // The name starts RowH past the row edge to clear the icon, and is 100 units
                // narrower to leave room for the marker.
                GUI.Label(new Rect(r.x + RowH, r.y, r.width - 100, r.height), e.Name, sel ? _rowLabelSel : _rowLabel);

                if (FoodData.Has(dict, e.Prefab))
                    GUI.Label(new Rect(r.xMax - 52, r.y, RowH, r.height), "<color=#E8C36A>изм.</color>", HubUI.LabelCenterStyle);

                // An invisible button covering the whole row makes a click anywhere select it;
                // selecting also clears buffered text and resets the right-pane scroll.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    _selected = e; _edit.Clear(); _rightScroll = Vector2.zero;
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// An active tab is drawn as a highlighted slot with a label rather than a button, so it
        /// always returns false and clicking it again does nothing.
        /// </summary>
        private static bool TabButton(Rect r, string text, bool active)
        {
            if (!active) return GUI.Button(r, text, HubUI.ButtonStyle);
            HubUI.Slot(r, false, true);
            GUI.Label(r, text, HubUI.TileLabelHoverStyle);
            return false;
        }

        /// <summary>
        /// GUI.enabled is saved and restored here because the section drawers set it from canEdit,
        /// and the content height measured after drawing sizes the next frame's scroll view.
        /// </summary>
        private static void DrawRight(Rect view, bool canEdit)
        {
            Rect content = new Rect(0, 0, view.width - 4, Mathf.Max(_rightContentH, view.height));
            _rightScroll = GUI.BeginScrollView(view, _rightScroll, content, false, false, GUIStyle.none, GUIStyle.none);

            float w = view.width - 4;
            float y = 0f;
            bool prevEnabled = GUI.enabled;

            if (_selected == null) DrawGlobal(w, ref y, canEdit);
            else if (_selected.Kind == Kind.Food) DrawFood(_selected, w, ref y, canEdit);
            else DrawMead(_selected, w, ref y, canEdit);

            GUI.enabled = prevEnabled;
            _rightContentH = y + Gap;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Chooses one status line by precedence: host first, then no server data, then admin, and
        /// otherwise a red read-only notice.
        /// </summary>
        private static void WhoLine(float w, ref float y)
        {
            string who;
            if (HubNet.IsServer) who = "Ты хост — изменения действуют для всех игроков.";
            else if (!FoodTweaksPlugin.HasServerData) who = "На сервере нет FoodTweaks — меняются только твои настройки.";
            else if (FoodTweaksPlugin.IsAdminOnServer) who = "Ты админ — изменения уйдут на сервер всем игрокам.";
            else who = "<color=#B03A34>Настройки сервера. Менять может только админ.</color>";

            GUI.Label(new Rect(0, y, w, 24), who, HubUI.LabelDimStyle);
            y += 34;
        }

        private static void DrawGlobal(float w, ref float y, bool canEdit)
        {
            HubUI.Header(new Rect(0, y, w, 30), "Общие настройки");
            y += 34;
            WhoLine(w, ref y);

            // Disables every control below while editing is not allowed; DrawRight restores the
            // previous state.
            GUI.enabled = canEdit;
            bool off = HubUI.Toggle(new Rect(0, y, w, 30), _draft.NoDegradation, "Еда не теряет силу со временем");
            if (off != _draft.NoDegradation) { _draft.NoDegradation = off; _dirty = true; }
            y += 30;
            GUI.Label(new Rect(32, y, w - 32, Pad), "Здоровье, выносливость и эйтр от еды держатся полными до самого конца действия.", HubUI.LabelDimStyle);
            y += 54;

            HubUI.Header(new Rect(0, y, w, 28), "Множители для всей еды");
            y += FieldH;
            Mult(w, ref y, "Здоровье", ref _draft.HealthMult);
            Mult(w, ref y, "Выносливость", ref _draft.StaminaMult);
            Mult(w, ref y, "Эйтр", ref _draft.EitrMult);
            Mult(w, ref y, "Длительность", ref _draft.DurationMult);
            Mult(w, ref y, "Регенерация", ref _draft.RegenMult);

            y += Gap;
            HubUI.Header(new Rect(0, y, w, 28), "Медовухи");
            y += FieldH;
            Mult(w, ref y, "Длительность", ref _draft.MeadDurationMult);

            y += Gap;
            // Counts of items with their own overrides in the draft.
            int nf = _draft.Food.Count, nm = _draft.Mead.Count;
            GUI.Label(new Rect(0, y, w, 44), $"Отдельно изменено: еды — {nf}, медовух — {nm}.\nМножители действуют поверх, в том числе на изменённые предметы.", HubUI.LabelDimStyle);
            y += 48;
        }

        /// <summary>
        /// Slider from 0.1 to 5, rounded to steps of 0.05: 1.23 × 20 = 24.6, which rounds to 25,
        /// giving 1.25. Mathf.Approximately keeps float noise from marking the draft dirty.
        /// </summary>
        private static void Mult(float w, ref float y, string label, ref float value)
        {
            float nv = HubUI.SliderText(new Rect(0, y, w, 30), label, value, 0.1f, 5f, $"x{value:0.##}", "0.##");
            nv = Mathf.Round(nv * 20f) / 20f;
            if (!Mathf.Approximately(nv, value)) { value = nv; _dirty = true; }
            y += Pad;
        }

        private static void ItemHeader(Entry e, float w, ref float y)
        {
            HubUI.Slot(new Rect(0, y, 72, 72), false, false);
            HubUI.DrawSprite(new Rect(6, y + 6, 60, 60), e.Drop.m_itemData.GetIcon());
            GUI.Label(new Rect(86, y + 6, w - 86, FieldH), e.Name, HubUI.HeaderStyle);
            GUI.Label(new Rect(86, y + 38, w - 86, 24), e.Prefab, HubUI.LabelDimStyle);
            y += 82;
        }

        private static void DrawFood(Entry e, float w, ref float y, bool canEdit)
        {
            ItemHeader(e, w, ref y);
            WhoLine(w, ref y);

            GUI.enabled = canEdit;

            foreach (var f in FoodFields)
            {
                // Vanilla comes from FoodApplier; over is null when the draft has no value for
                // this stat.
                float vanilla = FoodApplier.FoodVanilla(e.Prefab, f.key);
                float? over = FoodData.Get(_draft.Food, e.Prefab, f.key);

                // Durations also show minutes: a vanilla of 1800 displays as 1800 (30).
                string hint = f.key == FoodData.FDuration
                    ? $"ваниль: {vanilla:0} ({vanilla / 60f:0.#} мин)"
                    : $"ваниль: {vanilla:0.##}";

                // The "food:" prefix keeps these edit buffers apart from mead fields with similar
                // keys; the setter writes into the draft's food overrides for this prefab.
                FieldRow(w, ref y, "food:" + f.key, f.label, over, vanilla, hint, v => FoodData.Set(_draft.Food, e.Prefab, f.key, v));
            }

            y += Gap;

            // Final values are computed from the draft, so the preview includes unsaved edits and
            // the global multipliers.
            float fh = FoodApplier.FoodFinal(_draft, e.Prefab, FoodData.FHealth);
            float fs = FoodApplier.FoodFinal(_draft, e.Prefab, FoodData.FStamina);
            float fe = FoodApplier.FoodFinal(_draft, e.Prefab, FoodData.FEitr);
            float fd = FoodApplier.FoodFinal(_draft, e.Prefab, FoodData.FDuration);
            float fr = FoodApplier.FoodFinal(_draft, e.Prefab, FoodData.FRegen);

            GUI.Label(new Rect(0, y, w, 44), $"В игре (с общими множителями): здоровье {fh:0.#} · выносливость {fs:0.#} · эйтр {fe:0.#} · {fd / 60f:0.#} мин · реген {fr:0.#}", HubUI.LabelDimStyle);
            y += 48;

            // Resetting removes the prefab's whole override entry, not a single field.
            if (FoodData.Has(_draft.Food, e.Prefab))
            {
                if (HubUI.Button(new Rect(0, y, 240, 36), "Сбросить этот предмет"))
                {
                    _draft.Food.Remove(e.Prefab);
                    _edit.Clear();
                    _dirty = true;
                }
                y += RowH;
            }
        }

        private static void DrawMead(Entry e, float w, ref float y, bool canEdit)
        {
            ItemHeader(e, w, ref y);
            WhoLine(w, ref y);

            // Without original effect values there is nothing to compare against, so only a
            // message is shown.
            var orig = FoodApplier.GetMeadOrig(e.Prefab);
            if (orig == null)
            {
                GUI.Label(new Rect(0, y, w, 30), "Нет данных об эффекте.", HubUI.LabelDimStyle);
                y += 34;
                return;
            }

            // The show-all toggle only changes the view, so it stays enabled even when editing is
            // not allowed; toggling it drops buffered text.
            GUI.enabled = true;
            bool show = HubUI.Toggle(new Rect(0, y, w, 28), _showAllMeadFields, "Показать все поля");
            if (show != _showAllMeadFields) { _showAllMeadFields = show; _edit.Clear(); }
            y += 38;

            GUI.enabled = canEdit;

            int shown = 0;
            foreach (var label in MeadLabels)
            {
                string key = label.Key;
                if (!orig.TryGetValue(key, out float vanilla)) continue;

                float? over = FoodData.Get(_draft.Mead, e.Prefab, key);
                // A field is shown by default when it is the duration, or when its vanilla value
                // is non-neutral (not 1 for multipliers, not 0 otherwise), or when it is
                // overridden: a vanilla health-regen multiplier of 1 stays hidden until overridden
                // or show-all is on.
                bool mult = key.EndsWith("Multiplier");
                bool meaningful = key == FoodData.MTtl || (mult ? !Mathf.Approximately(vanilla, 1f) :
                                                                  !Mathf.Approximately(vanilla, 0f));
                if (!_showAllMeadFields && !meaningful && over == null) continue;

                string hint = key == FoodData.MTtl ? $"ваниль: {vanilla:0} ({vanilla / 60f:0.#} мин)" : $"ваниль: {vanilla:0.##}";
                FieldRow(w, ref y, "mead:" + key, label.Value, over, vanilla, hint, v => FoodData.Set(_draft.Mead, e.Prefab, key, v));
                shown++;
            }

            // The count includes the duration row, so one or fewer shown means the mead has no
            // other non-neutral field, and a hint is drawn instead.
            if (shown <= 1 && !_showAllMeadFields)
            {
                GUI.Label(new Rect(0, y, w, Pad), "У этой медовухи другой эффект (например, сопротивление) — меняется только длительность. Включи «Показать все поля», чтобы добавить ей восстановление.", HubUI.LabelDimStyle);
                y += 44;
            }

            y += Gap;
            GUI.Label(new Rect(0, y, w, 44), $"Длительность — это и кулдаун: пока эффект действует, такую же медовуху выпить нельзя. Общий множитель длительности медовух: x{_draft.MeadDurationMult:0.##}.", HubUI.LabelDimStyle);
            y += 48;

            if (FoodData.Has(_draft.Mead, e.Prefab))
            {
                if (HubUI.Button(new Rect(0, y, 240, 36), "Сбросить этот предмет"))
                {
                    _draft.Mead.Remove(e.Prefab);
                    _edit.Clear();
                    _dirty = true;
                }
                y += RowH;
            }
        }

        /// <summary>
        /// The label takes 34% of the width and the box 20%. The box shows the override or, failing
        /// that, the vanilla value. Entering the vanilla value clears the override instead of
        /// storing it, and negatives are clamped to 0: with vanilla 20, typing 25 stores 25 and
        /// typing 20 stores null.
        /// </summary>
        private static void FieldRow(float w, ref float y, string key, string label, float? overrideValue, float vanilla, string vanillaText, Action<float?> set)
        {
            float labelW = w * 0.34f;
            float boxW = w * 0.20f;

            GUI.Label(new Rect(0, y, labelW, FieldH), label, HubUI.LabelStyle);

            float current = overrideValue ?? vanilla;
            var nv = NumberField(new Rect(labelW, y, boxW, FieldH), key, current);

            if (nv != null && !Mathf.Approximately(nv.Value, current))
            {
                set(Mathf.Approximately(nv.Value, vanilla) ? null : Mathf.Max(0f, nv.Value));
                _dirty = true;
            }

            // The status text gets the "changed" marker only while an override exists.
            string status = overrideValue != null ? "<color=#E8C36A>изм.</color>  " + vanillaText : vanillaText;
            GUI.Label(new Rect(labelW + boxW + 12, y, w - labelW - boxW - 96, FieldH), status, HubUI.LabelDimStyle);

            // The reset button appears only when overridden; its edit buffer is also removed so
            // the box falls back to the vanilla value.
            if (overrideValue != null && GUI.Button(new Rect(w - 80, y, 78, FieldH), "сброс", HubUI.ButtonStyle))
            {
                set(null);
                _edit.Remove(key);
                _dirty = true;
            }

            y += RowH - 4;
        }

        /// <summary>
        /// Shows the buffered text if any, otherwise the current value in invariant format with up
        /// to 3 decimals. A value is returned only on a frame where the text changed and parsed
        /// (commas are accepted as decimal points); text like "-" is kept in the buffer but returns
        /// null. Once the text is unchanged and the box has lost focus, the buffer is dropped.
        /// </summary>
        private static float? NumberField(Rect r, string key, float current)
        {
            string ctrl = "ft_" + key;
            if (!_edit.TryGetValue(key, out string s)) s = current.ToString("0.###", CultureInfo.InvariantCulture);

            // Each field gets a unique control name so the focus check below can tell whether this
            // box still has focus.
            GUI.SetNextControlName(ctrl);
            string ns = GUI.TextField(r, s, HubUI.TextFieldStyle);

            if (ns != s)
            {
                _edit[key] = ns;
                if (float.TryParse(ns.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return v;
            }
            else if (GUI.GetNameOfFocusedControl() != ctrl) _edit.Remove(key);

            return null;
        }

        /// <summary>
        /// Three buttons aligned right, starting at x = xMax - 40 - 570 - 20; each enabled state is
        /// combined with the caller's.
        /// </summary>
        private static void DrawBottom(Rect win, bool canEdit)
        {
            const float bw = 190, bh = Pad;
            bool prevEnabled = GUI.enabled;
            float y = win.yMax - 96f;
            float x = win.xMax - Pad - bw * 3 - 20;

            GUI.enabled = prevEnabled && canEdit;
            if (HubUI.Button(new Rect(x, y, bw, bh), "Всё как в ванилле"))
            {
                // Replaces the draft with default FoodData; like any edit, it only takes effect
                // after Apply.
                _draft = new FoodData();
                _edit.Clear();
                _dirty = true;
            }

            GUI.enabled = prevEnabled && _dirty;
            // Cancel reloads the draft from the active settings, discarding edits.
            if (HubUI.Button(new Rect(x + bw + Gap, y, bw, bh), "Отменить")) LoadDraft();

            GUI.enabled = prevEnabled && canEdit && _dirty;
            if (HubUI.Button(new Rect(x + (bw + Gap) * 2, y, bw, bh), _dirty ? "Применить *" : "Применить")) Apply();

            GUI.enabled = prevEnabled;

            // Hint precedence: a recent status for 3 seconds, then the unsaved-changes notice,
            // then the Escape reminder.
            string hint = Time.unscaledTime < _statusUntil ? _status : (_dirty ? "Есть несохранённые изменения" : "Esc — закрыть");
            GUI.Label(new Rect(win.x + Pad, y, x - win.x - Pad - Gap, bh), hint, HubUI.LabelDimStyle);
        }

        /// <summary>
        /// The draft is cloned so later edits cannot change what was saved or sent.
        /// </summary>
        private static void Apply()
        {
            var data = _draft.Clone();

            // The host, or a client whose server has no FoodTweaks data, saves locally; any other
            // client sends to the server, and when no server connection is found the draft stays
            // dirty and nothing is recorded.
            if (HubNet.IsServer || !FoodTweaksPlugin.HasServerData)
            {
                FoodTweaksPlugin.SaveLocal(data);
                SetStatus("Сохранено и применено");
            }
            else if (FoodSync.SendToServer(data))
            {
                SetStatus("Отправлено на сервер");
            }
            else
            {
                SetStatus("Нет связи с сервером");
                return;
            }

            // After saving or sending, the current version is recorded and the draft is clean, so
            // a later DataVersion change reloads it in Draw.
            _dirty = false;
            _loadedVersion = FoodTweaksPlugin.DataVersion;
        }

        private static void SetStatus(string text)
        {
            _status = text;
            _statusUntil = Time.unscaledTime + 3f;
        }
    }

    /// <summary>
    /// While the menu is open, TextInput.IsVisible reports true to every caller.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class Patch_TextInput_IsVisible
    {
        private static void Postfix(ref bool __result)
        {
            if (FoodMenu.IsOpen) __result = true;
        }
    }
}
