/*
 * Loads object data from a w3x2lni table folder into seven per-kind dictionaries plus a
 * standard-name table, and resolves raw codes to display names. LoadFromNear loads the standard
 * names beside the executable first. It then climbs from the script's folder to the first table
 * directory and parses each kind's ini through ReadIni into ObjEntry records. Loaded, StdCount,
 * Total, Error and SourceNote record what was found. NameOf searches custom objects before
 * standard names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck
{
    // 物编数据（w3x2lni 工程里的 table\*.ini）加上随 exe 带的标准对象名表（标准对象名.txt，每行 代码=名字）。
    internal class ObjTable
    {
        public Dictionary<string, ObjEntry> Unit = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Ability = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Item = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Buff = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Upgrade = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Destructable = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        public Dictionary<string, ObjEntry> Doodad = new Dictionary<string, ObjEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Raw code → name from the standard-name file; a repeated code keeps its last value.
        /// </summary>
        public Dictionary<string, string> StdName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set once any kind's ini parses without an exception. LoadFromNear returns null when
        /// neither this nor StdCount is set.
        /// </summary>
        public bool Loaded;
        public int StdCount;
        public int Total;
        /// <summary>
        /// Per-file parse errors joined with a full-width semicolon, or the message of an exception
        /// raised while searching folders.
        /// </summary>
        public string Error = "";
        public string SourceNote = "";

        // 七张物编表的名字（lni 的 table\<名>.ini）
        public static readonly string[] Kinds = { "unit", "ability", "item", "buff", "upgrade", "destructable", "doodad" };

        /// <summary>
        /// Maps a name from Kinds to its dictionary. Any other text gives null, so callers must
        /// pass one of Kinds.
        /// </summary>
        public Dictionary<string, ObjEntry> TableOf(string file)
        {
            switch (file)
            {
                case "unit": return Unit;
                case "ability": return Ability;
                case "item": return Item;
                case "buff": return Buff;
                case "upgrade": return Upgrade;
                case "destructable": return Destructable;
                case "doodad": return Doodad;
            }
            return null;
        }

        // 脚本所在目录起向上 3 层找 table\*.ini（w3x2lni 工程：<工程>\map\war3map.j 与 <工程>\table\）
        public static ObjTable LoadFromNear(string jPath)
        {
            var t = new ObjTable();
            // Standard names load before the folder search, so a table can still be returned when
            // no table directory exists.
            t.LoadStdNames();
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(jPath));
                // Tries the script's own folder and at most two parents. For C:\p\map\war3map.j it
                // tries C:\p\map\table, then C:\p\table, then C:\table. It stops at the first
                // folder that exists, even if that folder holds none of the ini files.
                for (int up = 0; up < 3 && dir != null; up++, dir = Path.GetDirectoryName(dir))
                {
                    string tdir = Path.Combine(dir, "table");
                    if (!Directory.Exists(tdir)) continue;
                    t.LoadIniDir(tdir);
                    break;
                }
            }
            catch (Exception ex) { t.Error = ex.Message; }
            // Null means neither a table nor any standard name was loaded.
            return t.Loaded || t.StdCount > 0 ? t : null;
        }

        public void LoadStdNames()
        {
            // The name file is looked up in the executable's base directory, not the working
            // directory. A missing file leaves StdName empty and StdCount at zero.
            string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "标准对象名.txt");
            if (!File.Exists(p)) return;
            foreach (string raw in File.ReadAllLines(p, Encoding.UTF8))
            {
                string ln = raw.Trim();
                int eq = ln.IndexOf('=');
                // Skips blank lines, # comments and lines with nothing before '='. For example, '
                // h001 = Knight ' gives key h001 and value Knight, while '=x' is skipped because
                // eq is 0.
                if (ln.Length == 0 || ln.StartsWith("#", StringComparison.Ordinal) || eq <= 0) continue;
                StdName[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
            }
            StdCount = StdName.Count;
        }

        public void LoadIniDir(string tdir)
        {
            // A missing ini is skipped silently. A failing one is appended to Error, and the
            // remaining kinds still load.
            foreach (string kind in Kinds)
            {
                string p = Path.Combine(tdir, kind + ".ini");
                if (!File.Exists(p)) continue;
                try { ReadIni(Program.ReadSmart(p), TableOf(kind)); Loaded = true; }
                catch (Exception ex) { Error += (Error.Length > 0 ? "；" : "") + kind + ".ini: " + ex.Message; }
            }
            // Recounts all seven tables, including entries loaded earlier into this instance.
            CountTotal();
            // SourceNote names the folder only when Loaded is set.
            if (Loaded) SourceNote = tdir;
        }

        public void CountTotal()
        {
            Total = 0;
            foreach (string kind in Kinds) Total += TableOf(kind).Count;
        }

        // lni：[代码] 段；键 = 值；值是 "字符串"、数字、{ 多级列表 } 或 [=[ 多行 ]=]；-- 注释是下一个键的中文名
        public static void ReadIni(string text, Dictionary<string, ObjEntry> into)
        {
            ObjEntry cur = null;
            string label = "";
            // Normalizing CRLF first lets multi-line blocks be rejoined with plain \n.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i].Trim();
                if (ln.Length == 0) continue;
                // A -- line becomes the pending label for the next key. A later -- line replaces
                // it, and a section header clears it.
                if (ln.StartsWith("--", StringComparison.Ordinal)) { label = ln.Substring(2).Trim(); continue; }
                if (ln.StartsWith("[", StringComparison.Ordinal) && ln.EndsWith("]", StringComparison.Ordinal))
                {
                    // Surrounding quotes are dropped, so ['A001'] and [A001] both give A001. A
                    // repeated code replaces the earlier entry.
                    string id = ln.Substring(1, ln.Length - 2).Trim().Trim('\'', '"');
                    cur = new ObjEntry { Id = id };
                    into[id] = cur;
                    label = "";
                    continue;
                }
                int eq = ln.IndexOf('=');
                // Key lines before the first section, or with nothing before '=', are ignored.
                if (cur == null || eq <= 0) continue;
                string key = ln.Substring(0, eq).Trim();
                string val = ln.Substring(eq + 1).Trim();
                // Values opening with { or [=[ may span lines. Following raw, untrimmed lines are
                // appended until the closer appears or the text runs out.
                if (val.StartsWith("[=[", StringComparison.Ordinal) || val.StartsWith("{", StringComparison.Ordinal))
                {
                    string close = val.StartsWith("{", StringComparison.Ordinal) ? "}" : "]=]";
                    var sb = new StringBuilder(val);
                    while (!EndsBlock(sb.ToString(), close) && i + 1 < lines.Length) sb.Append('\n').Append(lines[++i]);
                    val = sb.ToString();
                    // A list is flattened by JoinList. A long string keeps only the text between
                    // [=[ and the last ]=], with edge newlines trimmed, so '[=[\nab\n]=]' gives
                    // 'ab'.
                    val = close == "}" ? JoinList(val) : val.Substring(3, Math.Max(0, val.LastIndexOf("]=]", StringComparison.Ordinal) - 3)).Trim('\n');
                }
                else val = Unquote(val);
                // Name is stored both in Name and in F. EditorSuffix goes only to Suffix, and keys
                // starting with _ never reach F.
                if (key == "Name") cur.Name = val;
                if (key == "EditorSuffix") cur.Suffix = val;
                else if (!key.StartsWith("_", StringComparison.Ordinal)) cur.F[key] = val;
                // The pending label attaches to whichever key follows it, even one not stored in
                // F.
                if (label.Length > 0) cur.Labels[key] = label;
                label = "";
            }
        }

        private static bool EndsBlock(string s, string close)
        {
            // A list ends once the gathered text ends in }. A long string ends once ]=] appears
            // after the three opening characters.
            return close == "}" ? s.TrimEnd().EndsWith("}", StringComparison.Ordinal) : s.IndexOf("]=]", 3, StringComparison.Ordinal) >= 0;
        }

        // { "a", "b", } → a / b（多级数据逐级列出）
        private static string JoinList(string block)
        {
            // Strips the outer braces, then treats each line as one item with its trailing comma
            // removed. For example, '{\n"a",\n"b",\n}' gives 'a / b'.
            string inner = block.Trim().TrimStart('{').TrimEnd('}');
            var parts = new List<string>();
            foreach (string p in inner.Split('\n'))
            {
                string x = p.Trim().TrimEnd(',').Trim();
                if (x.Length > 0) parts.Add(Unquote(x));
            }
            return string.Join(" / ", parts.ToArray());
        }

        private static string Unquote(string v)
        {
            // Only a value wrapped in double quotes is unwrapped, turning \" into a quote and \n
            // into a newline. Numbers and other text pass through unchanged.
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') return v.Substring(1, v.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
            return v;
        }

        // 自定义对象的名字优先，其次标准对象名；都没有是 ""
        public string NameOf(string rawcode)
        {
            if (string.IsNullOrEmpty(rawcode)) return "";
            // Search order is unit, item, ability, buff, upgrade, destructable, doodad. An entry
            // with an empty Name is passed over, so a later table or the standard names can
            // answer.
            foreach (var d in new[] { Unit, Item, Ability, Buff, Upgrade, Destructable, Doodad })
            {
                ObjEntry e;
                if (d.TryGetValue(rawcode, out e) && e.Name.Length > 0) return e.Name;
            }
            string s;
            return StdName.TryGetValue(rawcode, out s) ? s : "";
        }
    }
}
