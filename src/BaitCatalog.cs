/*
 * Reads a restricted YAML subset that describes baits into a catalog keyed by prefab name, and
 * turns that catalog into the bait-to-fish map that decides bites. Parse walks the text line by
 * line. It strips comments with Uncomment, decodes values with Scalar, and routes each line by its
 * indent: column 0 opens a bait, 2 spaces hold fields or section headers, and 4 spaces hold dashed
 * rows of the open section. Field checks and applies the recognized keys. Tier and NativeTier
 * place biomes and built-in bait prefabs on one shared 0 to 8 scale, which BuildAllowed uses to
 * merge lower tiers. Any FormatException is rethrown prefixed with the file name and the offending
 * line's position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FishermansFixes
{
    /// <summary>
    /// Tag object attached to each config entry's description; Order sorts entries within a
    /// section, and LiveConfig sets ReadOnly while server values are shown.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly; public int? Order; public bool? ShowRangeAsPercent;
    }

    /// <summary>
    /// One parsed bait. HasFish records that a fish section was written at all, even as fish: [],
    /// so an empty list still restricts the bait to catching nothing.
    /// </summary>
    internal sealed class BaitDefinition
    {
        internal string Name, Recipe = "";
        /// <summary>
        /// Level 0 means no Fishing level is needed; Tier stays -1 for a bait that is neither built
        /// in nor given a biome, which keeps it out of tier merging.
        /// </summary>
        internal int Level, Tier = -1;
        internal bool HasFish;
        internal readonly HashSet<string> Fish = new HashSet<string>(StringComparer.Ordinal);
    }

    internal sealed class BaitCatalog
    {
        /// <summary>
        /// Parse measures this limit in UTF-8 bytes, not characters.
        /// </summary>
        internal const int MaxBytes = 128 * 1024;
        internal readonly Dictionary<string, BaitDefinition> Baits = new Dictionary<string, BaitDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Shared catalog with no baits, used whenever bait rules are off or there is no text to
        /// parse.
        /// </summary>
        internal static readonly BaitCatalog Empty = new BaitCatalog();

        /// <summary>
        /// Only baits with a fish section get an entry, so every other bait is left to the game's
        /// own rule. With lower set and a known tier, fish listed under every bait of a smaller
        /// non-negative tier are added; a Swamp bait (2) gains Meadows (0) and Black Forest (1)
        /// fish, but not those of another tier-2 bait.
        /// </summary>
        internal Dictionary<string, HashSet<string>> BuildAllowed(bool lower)
        {
            Dictionary<string, HashSet<string>> map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, BaitDefinition> item in Baits)
            {
                if (!item.Value.HasFish) continue;
                // Copies the set so merging lower tiers never changes the bait's own Fish list.
                HashSet<string> allowed = new HashSet<string>(item.Value.Fish, StringComparer.Ordinal);
                if (lower && item.Value.Tier >= 0)
                    foreach (BaitDefinition other in Baits.Values)
                        if (other.Tier >= 0 && other.Tier < item.Value.Tier) allowed.UnionWith(other.Fish);
                map.Add(item.Key, allowed);
            }
            return map;
        }

        /// <summary>
        /// A requirement of 0 or less always passes; otherwise NaN fails, and level 29.9 against 30
        /// fails while 30.0 passes.
        /// </summary>
        internal static bool MeetsLevel(float effective, int required) { return required <= 0 || (!float.IsNaN(effective) && effective >= required); }

        /// <summary>
        /// Spaces and case are removed before matching, so "Black Forest" gives 1, and Mountain and
        /// Mountains both give 4; null becomes empty and throws as unknown.
        /// </summary>
        internal static int Tier(string biome)
        {
            switch ((biome ?? "").Replace(" ", "").ToLowerInvariant())
            {
            case "meadows": return 0; case "blackforest": return 1; case "swamp": return 2; case "ocean": return 3;
            case "mountain": case "mountains": return 4; case "plains": return 5; case "mistlands": return 6;
            case "ashlands": return 7; case "deepnorth": return 8;
            default: throw new FormatException("Unknown biome '" + biome + "'.");
            }
        }

        /// <summary>
        /// Exact, case-sensitive names; an explicit biome field later overrides this starting tier.
        /// </summary>
        internal static int NativeTier(string bait)
        {
            switch (bait)
            {
            case "FishingBait": return 0; case "FishingBaitForest": return 1; case "FishingBaitSwamp": return 2;
            case "FishingBaitOcean": return 3; case "FishingBaitCave": return 4; case "FishingBaitPlains": return 5;
            case "FishingBaitMistlands": return 6; case "FishingBaitAshlands": return 7;
            case "FishingBaitDeepNorth": return 8; default: return -1;
            }
        }

        /// <summary>
        /// Names are 1 to 128 characters long; char.IsLetterOrDigit also accepts non-ASCII letters
        /// and digits.
        /// </summary>
        internal static void ValidateName(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 128) throw new FormatException("Missing or oversized prefab name.");
            foreach (char c in s) if (!char.IsLetterOrDigit(c) && c != '_')
                throw new FormatException("Invalid prefab name '" + s + "'.");
        }

        internal static BaitCatalog Parse(string text)
        {
            if (text == null || System.Text.Encoding.UTF8.GetByteCount(text) > MaxBytes)
                throw new FormatException("baits.yaml exceeds 128 KiB.");
            BaitCatalog catalog = new BaitCatalog();
            BaitDefinition bait = null;
            string section = null;
            HashSet<string> fields = new HashSet<string>(StringComparer.Ordinal), sections = new HashSet<string>(StringComparer.Ordinal);
            // Strips a byte-order mark and turns CRLF and lone CR into LF, so each split piece is
            // exactly one line.
            string[] lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // started makes only a leading --- count as a document start; end is set by ... or {}
            // at column 0, after which any content throws.
            bool end = false, started = false;
            for (int index = 0; index < lines.Length; index++)
            {
                try
                {
                    string raw = lines[index];
                    // Tabs are rejected anywhere because indentation is counted in spaces only.
                    if (raw.IndexOf('\t') >= 0) throw new FormatException("Use spaces, not tabs.");
                    string content = Uncomment(raw).Trim();
                    if (content.Length == 0) continue;
                    int indent = raw.Length - raw.TrimStart(' ').Length;
                    // A --- that comes later falls through to the column-0 branch and fails there
                    // because it has no colon.
                    if (content == "---" && indent == 0 && !started) { started = true; continue; }
                    if ((content == "..." || content == "{}") && indent == 0) { end = true; continue; }
                    if (end) throw new FormatException("Multiple documents or fields after document end are not supported.");
                    started = true;
                    if (indent == 0)
                    {
                        int colon = content.IndexOf(':');
                        // The name line must end at its colon, so "FishingBait: x" is rejected,
                        // and colon < 1 rejects an empty name.
                        if (colon < 1 || content.Substring(colon + 1).Trim().Length != 0)
                            throw new FormatException("Start each bait with PrefabName: followed by indented fields.");
                        string name = Scalar(content.Substring(0, colon)); ValidateName(name);
                        // The 256 limit is checked before duplicates, so the 257th name fails even
                        // if it repeats an earlier one.
                        if (catalog.Baits.Count >= 256) throw new FormatException("At most 256 baits are allowed.");
                        if (catalog.Baits.ContainsKey(name)) throw new FormatException("Duplicate bait '" + name + "'.");
                        bait = new BaitDefinition { Name = name, Tier = NativeTier(name) };
                        // Per-bait duplicate tracking and the open section reset with each new
                        // bait.
                        catalog.Baits.Add(name, bait); fields.Clear(); sections.Clear(); section = null; continue;
                    }
                    if (bait == null) throw new FormatException("Start with a bait prefab name.");
                    if (indent == 2)
                    {
                        int colon = content.IndexOf(':'); if (colon < 1) throw new FormatException("Expected a field or section.");
                        string key = content.Substring(0, colon).Trim(), value = content.Substring(colon + 1).Trim();
                        if (key == "fish" || key == "basics")
                        {
                            if (!sections.Add(key)) throw new FormatException("Duplicate section '" + key + "'.");
                            // fish: [] declares an empty fish list; basics takes no inline value
                            // at all.
                            if (value.Length != 0 && !(key == "fish" && value == "[]")) throw new FormatException("Sections require indented rows; fish: [] is allowed.");
                            if (key == "fish") bait.HasFish = true; section = key; continue;
                        }
                        // A plain field at indent 2 closes any open section, so dashed rows after
                        // it fail.
                        section = null; Field(bait, fields, key, value); continue;
                    }
                    // Dashed rows need exactly 4 spaces and an open section.
                    if (indent != 4 || section == null || !content.StartsWith("- ", StringComparison.Ordinal))
                        throw new FormatException("Use 2 spaces for sections and 4 spaces for dashed rows.");
                    string row = content.Substring(2).Trim();
                    if (section == "fish")
                    {
                        string fish = Scalar(row); ValidateName(fish);
                        if (bait.Fish.Count >= 512) throw new FormatException("At most 512 fish per bait are allowed.");
                        if (!bait.Fish.Add(fish)) throw new FormatException("Duplicate fish '" + fish + "'.");
                    }
                    else
                    {
                        // basics rows share the field duplicate set with indent-2 fields, so biome
                        // cannot be given both ways.
                        int colon = row.IndexOf(':'); if (colon <= 0) throw new FormatException("Expected - field: value.");
                        Field(bait, fields, row.Substring(0, colon).Trim(), row.Substring(colon + 1).Trim());
                    }
                }
                catch (FormatException error) { throw new FormatException("baits.yaml:" + (index + 1) + ": " + error.Message); }
            }
            return catalog;
        }

        /// <summary>
        /// Values go through Scalar first, so quoted values are unwrapped and null or ~ become
        /// empty; an empty biome then fails as unknown.
        /// </summary>
        private static void Field(BaitDefinition bait, HashSet<string> seen, string key, string raw)
        {
            if (!seen.Add(key)) throw new FormatException("Duplicate field '" + key + "'.");
            string value = Scalar(raw);
            switch (key)
            {
            case "biome": bait.Tier = Tier(value); break;
            // An empty recipe is allowed and leaves Recipe empty; the result of Materials.Parse is
            // not kept, only the raw text.
            case "recipe": bait.Recipe = value; if (value.Length > 0) Materials.Parse(value); break;
            case "levelUnlock":
                // NumberStyles.None accepts digits only, so "+5", " 5" and "5.0" all fail, as does
                // an empty value.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out bait.Level) || bait.Level < 0 || bait.Level > 100)
                    throw new FormatException("levelUnlock must be a whole number from 0 to 100."); break;
            default: throw new FormatException("Unknown field '" + key + "'. Use biome, recipe, levelUnlock, or fish.");
            }
        }

        /// <summary>
        /// Cuts at the first # that starts the line or follows whitespace outside quotes. Inside
        /// double quotes a backslash skips the next character, and inside single quotes '' does not
        /// close the quote, so name: 'a # b' # note keeps 'a # b', and a#b is kept whole.
        /// </summary>
        private static string Uncomment(string s)
        {
            char quote = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == '\\' && quote == '"') i++; else if (c == quote) { if (quote == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i++; else quote = '\0'; } continue; }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '#' && (i == 0 || char.IsWhiteSpace(s[i - 1]))) return s.Substring(0, i);
            }
            return s;
        }

        /// <summary>
        /// Double-quoted values allow only \\ and \" escapes, so "a\"b" becomes a"b; single-quoted
        /// values turn '' into '. Plain values that start with a YAML indicator or contain ": " are
        /// refused.
        /// </summary>
        private static string Scalar(string s)
        {
            s = s.Trim();
            if (s == "null" || s == "~") return "";
            if (s.Length == 0) return s;
            char quote = s[0];
            if (quote == '\'' || quote == '"')
            {
                // A lone quote character, with length 1, counts as unclosed.
                if (s.Length < 2 || s[s.Length - 1] != quote) throw new FormatException("Unclosed quote.");
                string inner = s.Substring(1, s.Length - 2);
                if (quote == '\'') return inner.Replace("''", "'");
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < inner.Length; i++)
                {
                    char c = inner[i];
                    if (c == '\\') { if (++i == inner.Length) throw new FormatException("Incomplete escape."); c = inner[i]; if (c != '\\' && c != '"') throw new FormatException("Only escaped quotes and backslashes are supported."); }
                    else if (c == '"') throw new FormatException("Escape embedded quotes.");
                    sb.Append(c);
                }
                return sb.ToString();
            }
            if ("[{&*!%@`".IndexOf(s[0]) >= 0 || s.Contains(": ")) throw new FormatException("Unsupported scalar; use plain or quoted values.");
            return s;
        }
    }
}
