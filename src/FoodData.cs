/*
 * Holds the edit settings: per-item overrides for foods and meads, global multipliers and the
 * degradation switch. Static helpers read and write the nested prefab-to-field maps. A line-based
 * text form saves and restores the settings, and Clone uses it to produce a deep copy.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FoodTweaks
{
    internal class FoodData
    {
        // Edited fields per item: prefab -> (field -> value)
        public readonly Dictionary<string, Dictionary<string, float>> Food = new Dictionary<string, Dictionary<string, float>>();
        public readonly Dictionary<string, Dictionary<string, float>> Mead = new Dictionary<string, Dictionary<string, float>>();

        // Food fields
        public const string FHealth = "health";
        public const string FStamina = "stamina";
        public const string FEitr = "eitr";
        public const string FDuration = "duration";
        public const string FRegen = "regen";
        // Mead fields
        public const string MTtl = "ttl";

        /// <summary>
        /// The multipliers default to 1, which leaves values unchanged; Parse keeps these defaults
        /// for any key it does not find.
        /// </summary>
        public bool NoDegradation;
        public float HealthMult = 1f;
        public float StaminaMult = 1f;
        public float EitrMult = 1f;
        public float DurationMult = 1f;
        public float RegenMult = 1f;
        public float MeadDurationMult = 1f;

        /// <summary>
        /// Returns null when either the prefab or the field is missing; callers read null as "use
        /// the original value".
        /// </summary>
        public static float? Get(Dictionary<string, Dictionary<string, float>> d, string prefab, string field)
        {
            Dictionary<string, float> inner;
            float v;
            return d.TryGetValue(prefab, out inner) && inner.TryGetValue(field, out v) ? v : null;
        }

        /// <summary>
        /// Passing null removes the field, and it also removes the prefab once no fields remain.
        /// </summary>
        public static void Set(Dictionary<string, Dictionary<string, float>> d, string prefab, string field, float? value)
        {
            if (value == null)
            {
                Dictionary<string, float> inner;
                if (d.TryGetValue(prefab, out inner))
                {
                    inner.Remove(field);
                    // Removing empty entries keeps Has accurate and keeps prefabs with no fields
                    // out of the serialized text.
                    if (inner.Count == 0) d.Remove(prefab);
                }
                return;
            }
            Dictionary<string, float> e;
            if (!d.TryGetValue(prefab, out e)) d[prefab] = e = new Dictionary<string, float>();
            e[field] = value.Value;
        }

        /// <summary>
        /// True only when the prefab has at least one edited field.
        /// </summary>
        public static bool Has(Dictionary<string, Dictionary<string, float>> d, string prefab)
        {
            Dictionary<string, float> inner;
            return d.TryGetValue(prefab, out inner) && inner.Count > 0;
        }

        /// <summary>
        /// Uses exact comparison, so a multiplier of 1.0001 counts as a change.
        /// </summary>
        public bool HasGlobalChanges =>
            NoDegradation || HealthMult != 1f || StaminaMult != 1f || EitrMult != 1f ||
            DurationMult != 1f || RegenMult != 1f || MeadDurationMult != 1f;

        /// <summary>
        /// A deep copy made by a round trip through text; it is exact because F writes floats in
        /// round-trip form.
        /// </summary>
        public FoodData Clone() { return Parse(Serialize()); }

        /// <summary>
        /// Round-trip "R" formatting with the invariant culture always writes '.' as the decimal
        /// point, matching the culture Parse reads with.
        /// </summary>
        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        // Line format: version, then key=value lines. Keys: "nodegrade" (0/1),
        // "mult.health|stamina|eitr|duration|regen|meadduration", "food|<prefab>|<field>",
        // "mead|<prefab>|<field>".
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append("v1\n");
            sb.Append("nodegrade=").Append(NoDegradation ? "1" : "0").Append('\n');
            sb.Append("mult.health=").Append(F(HealthMult)).Append('\n');
            sb.Append("mult.stamina=").Append(F(StaminaMult)).Append('\n');
            sb.Append("mult.eitr=").Append(F(EitrMult)).Append('\n');
            sb.Append("mult.duration=").Append(F(DurationMult)).Append('\n');
            sb.Append("mult.regen=").Append(F(RegenMult)).Append('\n');
            sb.Append("mult.meadduration=").Append(F(MeadDurationMult)).Append('\n');
            Write(sb, "food", Food);
            Write(sb, "mead", Mead);
            return sb.ToString();
        }

        /// <summary>
        /// Sorting by prefab and then field gives stable output for the same data, one line each,
        /// such as "food|X|health=40".
        /// </summary>
        private static void Write(StringBuilder sb, string kind, Dictionary<string, Dictionary<string, float>> d)
        {
            foreach (var kv in d.OrderBy(k => k.Key))
                foreach (var f in kv.Value.OrderBy(k => k.Key))
                    sb.Append(kind).Append('|').Append(kv.Key).Append('|').Append(f.Key).Append('=').Append(F(f.Value)).Append('\n');
        }

        /// <summary>
        /// Lenient reader: lines it cannot use are skipped rather than reported, and a repeated key
        /// keeps its last value.
        /// </summary>
        public static FoodData Parse(string text)
        {
            var fd = new FoodData();
            if (string.IsNullOrEmpty(text)) return fd;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // Trimming also strips a trailing '\r', so text with CRLF line endings parses the
                // same way.
                if (line.Length == 0 || line.StartsWith("#") || line == "v1") continue;
                int eq = line.IndexOf('=');
                // Lines without '=', and lines whose key is empty because '=' comes first, are
                // skipped.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var val = line.Substring(eq + 1).Trim();
                float f;
                // Any line with a non-numeric value is dropped, including override lines.
                if (!float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) continue;
                // Global keys are matched first; for "nodegrade", any non-zero number means true.
                switch (key)
                {
                    case "nodegrade": fd.NoDegradation = f != 0f; continue;
                    case "mult.health": fd.HealthMult = f; continue;
                    case "mult.stamina": fd.StaminaMult = f; continue;
                    case "mult.eitr": fd.EitrMult = f; continue;
                    case "mult.duration": fd.DurationMult = f; continue;
                    case "mult.regen": fd.RegenMult = f; continue;
                    case "mult.meadduration": fd.MeadDurationMult = f; continue;
                }
                // Other keys must split into exactly three parts with kind "food" or "mead"; the
                // field name is stored as written, without checking it.
                var parts = key.Split('|');
                if (parts.Length != 3) continue;
                if (parts[0] == "food") Set(fd.Food, parts[1], parts[2], f);
                else if (parts[0] == "mead") Set(fd.Mead, parts[1], parts[2], f);
            }
            return fd;
        }
    }
}
