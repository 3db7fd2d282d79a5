/*
 * Reads a binary trigger file (four-byte magic "WTG!", version 7) and turns each trigger into a
 * tree of events, conditions and actions, then into indented text lines, a search key, a list of
 * referenced gg_trg_ names and a list of call sites. Load first calls LoadTriggerData, which fills
 * the static UI table of definitions (argument types, titles, templates, categories) from text
 * files found under Roots(). The binary reader depends on that table to know how many arguments
 * each entry carries, so an unknown name stops parsing. Reading goes through the static cursor r,
 * which ReadArg, ReadEca and ReadEcas all advance, and ReadCompact and ReadLni swap UI out while
 * they build their own tables. Rendering helpers print nodes either as "title (args)" or through
 * ${} templates, and ExtractCalls walks action groups to record trigger calls with their parameter
 * passes and gating conditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // 读取 war3map.wtg（魔兽III 触发器文件），把触发器从二进制
    // 变成按 ECA 树展开的可读文本，供「触发器」标签页展示与搜索。
    internal static class WtgLoader
    {
        /// <summary>
        /// WalkCall matches this name to record a call site, and MULTI gives it a single child
        /// group labelled 动作.
        /// </summary>
        const string FN_RUN = "YDWEExecuteTriggerMultiple";      // 调用触发器
        const string FN_SETLOCAL = "YDWESetAnyTypeLocalVariable"; // 给被调触发器的入参赋值
        const string FN_SETARRAY = "YDWESetAnyTypeLocalArray";    // 给变量数组元素赋值
        const string FN_GETLOCAL = "YDWEGetAnyTypeLocalVariable"; // 读取当前触发器的局部变量
        const string FN_IF = "IfThenElseMultiple";                // 如果/那么/否则
        const string FN_OR = "OrMultiple";                        // 条件 或
        const string FN_AND = "AndMultiple";                      // 条件 且

        // 顶层 ECA 类型 0/1/2 的中文标签
        static string TypeLabel(int type) { return type == 0 ? "事件" : type == 1 ? "条件" : "动作"; }

        /// <summary>
        /// Bucket keys in a fixed order. ReadLni reads one "&lt;key&gt;.txt" per entry, and Lookup
        /// and TitleOf search the buckets in this order, so a name defined in several buckets
        /// resolves to the event one first, then condition, action, call.
        /// </summary>
        static readonly string[] TYPES = { "event", "condition", "action", "call" };

        // TriggerData.txt 的段名 → 类型桶
        static readonly Dictionary<string, string> SECT_TYPE = new Dictionary<string, string>
        {
            { "TriggerEvents", "event" },
            { "TriggerConditions", "condition" },
            { "TriggerActions", "action" },
            { "TriggerCalls", "call" },
        };

        // TriggerStrings.txt 的段名 → 类型桶
        static readonly Dictionary<string, string> STR_SECT = new Dictionary<string, string>
        {
            { "TriggerEventStrings", "event" },
            { "TriggerConditionStrings", "condition" },
            { "TriggerActionStrings", "action" },
            { "TriggerCallStrings", "call" },
        };

        /// <summary>
        /// Labels for the child groups of block-like functions, indexed by childId. For FN_IF,
        /// childId 0 gets 条件, 1 gets 动作 and 2 gets 否则. A name not listed here, or a childId past
        /// the array's end, falls back to "列表". WalkCall and CollectGates compare against exactly
        /// these label strings.
        /// </summary>
        static readonly Dictionary<string, string[]> MULTI = new Dictionary<string, string[]>
        {
            { "YDWERegionMultiple", new[] { "动作" } },
            { "YDWEEnumUnitsInRangeMultiple", new[] { "动作" } },
            { "YDWEForLoopLocVarMultiple", new[] { "动作" } },
            { "YDWETimerStartMultiple", new[] { "动作", "动作" } },
            { "YDWERegisterTriggerMultiple", new[] { "事件", "动作", "动作" } },
            { FN_RUN, new[] { "动作" } },
            { FN_IF, new[] { "条件", "动作", "否则" } },
            { "ForLoopAMultiple", new[] { "动作" } },
            { "ForLoopBMultiple", new[] { "动作" } },
            { "ForLoopVarMultiple", new[] { "动作" } },
            { "ForGroupMultiple", new[] { "动作" } },
            { "EnumDestructablesInRectAllMultiple", new[] { "动作" } },
            { "EnumDestructablesInCircleBJMultiple", new[] { "动作" } },
            { "ForForceMultiple", new[] { "动作" } },
            { "EnumItemsInRectBJMultiple", new[] { "动作" } },
            { FN_AND, new[] { "条件" } },
            { FN_OR, new[] { "条件" } },
        };

        /// <summary>
        /// One definition. Args holds argument type names in order with "nothing" removed, and
        /// ReadEcaInto reads exactly Args.Count arguments from the binary, so a wrong count shifts
        /// every later read.
        /// </summary>
        class UiDef
        {
            public string Name = "";
            public string Title = "";
            public string Template = "";
            public string Category = "";
            public List<string> Args = new List<string>();
        }

        // ---------- 触发器定义加载 ----------

        static Dictionary<string, Dictionary<string, UiDef>> UI = NewUi();
        /// <summary>
        /// Full path of each definition file actually read, plus a note when extra definitions are
        /// merged; reset at the start of each LoadTriggerData.
        /// </summary>
        internal static List<string> LoadLog = new List<string>();

        /// <summary>
        /// One ordinal-keyed bucket per TYPES entry. Ensure and MergeInto index buckets directly,
        /// so only these four keys are valid type keys.
        /// </summary>
        static Dictionary<string, Dictionary<string, UiDef>> NewUi()
        {
            var d = new Dictionary<string, Dictionary<string, UiDef>>(StringComparer.Ordinal);
            foreach (var t in TYPES) d[t] = new Dictionary<string, UiDef>(StringComparer.Ordinal);
            return d;
        }

        /// <summary>
        /// Returns null instead of throwing when either the bucket or the name is missing.
        /// </summary>
        static UiDef Get(string type, string name)
        {
            Dictionary<string, UiDef> m;
            UiDef o;
            return UI.TryGetValue(type, out m) && m.TryGetValue(name, out o) ? o : null;
        }

        /// <summary>
        /// Creates a definition with only Name set, so readers can tell an unfilled Title or
        /// Template by its empty string.
        /// </summary>
        static UiDef Ensure(string type, string name)
        {
            var m = UI[type];
            UiDef o;
            if (!m.TryGetValue(name, out o)) { o = new UiDef { Name = name }; m[name] = o; }
            return o;
        }

        /// <summary>
        /// Roots are listed in priority order, with the bundled folder beside the executable first.
        /// The list is rebuilt on each call, and roots that don't contain a file are passed over by
        /// LoadText's existence check.
        /// </summary>
        static List<string> Roots()
        {
            var roots = new List<string>();
            // 程序自带的定义文件夹（随工具分发）
            try
            {
                var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TriggerData");
                if (Directory.Exists(bundled)) roots.Add(bundled);
            }
            catch { }
            // 开发机上的路径兜底（发行包里没有这俩目录就自动跳过）
            roots.Add(@"E:\Warcraft III Frozen Throne\KKWE插件 2309\share\mpq");
            // Second fixed fallback root; it is tried only after the two roots above.
            roots.Add(@"E:\Warcraft III Frozen Throne\w3x2lni_zhCN_v2.5.2\data\zhCN-1.24.4");
            return roots;
        }

        /// <summary>
        /// The outer loop is over name forms, so "ui/x" is tried in every root before the stripped
        /// "x" is tried in any. The first existing file wins and is read as UTF-8. Per-root
        /// exceptions are swallowed and the next root is tried, and null means no form was found
        /// anywhere.
        /// </summary>
        static string LoadText(string name)
        {
            name = name.Replace('\\', '/');
            var names = new List<string> { name };
            if (name.StartsWith("ui/")) names.Add(name.Substring(3));
            foreach (var n in names)
            {
                foreach (var root in Roots())
                {
                    try
                    {
                        var p = Path.Combine(root, n.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(p)) { LoadLog.Add(p); return File.ReadAllText(p, Encoding.UTF8); }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// True when any root holds the file under either name form; this reads the whole file to
        /// find out.
        /// </summary>
        static bool HasFile(string name) { return LoadText(name) != null; }

        // ---------- 两种触发器定义格式的解析 ----------

        /// <summary>按分隔符切分，双引号里的分隔符不切</summary>
        static List<string> SplitQuoted(string s, char sep)
        {
            // Quotes only toggle the in-quote state and stay in the parts. a,"b,c",d gives [a,
            // "b,c", d], and a,,b keeps the empty middle field.
            var parts = new List<string>();
            int start = 0; bool inq = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!inq) { if (c == '"') inq = true; else if (c == sep) { parts.Add(s.Substring(start, i - start)); start = i + 1; } }
                else if (c == '"') inq = false;
            }
            // A trailing empty field is dropped: "a,b," gives [a, b], and an empty string gives an
            // empty list.
            if (start <= s.Length - 1) parts.Add(s.Substring(start));
            return parts;
        }

        static IEnumerable<string> SplitLines(string s)
        {
            // CRLF and lone CR both become LF before splitting, so files with any line ending
            // parse the same.
            return s.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' });
        }

        /// <summary>ui/TriggerData.txt + ui/TriggerStrings.txt</summary>
        static Dictionary<string, Dictionary<string, UiDef>> ReadCompact(string prefix)
        {
            // UI is swapped for an empty table so that Ensure writes into a fresh result. The
            // caller's table is put back at the end.
            var saved = UI; UI = NewUi();
            var td = LoadText(prefix + "ui/TriggerData.txt");
            if (td != null)
            {
                string sect = null;
                foreach (var raw0 in SplitLines(td))
                {
                    var raw = raw0.TrimEnd();
                    if (raw.Length == 0 || raw.StartsWith("//")) continue;
                    // A [Section] header sets the bucket. Lines before any header are skipped by
                    // the sect check below.
                    if (raw.StartsWith("[") && raw.EndsWith("]")) { sect = raw.Substring(1, raw.Length - 2); continue; }
                    int i = raw.IndexOf('=');
                    if (i < 0) continue;
                    var id = raw.Substring(0, i); var val = raw.Substring(i + 1);
                    if (sect == null) continue;
                    string type;
                    if (!SECT_TYPE.TryGetValue(sect, out type)) continue;
                    // Plain ids are definitions. The first field is skipped for events, conditions
                    // and actions, and the first three for calls. Under TriggerActions,
                    // X=a,integer,nothing,unit gives Args [integer, unit].
                    if (!id.StartsWith("_"))
                    {
                        var f = SplitQuoted(val, ',');
                        int start = type == "call" ? 3 : 1;
                        var args = new List<string>();
                        for (int k = start; k < f.Count; k++) if (f[k] != "nothing") args.Add(f[k]);
                        Ensure(type, id).Args = args;
                    }
                    else if (id.EndsWith("_Category"))
                    {
                        // Keys shaped like _Name_Category set the category of Name.
                        // "_Foo_Category" has length 13, so Substring(1, 13-1-9) is "Foo".
                        Ensure(type, id.Substring(1, id.Length - 1 - "_Category".Length)).Category = val.Trim();
                    }
                }
            }
            var ts = LoadText(prefix + "ui/TriggerStrings.txt");
            if (ts != null)
            {
                string sect = null;
                foreach (var raw0 in SplitLines(ts))
                {
                    var raw = raw0.TrimEnd();
                    if (raw.Length == 0 || raw.StartsWith("//")) continue;
                    if (raw.StartsWith("[") && raw.EndsWith("]")) { sect = raw.Substring(1, raw.Length - 2); continue; }
                    int i = raw.IndexOf('=');
                    if (i < 0) continue;
                    var id = raw.Substring(0, i); var val = raw.Substring(i + 1);
                    if (sect == null) continue;
                    string type;
                    if (!STR_SECT.TryGetValue(sect, out type)) continue;
                    // Keys ending in Hint are skipped, so they never become a title.
                    if (id.EndsWith("Hint")) continue; // 提示文本不当成函数标题
                    var d = Ensure(type, id);
                    val = val.Trim();
                    // A quoted value becomes the template with its quotes trimmed, and an unquoted
                    // non-empty value becomes the title. Each is set only while still empty, so
                    // the first occurrence of a key wins.
                    if (val.StartsWith("\"")) { if (d.Template.Length == 0) d.Template = val.Trim('"'); }
                    else if (val.Length > 0) { if (d.Title.Length == 0) d.Title = val; }
                }
            }
            var res = UI; UI = saved;
            return res;
        }

        /// <summary>
        /// ui/*.lni 形式的定义：只读 [Name] 段的 title/description/category 与参数子段的 type。
        /// 多行值（[[……]]）整段跳过。
        /// </summary>
        static Dictionary<string, Dictionary<string, UiDef>> ReadLni(string prefix)
        {
            // Reads event.txt, condition.txt, action.txt and call.txt under the prefix into a
            // fresh table. UI is swapped for it the same way as in ReadCompact.
            var saved = UI; UI = NewUi();
            foreach (var type in TYPES)
            {
                var src = LoadText(prefix + type + ".txt");
                if (src == null) continue;
                UiDef cur = null;
                var pending = new List<string>();
                bool multi = false;
                foreach (var raw in SplitLines(src))
                {
                    var line = raw.Trim();
                    // While inside a [[ ... ]] value, every line up to and including the one
                    // containing ]] is discarded.
                    if (multi) { if (line.Contains("]]")) multi = false; continue; } // 多行值续行：扔掉
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    // Each [[ subsection line adds one argument slot, and the next type= line
                    // fills it. A slot that never gets a type stays "" and still counts as an
                    // argument.
                    if (line.StartsWith("[[")) { if (cur != null) pending.Add(""); continue; } // 参数子段：先占位，由后面的 type 填上
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // A new header closes the previous entry's argument list. The entry left
                        // open at the end of the file is closed after the loop.
                        if (cur != null) FinishArgs(cur, pending);
                        var name = line.Substring(1, line.Length - 2).Trim();
                        // Header names may be quoted; [" Foo "] becomes the name Foo after the
                        // trim and quote strip.
                        if (name.Length >= 2 && name.StartsWith("\"") && name.EndsWith("\"")) name = name.Substring(1, name.Length - 2);
                        cur = Ensure(type, name);
                        pending = new List<string>();
                        continue;
                    }
                    int i = line.IndexOf('=');
                    if (i < 0 || cur == null) continue;
                    var key = line.Substring(0, i).Trim();
                    var val = line.Substring(i + 1).Trim();
                    // Only a value that both starts and ends with a quote loses its quotes, and
                    // only one pair is removed.
                    if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\"")) val = val.Substring(1, val.Length - 2);
                    if (key == "title") cur.Title = val;
                    else if (key == "description") cur.Template = val;
                    else if (key == "category") cur.Category = val;
                    else if (key == "type" && pending.Count > 0) pending[pending.Count - 1] = val;
                    // This check runs after the key is stored, so the first line of a multi-line
                    // value is still assigned to title, description or category when it has one of
                    // those keys.
                    if (val.StartsWith("[[") && !val.Contains("]]")) multi = true;
                }
                if (cur != null) FinishArgs(cur, pending);
            }
            var res = UI; UI = saved;
            return res;
        }

        /// <summary>
        /// Writes the final argument list with "nothing" slots removed, replacing any Args the
        /// entry already had.
        /// </summary>
        static void FinishArgs(UiDef cur, List<string> pending)
        {
            var args = new List<string>();
            foreach (var t in pending) if (t != "nothing") args.Add(t);
            cur.Args = args; // 去掉 nothing 后的参数类型
        }

        /// <summary>同名以 src 为准</summary>
        static void MergeInto(Dictionary<string, Dictionary<string, UiDef>> dst, Dictionary<string, Dictionary<string, UiDef>> src)
        {
            // Whole definitions are replaced, not merged field by field. A later definition with
            // an empty Title therefore hides the title an earlier layer had for the same name.
            foreach (var t in TYPES) foreach (var kv in src[t]) dst[t][kv.Key] = kv.Value;
        }

        /// <summary>
        /// 载入触发器定义：先读 ui/TriggerData.txt + ui/TriggerStrings.txt，
        /// 再按 config 列出的目录依次叠加 lni 定义，最后合并 ui/extra/。
        /// </summary>
        public static string LoadTriggerData()
        {
            // Layers are applied in order, each overriding same-named entries: the compact pair
            // under ui/, then each subdirectory listed in config, then ui/extra/.
            LoadLog = new List<string>();
            UI = ReadCompact("ui/");
            // Each non-blank config line names a subdirectory of ui/. With no config file, or only
            // blank lines, the lni files are read directly from ui/.
            var cfg = LoadText("ui/config") ?? LoadText("config");
            var want = new List<string>();
            if (cfg != null)
                foreach (var line in SplitLines(cfg))
                {
                    var l = line.Trim();
                    if (l.Length > 0) want.Add("ui/" + l + "/");
                }
            if (want.Count == 0) want.Add("ui/");
            foreach (var w in want)
            {
                var l = ReadLni(w);
                MergeInto(UI, l);
            }
            var ex = ReadLni("ui/extra/");
            // Extra definitions are merged, and logged, only when at least one of their buckets is
            // non-empty.
            bool has = false; foreach (var kv in ex) { if (kv.Value.Count > 0) { has = true; break; } }
            if (has) { MergeInto(UI, ex); LoadLog.Add("(TriggerData\\extra 额外定义已合并)"); }
            // Success is judged only by the action bucket: null means loaded, and otherwise the
            // message is returned for display.
            return UI["action"].Count == 0 ? "TriggerData 未找到（工具目录下应有 TriggerData\\ 文件夹）" : null;
        }

        // ---------- 二进制解读（字节流逐字段读） ----------

        class Reader
        {
            public byte[] B = new byte[0];
            public int I;
            public int I32()
            {
                if (I + 4 > B.Length) throw new Exception("读取越界 @" + I);
                // Little-endian: bytes 01 02 00 00 give 0x0201, which is 513.
                int v = B[I] | (B[I + 1] << 8) | (B[I + 2] << 16) | (B[I + 3] << 24);
                I += 4; return v;
            }
            public string Z()
            {
                int j = I; while (j < B.Length && B[j] != 0) j++;
                if (j >= B.Length) throw new Exception("字符串未终止 @" + I);
                var s = Program.DecodeSmart(B, I, j - I);
                I = j + 1; return s;
            }
            public string C4()
            {
                if (I + 4 > B.Length) throw new Exception("读取越界 @" + I);
                // Exactly four bytes decoded as ASCII, used for the file magic.
                var s = Encoding.ASCII.GetString(B, I, 4);
                I += 4; return s;
            }
        }

        /// <summary>
        /// Shared cursor for all parsing methods; Load gives it a fresh Reader for each file.
        /// </summary>
        static Reader r = new Reader();

        // ---------- 读取单个参数 ----------
        //
        // 可能返回 WtgEca/WtgArrayArg，翻译时用 is 判型。
        static object ReadArg()
        {
            // Argument layout: kind int, value string, a flag int followed by a nested node when
            // it is 1, then a flag int followed by an index argument when it is 1. When both flags
            // are set, both are read and the array form is returned.
            int type = r.I32();
            string val = r.Z();
            object sub = null;
            if (r.I32() == 1) sub = ReadEca(false, true);
            if (r.I32() == 1) sub = new WtgArrayArg { Value = val, Index = ReadArg() };
            // A plain argument keeps its kind; ArgStr prints kind -1 with a "!!" prefix.
            return sub ?? new WtgArg { Kind = type, Value = val };
        }

        // 类型桶 → 中文名
        static readonly Dictionary<string, string> TYPE_CN = new Dictionary<string, string>(StringComparer.Ordinal)
        { { "event", "事件" }, { "condition", "条件" }, { "action", "动作" }, { "call", "调用" } };

        // ---------- 读取带参数的 ECA ----------
        static WtgEca ReadEcaInto(int type, int childId, string name, int enable)
        {
            // Only codes 0, 1 and 3 map to event, condition and call; any other code is read as an
            // action.
            var tk = type == 0 ? "event" : type == 1 ? "condition" : type == 3 ? "call" : "action";
            UiDef def = Get(tk, name);
            // Without a definition the argument count is unknown and the rest of the file cannot
            // be read, so parsing stops here and Load reports this message.
            if (def == null) throw new Exception("未定义的触发器动作: type=" + tk + " name=" + name);
            var e = new WtgEca(); e.TypeKey = tk; e.Name = name;
            // An empty title falls back to the raw name.
            e.Title = def.Title.Length > 0 ? def.Title : name;
            e.Enable = enable;
            // One argument is read for each entry in the definition's Args, in order.
            foreach (var _ in def.Args) e.Args.Add(ReadArg());
            // Count is this node plus all of its descendants. An if with two conditions and three
            // actions, all leaves, has Count 6.
            e.Count = 1;
            // The child count is read for every node, including nested argument nodes. Children
            // are read even when the name is not in MULTI, and then they get the fallback label.
            int seb = r.I32();
            if (seb > 0)
            {
                string[] labels = null;
                string[] ml;
                if (MULTI.TryGetValue(name, out ml)) labels = ml; // 拿不到就在 ReadEcas 里退回 "列表"
                e.Children = ReadEcas(seb, true, labels);
                foreach (var cl in e.Children) foreach (var c in cl.Items) e.Count += c.Count;
            }
            return e;
        }

        /// <summary>
        /// Reads one node outside a list. ReadArg calls it with isChild false, so no childId is
        /// read. Start and End bound its bytes as [Start, End).
        /// </summary>
        static WtgEca ReadEca(bool isChild, bool isArg)
        {
            int start = r.I;             // 记录在 wtg 里的字节范围 [Start, End)
            int type = r.I32();          // 0 事件 1 条件 2 动作
            int childId = isChild ? r.I32() : 0;
            string name = r.Z();
            int enable = r.I32();
            var e = ReadEcaInto(type, childId, name, enable);
            e.Start = start; e.End = r.I;
            return e;
        }

        // 顶层按类型分组，子动作按 childId 分组。
        static List<WtgEcaList> ReadEcas(int count, bool isChild, string[] multi)
        {
            // Counts outside 0..300000 throw rather than drive a huge loop over corrupt data.
            if (count < 0 || count > 300000) throw new Exception("子动作数量异常: " + count);
            var ecaLists = new List<WtgEcaList>();
            var childIdDict = new Dictionary<int, WtgEcaList>();
            int maxChildId = -1;
            for (int x = 0; x < count; x++)
            {
                // inlined ReadEca
                int start = r.I;
                // Same field order as ReadEca: type, childId only for children, name, enable.
                int type = r.I32(); int childId = isChild ? r.I32() : 0; string name = r.Z(); int enable = r.I32();
                WtgEca e = ReadEcaInto(type, childId, name, enable);
                e.Start = start; e.End = r.I;
                // Top-level nodes are grouped by type code and children by childId. Groups are
                // appended in the order their key is first seen.
                int k = isChild ? childId : type; // isChild ? child : type
                WtgEcaList list;
                if (!childIdDict.TryGetValue(k, out list))
                {
                    list = new WtgEcaList();
                    // Child group labels come from the caller's MULTI entry, and top-level groups
                    // are labelled by TypeLabel.
                    list.Label = isChild ? (multi != null && childId < multi.Length ? multi[childId] : "列表") : TypeLabel(type);
                    childIdDict[k] = list; ecaLists.Add(list);
                }
                list.Items.Add(e);
                // Tracks the largest key so that missing lower keys can be filled in below.
                if (k > maxChildId) maxChildId = k; // 编号可能有空洞
            }
            // Every key below the largest that never appeared gets an empty group, appended after
            // the groups that were seen. ChildIds 0 and 2 give lists for 0 and 2, then an empty
            // one for 1.
            for (int x = 0; x < maxChildId; x++) // 有空洞时补空分组，保持槽位对齐
                if (childIdDict.ContainsKey(x)) continue;
                else
                {
                    var t = new WtgEcaList();
                    t.Label = multi != null && x < multi.Length ? multi[x] : "列表";
                    childIdDict[x] = t; ecaLists.Add(t);
                }
            return ecaLists;
        }

        // ---------- 渲染为可读文本 ----------

        static string ArgStr(object a)
        {
            // Plain rendering: a nested node as "title (a, b)", an array as "name[index]" with
            // "name[]" when there is no index, and a plain value as it is.
            var e = a as WtgEca;
            if (e != null) return e.Args.Count == 0 ? e.Title : e.Title + " (" + string.Join(", ", ArgsToArray(e.Args)) + ")";
            var arr = a as WtgArrayArg;
            if (arr != null) return arr.Value + "[" + (arr.Index == null ? "" : ArgStr(arr.Index)) + "]";
            var w = (WtgArg)a;
            return w.Kind == -1 ? "!!" + w.Value : w.Value;
        }

        /// <summary>
        /// Renders each argument with ArgStr, keeping order.
        /// </summary>
        static string[] ArgsToArray(List<object> args)
        {
            var sa = new string[args.Count];
            for (int i = 0; i < args.Count; i++) sa[i] = ArgStr(args[i]);
            return sa;
        }

        // ---------- 中文模板渲染 ----------
        //
        // 套通用模板：${} 依次替换为参数，缺模板时退回 标题 (参数1, 参数2)。

        // 类型名常量 → 中文
        static readonly Dictionary<string, string> 逆天类型名 = new Dictionary<string, string>(StringComparer.Ordinal) {
            {"typename01_integer","整数"},{"typename02_real","实数"},{"typename03_boolean","真值"},
            {"typename04_string","字符串"},{"typename05_timer","计时器"},{"typename06_trigger","触发器"},
            {"typename07_unit","单位"},{"typename08_unitcode","单位类型"},{"typename09_abilcode","技能类型"},
            {"typename10_item","物品"},{"typename11_itemcode","物品类型"},{"typename12_group","单位组"},
            {"typename13_player","玩家"},{"typename14_location","点"},{"typename15_destructable","可破坏物"},
            {"typename96_destructablecode","可破坏物类型"}
        };
        /// <summary>
        /// Player colour names indexed from 0, so index 0 is printed as player 1.
        /// </summary>
        static readonly string[] 玩家色名 = {"红色","蓝色","青色","紫色","黄色","橙色","绿色","粉红","灰色","淡蓝","深绿","棕色","中立被动","中立敌对","中立额外","中立受害者"};

        /// <summary>
        /// Rendering for display. A nested node uses its template when it has one and has
        /// arguments; otherwise it becomes "title (args)" with each argument rendered by this
        /// method again. Plain values may be localised below.
        /// </summary>
        public static string ArgStrKkwe(object a, Model ctx)
        {
            if (a is WtgEca)
            {
                var e = (WtgEca)a;
                UiDef d = null;
                // Any exception from the lookup is ignored, leaving d null and falling back to the
                // plain form.
                try { d = Get(e.TypeKey, e.Name); } catch { }
                string tpl = d == null ? "" : (d.Template ?? "");
                if (tpl.Length > 0 && e.Args.Count > 0) return 填模板(tpl, e.Args, ctx);
                if (e.Args.Count == 0) return e.Title;
                var sb = new StringBuilder(e.Title).Append(" (");
                for (int i = 0; i < e.Args.Count; i++) { if (i > 0) sb.Append(", "); sb.Append(ArgStrKkwe(e.Args[i], ctx)); }
                return sb.Append(')').ToString();
            }
            // Array arguments skip localisation, including their index.
            if (a is WtgArrayArg) return ArgStr(a);
            var raw = ArgStr(a);
            var trim = raw.Trim();
            string zh;
            // The trimmed value is first matched against the type-name constants.
            if (逆天类型名.TryGetValue(trim, out zh)) return zh;
            // A preplaced-unit name like gg_unit_abcd_0012 becomes "<unit name> 0012 <预设>". The
            // name comes from the map's unit objects, then from the standard names. Without a
            // context or a name it becomes "abcd 0012 <预设>".
            var m = Regex.Match(trim, @"^gg_unit_([A-Za-z0-9_]{4})_(\d+)$");
            if (m.Success)
            {
                var code = m.Groups[1].Value; var no = m.Groups[2].Value;
                string nm = "";
                if (ctx != null && ctx.Obj != null)
                {
                    ObjEntry e; if (ctx.Obj.Unit.TryGetValue(code, out e) && e != null && e.Name.Length > 0) nm = e.Name;
                    else if (!ctx.Obj.StdName.TryGetValue(code, out nm) || nm == null) nm = "";
                }
                return (nm.Length > 0 ? nm + " " + no : code + " " + no) + " <预设>";
            }
            // Player(0) or Player0 becomes 玩家1(红色). Only indexes 0 to 15 match, and anything else
            // falls through to the raw text.
            m = Regex.Match(trim, @"^Player\(?(\d{1,2})\)?$");
            { int v; if (m.Success && int.TryParse(m.Groups[1].Value, out v) && v >= 0 && v < 玩家色名.Length) return "玩家" + (v + 1) + "(" + 玩家色名[v] + ")"; }
            return raw; // 变量名/常量/字符串：原样
        }

        /// <summary>
        /// Placeholders are filled by position, and the text between the braces is ignored. "设置
        /// ${A} 为 ${B}" with [x, y, z] gives "设置 x 为 y (z)": extra arguments go in trailing
        /// brackets.
        /// </summary>
        static string 填模板(string tpl, List<object> args, Model ctx)
        {
            var sb = new StringBuilder();
            int idx = 0, i = 0, L = tpl.Length;
            while (i < L)
            {
                int p = tpl.IndexOf("${", i, StringComparison.Ordinal);
                if (p < 0) { sb.Append(tpl.Substring(i)); break; }
                int q = tpl.IndexOf('}', p + 2);
                // An unclosed "${" ends the scan, and the rest of the template is copied
                // literally.
                if (q < 0) { sb.Append(tpl.Substring(i)); break; }
                sb.Append(tpl.Substring(i, p - i));
                if (idx < args.Count) { sb.Append(ArgStrKkwe(args[idx], ctx)); idx++; }
                else sb.Append(tpl.Substring(p, q - p + 1)); // 参数不够时占位符原样保留
                i = q + 1;
            }
            if (idx < args.Count)
            {
                sb.Append(" (");
                for (int j = idx; j < args.Count; j++) { if (j > idx) sb.Append(", "); sb.Append(ArgStrKkwe(args[j], ctx)); }
                sb.Append(')');
            }
            return sb.ToString();
        }

        // ---------- 分类前缀 ----------

        static bool 分类已载;
        /// <summary>
        /// Category key (TC_...) mapped to its display string, filled once by 载入分类.
        /// </summary>
        static readonly Dictionary<string, string> 分类显示名 = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> 暴雪分类中文 = new Dictionary<string, string>(StringComparer.Ordinal) {
            {"UNIT","单位"},{"HERO","英雄"},{"ITEM","物品"},{"ABILITY","技能"},{"UPGRADE","升级"},
            {"DESTRUCTABLE","可破坏物"},{"TRIGGER","触发器"},{"SOUND","声音"},{"CAMERA","镜头"},{"REGION","区域"},
            {"ENVIRONMENT","环境"},{"ANIMATION","动画"},{"GAME","游戏"},{"PLAYER","玩家"},{"MATH","数学"},
            {"AI","AI"},{"SPECIAL","特殊"},{"ALL","全部"},{"UNITGROUP","单位组"},{"PLAYERGROUP","玩家组"},
            {"VISIBILITY","可见性"},{"QUEST","任务"},{"TIMER","计时器"},{"MULTIBOARD","多面板"},{"LEADERBOARD","排行榜"},
            {"DIALOG","对话框"},{"IMAGE","图像"},{"LIGHTNING","闪电"},{"TEXTTAG","浮动文字"},{"SPECIALEFFECT","特效"},
            {"CINEMATIC","电影"},{"MELEE","对战"},{"GAMECACHE","游戏缓存"},{"RECT","区域"},{"UNITPOOL","单位池"},
            {"ITEMPOOL","物品池"},{"CONVERSION","转换"},{"NEUTRALBUILDING","中立建筑"},{"UBERSPLAT","地面纹理"},{"TRACKABLE","追踪物"},
            {"LOCATION","点"},{"EVENTRESPONSE","事件响应"},{"HASHTABLE","哈希表"},{"ARITHMETIC","算术"},{"COMMENT","注释"},
            {"CUSTOM","自定义"},{"CONDITION","条件"},{"WAIT","等待"},{"SETVARIABLE","设置变量"},{"SKIPACTIONS","跳过动作"},
            {"LOGIC","逻辑"},{"FORLOOP","循环"},{"LAST","最后"},{"NOTHING","无"}
        };

        /// <summary>
        /// Runs at most once per process. The flag is set before loading, so a failed load is not
        /// retried.
        /// </summary>
        static void 载入分类()
        {
            if (分类已载) return;
            分类已载 = true;
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Candidate directories are tried in order, and only the first one that exists is
                // used, because of the break below.
                foreach (var dir in new[] { Path.Combine(baseDir, "TriggerData"), Path.Combine(baseDir, "..", "..", "TriggerData"), baseDir })
                {
                    if (!Directory.Exists(dir)) continue;
                    // Every define.txt under the directory is read first. ui/TriggerData.txt is
                    // read after them, so its [TriggerCategories] entries overwrite same-named
                    // keys.
                    foreach (var f in Directory.GetFiles(dir, "define.txt", SearchOption.AllDirectories)) 收分类(f, false);
                    var td = Path.Combine(dir, "ui", "TriggerData.txt");
                    if (File.Exists(td)) 收分类(td, true);
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// In define.txt mode, lines before the first header are accepted. In both modes, only
        /// [TriggerCategories] is accepted after a header.
        /// </summary>
        static void 收分类(string path, bool 只要分类段)
        {
            try
            {
                bool inSect = !只要分类段;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("//")) continue;
                    if (line.StartsWith("[")) { inSect = line == "[TriggerCategories]"; continue; }
                    if (!inSect) continue;
                    int i = line.IndexOf('=');
                    if (i <= 0) continue;
                    var key = line.Substring(0, i).Trim();
                    if (!key.StartsWith("TC_", StringComparison.Ordinal)) continue;
                    // The display string is the first comma field with its quotes removed; empty
                    // strings are not stored.
                    var name = line.Substring(i + 1).Split(',')[0].Trim().Trim('"');
                    if (name.Length > 0) 分类显示名[key] = name;
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a category key into a "name - " prefix. Bracketed names are kept as they are, and
        /// WESTRING_TRIGCAT_ names go through the table, so WESTRING_TRIGCAT_UNIT gives "单位 - ".
        /// Unknown suffixes and unknown keys give "".
        /// </summary>
        public static string 分类前缀(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            载入分类();
            string shown;
            if (!分类显示名.TryGetValue(key, out shown)) return "";
            if (shown.StartsWith("[", StringComparison.Ordinal)) return shown + " - ";
            const string pre = "WESTRING_TRIGCAT_";
            if (shown.StartsWith(pre, StringComparison.Ordinal))
            {
                string zh;
                return 暴雪分类中文.TryGetValue(shown.Substring(pre.Length), out zh) ? zh + " - " : "";
            }
            return shown + " - ";
        }

        public static string EcaTextKkwe(WtgEca e) { return EcaTextKkwe(e, null); }
        /// <summary>
        /// Order is disabled tag, then category prefix, then body. The template is used only when
        /// it exists and the node has arguments; otherwise the body is the plain EcaText form.
        /// </summary>
        public static string EcaTextKkwe(WtgEca e, Model ctx)
        {
            string pre = e.Enable == 0 ? "[禁用] " : "";
            UiDef d = null;
            try { d = Get(e.TypeKey, e.Name); } catch { }
            string tpl = d == null ? "" : (d.Template ?? "");
            string cat = d == null ? "" : 分类前缀(d.Category);
            // EcaText writes its own disabled tag, which pre already holds.
            if (tpl.Length == 0 || e.Args.Count == 0) return pre + cat + EcaText(e).Substring(pre.Length);
            return pre + cat + 填模板(tpl, e.Args, ctx);
        }

        /// <summary>标题 (参数1, 参数2)，禁用的前面加 [禁用]</summary>
        public static string EcaText(WtgEca e)
        {
            // Plain one-line form used for the indented tree lines and as the fallback body in
            // EcaTextKkwe.
            var sb = new StringBuilder();
            if (e.Enable == 0) sb.Append("[禁用] ");
            sb.Append(e.Title);
            if (e.Args.Count > 0)
            {
                sb.Append(" (");
                for (int j = 0; j < e.Args.Count; j++) { if (j > 0) sb.Append(", "); sb.Append(ArgStr(e.Args[j])); }
                sb.Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Indents four spaces per depth. Child group labels are not printed, so an if's
        /// conditions, actions and else actions all appear one level deeper without separators.
        /// Referenced trigger names are collected from the arguments on the way.
        /// </summary>
        static void Flat(StringBuilder sb, WtgEca e, int depth, WtgTrigger t)
        {
            sb.Append(new string(' ', depth * 4)).Append("- ").Append(EcaText(e)).Append('\n');
            foreach (var a in e.Args)
            {
                var w = a as WtgArg; if (w != null) ScanCallees(w.Value, t);
                var nested = a as WtgEca; if (nested != null) CollectCallee(nested, t);
            }
            foreach (var cl in e.Children) foreach (var c in cl.Items) Flat(sb, c, depth + 1, t);
        }

        /// <summary>
        /// Same collection as Flat without producing text, for nested argument nodes and their
        /// children.
        /// </summary>
        static void CollectCallee(WtgEca e, WtgTrigger t)
        {
            foreach (var a in e.Args)
            {
                var w = a as WtgArg; if (w != null) ScanCallees(w.Value, t);
                var nested = a as WtgEca; if (nested != null) CollectCallee(nested, t);
            }
            foreach (var cl in e.Children) foreach (var c in cl.Items) CollectCallee(c, t);
        }

        /// <summary>
        /// Adds each distinct gg_trg_ name found in the value. Setting i to e keeps the scan moving
        /// forward, and a bare "gg_trg_" with no identifier character after it is skipped.
        /// "gg_trg_A or gg_trg_B_2" adds both.
        /// </summary>
        static void ScanCallees(string v, WtgTrigger t)
        {
            int i = 0;
            while (true)
            {
                int p = v.IndexOf("gg_trg_", i, StringComparison.Ordinal);
                if (p < 0) break;
                int e = p + 7;
                while (e < v.Length && (char.IsLetterOrDigit(v[e]) || v[e] == '_')) e++;
                if (e > p + 7) { var n = v.Substring(p, e - p); if (!t.Callees.Contains(n)) t.Callees.Add(n); }
                i = e;
            }
        }

        // ---------- 抽取调用点 ----------
        //
        // 每个 YDWEExecuteTriggerMultiple 调用点记下：被调触发器、条件开关、
        // 子动作里给被调触发器的入参赋值，以及外层「如果」里能确定的门控条件。

        static void ExtractCalls(WtgTrigger t)
        {
            // Only top-level action groups are walked, each starting with empty state and no
            // gates.
            foreach (var cl in t.Roots)
            {
                if (cl.Label != "动作") continue;
                var state = new Dictionary<string, string>(StringComparer.Ordinal);
                // Walked as a plain group, so assignments at the top level are recorded too.
                WalkCall(new WtgEca { Children = { cl } }, t, new List<WtgGate>(), state, 0);
            }
        }

        static void WalkCall(WtgEca e, WtgTrigger t, List<WtgGate> gates, Dictionary<string, string> state, int depth)
        {
            if (depth > 60) return;
            if (e.Name == FN_RUN)
            {
                var site = new WtgCallSite();
                foreach (var a in e.Args)
                {
                    var w = a as WtgArg; if (w == null) continue;
                    // The first argument containing a known flag keyword sets Flag, and the first
                    // containing gg_trg_ sets the callee.
                    if (site.Flag.Length == 0)
                    {
                        bool ignore = w.Value.IndexOf("notcondition", StringComparison.Ordinal) >= 0 || w.Value.IndexOf("无视条件", StringComparison.Ordinal) >= 0;
                        bool check = w.Value.IndexOf("hascondition", StringComparison.Ordinal) >= 0 || w.Value.IndexOf("检查条件", StringComparison.Ordinal) >= 0;
                        if (ignore) site.Flag = "无视条件";
                        else if (check) site.Flag = "检查条件";
                    }
                    if (site.CalleeVar.Length == 0 && w.Value.IndexOf("gg_trg_", StringComparison.Ordinal) >= 0) site.CalleeVar = FirstVar(w.Value);
                }
                // Parameter passes come only from direct children that assign with FN_SETLOCAL.
                // Kind 0 is a literal, 1 forwards another local read with FN_GETLOCAL, and 2 is
                // any other expression.
                foreach (var cl in e.Children) foreach (var c in cl.Items)
                {
                    if (c.Name != FN_SETLOCAL || c.Args.Count < 3) continue;
                    var p = new WtgParamPass();
                    p.Name = ArgStr(c.Args[1]).Trim();
                    var v = c.Args[2];
                    var ve = v as WtgEca;
                    if (ve != null)
                    {
                        if (ve.Name == FN_GETLOCAL && ve.Args.Count > 0) { p.Kind = 1; p.Text = ArgStr(ve.Args[0]).Trim(); }
                        else { p.Kind = 2; p.Text = ArgStr(v); }
                    }
                    else { p.Kind = 0; p.Text = ArgStr(v); }
                    if (p.Name.Length > 0) site.Params.Add(p);
                }
                // A gate is copied to the site unless state holds a literal ("=") value for its
                // parameter.
                foreach (var g in gates)
                {
                    string sv;
                    if (!state.TryGetValue(g.Param, out sv) || !sv.StartsWith("=", StringComparison.Ordinal)) site.Gates.Add(g);
                }
                // Sites with no recognisable callee are dropped.
                if (site.CalleeVar.Length > 0) t.CallSites.Add(site);
            }
            foreach (var a in e.Args)
            {
                var nested = a as WtgEca;
                // Nested argument nodes are walked with no gates and a copy of the state, so
                // nothing they assign leaks back.
                if (nested != null) WalkCall(nested, t, new List<WtgGate>(), new Dictionary<string, string>(state), depth + 1);
            }
            if (e.Name == FN_IF)
            {
                var inner = new List<WtgGate>(gates);
                // Gates from this if's condition groups are added after the outer gates.
                foreach (var cl in e.Children) if (cl.Label == "条件") CollectGates(cl.Items, inner);
                foreach (var cl in e.Children)
                {
                    if (cl.Label == "条件") continue;
                    bool isElse = cl.Label == "否则";
                    // The else branch gets the outer gates, not the negated ones. Each branch is
                    // walked as a plain group of its own, so it gets its own copy of the state and
                    // records its assignments for the calls after them, and assignments in one
                    // branch are not seen in another.
                    WalkCall(new WtgEca { Children = { cl } }, t, isElse ? gates : inner, state, depth + 1);
                }
                // Return here so the generic child walk below does not visit the if's groups a
                // second time.
                return;
            }
            foreach (var cl in e.Children)
            {
                // Each child group starts from its own copy of the state. Assignments update it in
                // item order, so later siblings, and the assigning item's own subtree, see them.
                var st = new Dictionary<string, string>(state);
                foreach (var c in cl.Items)
                {
                    if (c.Name == FN_SETLOCAL && c.Args.Count >= 3)
                    {
                        var name = ArgStr(c.Args[1]).Trim();
                        var v = c.Args[2];
                        var ve = v as WtgEca;
                        if (ve == null) st[name] = "=" + ArgStr(v);
                        else if (ve.Name == FN_GETLOCAL && ve.Args.Count > 0) st[name] = "@" + ArgStr(ve.Args[0]).Trim();
                        else st[name] = "?";
                    }
                    else if (c.Name == FN_SETARRAY && c.Args.Count >= 3) st[ArgStr(c.Args[1]).Trim()] = "?";
                    WalkCall(c, t, gates, st, depth + 1);
                }
            }
        }

        /// <summary>
        /// Returns the first gg_trg_ identifier, or "" when there is none. A bare "gg_trg_" with
        /// nothing after it is returned as it is.
        /// </summary>
        static string FirstVar(string v)
        {
            int p = v.IndexOf("gg_trg_", StringComparison.Ordinal);
            if (p < 0) return "";
            int e = p + 7;
            while (e < v.Length && (char.IsLetterOrDigit(v[e]) || v[e] == '_')) e++;
            return v.Substring(p, e - p);
        }

        /// <summary>
        /// Each enabled top-level condition is one group, and And/Or members are flattened into it.
        /// A parameter becomes a gate only if it appears in exactly one group with 1 to 8 literals.
        /// For [x==1, Or(x==2, y==3)], x is dropped and y gives {3}.
        /// </summary>
        static void CollectGates(List<WtgEca> conds, List<WtgGate> outGates)
        {
            var byName = new Dictionary<string, Dictionary<int, HashSet<string>>>(StringComparer.Ordinal);
            int gid = 0;
            foreach (var c in conds)
            {
                if (c.Enable == 0) continue;
                CollectCondGroup(c, gid, byName);
                gid++;
            }
            foreach (var kv in byName)
            {
                if (kv.Value.Count != 1) continue; // 只取单个条件组里出现的参数
                foreach (var g in kv.Value)
                {
                    // Literals under And and Or are pooled the same way, so a gate lists every
                    // literal its group compares against.
                    if (g.Value.Count == 0 || g.Value.Count > 8) continue;
                    var gate = new WtgGate();
                    gate.Param = kv.Key;
                    foreach (var lit in g.Value) gate.Allowed.Add(lit);
                    outGates.Add(gate);
                }
            }
        }

        static void CollectCondGroup(WtgEca c, int gid, Dictionary<string, Dictionary<int, HashSet<string>>> byName)
        {
            // And and Or recurse only into their 条件 groups, keeping the same group id.
            if (c.Name == FN_OR || c.Name == FN_AND)
            {
                foreach (var cl in c.Children)
                {
                    if (cl.Label != "条件") continue;
                    foreach (var sub in cl.Items) CollectCondGroup(sub, gid, byName);
                }
                return;
            }
            string param, lit;
            // Conditions that are not simple local-equals-literal comparisons add nothing.
            if (!TrySimpleGate(c, out param, out lit)) return;
            if (param == null || lit == null) return;
            Dictionary<int, HashSet<string>> groups;
            if (!byName.TryGetValue(param, out groups)) { groups = new Dictionary<int, HashSet<string>>(); byName[param] = groups; }
            HashSet<string> set;
            if (!groups.TryGetValue(gid, out set)) { set = new HashSet<string>(StringComparer.Ordinal); groups[gid] = set; }
            set.Add(lit);
        }

        // 「局部变量 等于 常量」形式的比较条件
        static bool TrySimpleGate(WtgEca c, out string param, out string lit)
        {
            // Accepts only titles containing one of the listed type words. The parameter is the
            // first local read through FN_GETLOCAL, and the literal is the first plain
            // non-operator value of 1 to 24 characters. The operator value must contain Equal and
            // not NotEqual.
            param = null; lit = null;
            var title = c.Title;
            if (title.IndexOf("字符串", StringComparison.Ordinal) < 0 && title.IndexOf("技能", StringComparison.Ordinal) < 0
                && title.IndexOf("整数", StringComparison.Ordinal) < 0 && title.IndexOf("单位类型", StringComparison.Ordinal) < 0
                && title.IndexOf("布尔", StringComparison.Ordinal) < 0) return false;
            string op = "";
            foreach (var a in c.Args)
            {
                var nested = a as WtgEca;
                if (nested != null)
                {
                    if (param == null && nested.Name == FN_GETLOCAL && nested.Args.Count > 0) param = ArgStr(nested.Args[0]).Trim();
                    continue;
                }
                var w = a as WtgArg;
                if (w == null) continue;
                if (w.Value.StartsWith("Operator", StringComparison.Ordinal)) op = w.Value;
                else if (lit == null && w.Value.Length > 0 && w.Value.Length <= 24) lit = w.Value;
            }
            if (param == null || param.Length == 0 || lit == null || lit.Length == 0) return false;
            if (op.IndexOf("Equal", StringComparison.Ordinal) < 0) return false;
            if (op.IndexOf("NotEqual", StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        /// <summary>
        /// Prints one "label:" line per non-empty group with its nodes below it. Blank lines are
        /// dropped and trailing spaces trimmed. Because it goes through Flat, this also fills
        /// t.Callees, which Load uses afterwards.
        /// </summary>
        public static void RenderLines(WtgTrigger t)
        {
            t.Lines.Clear();
            if (t.Roots.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var cl in t.Roots)
            {
                if (cl.Items.Count == 0) continue;
                sb.Append(cl.Label).Append(":\n");
                foreach (var e in cl.Items) Flat(sb, e, 1, t);
            }
            foreach (var ln in sb.ToString().Split('\n'))
                if (ln.Trim().Length > 0) t.Lines.Add(ln.TrimEnd());
        }

        /// <summary>
        /// Loads definitions lazily when the action bucket is empty, and returns false if that
        /// fails. The candidates are the name and then a stripped form. Definitions whose title is
        /// empty or equals the candidate are skipped, and the search goes on.
        /// </summary>
        public static bool Lookup(string name, out string title, out string kind)
        {
            title = ""; kind = "";
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                if (UI["action"].Count == 0 && LoadTriggerData() != null) return false;
                var cand = new List<string> { name };
                // 去掉 YDWE 前缀、Null / BJ 后缀再试一次
                var b = name;
                // Stripping runs prefix, then Null, then BJ, one pass each: "YDWEDoThingNull"
                // becomes "DoThing", and "FooNullBJ" becomes "FooNull".
                if (b.StartsWith("YDWE", StringComparison.Ordinal)) b = b.Substring(4);
                if (b.EndsWith("Null", StringComparison.Ordinal)) b = b.Substring(0, b.Length - 4);
                if (b.EndsWith("BJ", StringComparison.Ordinal)) b = b.Substring(0, b.Length - 2);
                if (b.Length > 0 && b != name) cand.Add(b);
                foreach (var cName in cand)
                    foreach (var type in TYPES)
                    {
                        var def = Get(type, cName);
                        if (def != null)
                        {
                            var s = (def.Title ?? "").Trim();
                            if (s.Length == 0 || s == cName) continue;
                            // kind is the Chinese bucket name of the first match in TYPES order.
                            title = s; kind = TYPE_CN[type]; return true;
                        }
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Each candidate is tried in the requested bucket first, then in every bucket. An empty
        /// title yields the candidate itself, and the input name comes back when nothing matches or
        /// loading fails.
        /// </summary>
        public static string TitleOf(string type, string name)
        {
            try
            {
                if (UI["action"].Count == 0 && LoadTriggerData() != null) return name;
                var cand = new List<string> { name };
                // 去掉 YDWE 前缀、Null / BJ 后缀再试一次
                var b = name;
                if (b.StartsWith("YDWE", StringComparison.Ordinal)) b = b.Substring(4);
                if (b.EndsWith("Null", StringComparison.Ordinal)) b = b.Substring(0, b.Length - 4);
                if (b.EndsWith("BJ", StringComparison.Ordinal)) b = b.Substring(0, b.Length - 2);
                if (b != name) cand.Add(b);
                foreach (var c in cand) { var d = Get(type, c); if (d != null) return d.Title.Length > 0 ? d.Title : c; }
                // 兜底：全类型搜一遍
                foreach (var c in cand) foreach (var ty in TYPES) { var d = Get(ty, c); if (d != null) return d.Title.Length > 0 ? d.Title : c; }
            }
            catch { }
            return name;
        }

        /// <summary>
        /// Definitions are reloaded on every call before the file is read. Any exception ends
        /// parsing with its message in Error.
        /// </summary>
        public static WtgFile Load(string wtgPath)
        {
            var res = new WtgFile();
            res.Path = wtgPath;
            try
            {
                string loadErr = LoadTriggerData();
                if (loadErr != null) { res.Error = loadErr; return res; }
                var bytes = File.ReadAllBytes(wtgPath);
                r = new Reader();
                r.B = bytes; r.I = 0;

                // Only magic "WTG!" with version 7 is accepted; anything else returns an error
                // before further reads.
                var magic = r.C4(); int version = r.I32();
                if (magic != "WTG!" || version != 7) { res.Error = "不是有效的触发器文件（magic=" + magic + " version=" + version + "）"; return res; }

                // 触发器类别
                {
                    int cNum = r.I32();
                    // Each category record is an id, a name and one int that is read past.
                    for (int j = 0; j < cNum; j++) { var cat = new WtgCategory { Id = r.I32(), Name = r.Z() }; r.I32(); res.Categories.Add(cat); }
                }
                var cats = new Dictionary<int, string>();
                foreach (var c in res.Categories) cats[c.Id] = c.Name;

                // 跳过变量定义
                if (r.I32() != 2) { res.Error = "变量区格式异常"; return res; }
                // Each variable record is three strings and four ints in the order below, all read
                // only to move the cursor.
                int varCount = r.I32();
                for (int j = 0; j < varCount; j++)
                {
                    r.Z(); r.Z(); r.I32(); r.I32(); r.I32(); r.I32(); r.Z();
                }
                res.VarCount = varCount;

                // 解析触发器体
                int trgNum = r.I32();
                for (int tg = 0; tg < trgNum; tg++)
                {
                    // Start and End give the trigger's byte range in the file.
                    var t = new WtgTrigger { Index = tg + 1, Start = r.I };
                    t.Name = r.Z(); t.Des = r.Z(); t.Type = r.I32();
                    t.Enable = r.I32(); t.Wct = r.I32(); t.Close = r.I32(); t.Run = r.I32();
                    // An id with no matching category is shown as "?id".
                    t.CategoryId = r.I32(); string ctg; if (!cats.TryGetValue(t.CategoryId, out ctg)) ctg = "?" + t.CategoryId; t.Category = ctg;

                    {
                        int max = r.I32();
                        // Top-level groups are keyed by type code, with these labels for any type
                        // codes that are skipped.
                        if (max > 0) t.Roots = ReadEcas(max, false, new[] { "事件", "条件", "动作" });
                    }
                    t.End = r.I;
                    // EcaCount sums Count over top-level nodes, so it includes every descendant.
                    foreach (var el in t.Roots) foreach (var e in el.Items) t.EcaCount += e.Count;
                    // Must run before the search key and the CalledBy totals, because it fills
                    // Lines and Callees.
                    RenderLines(t);

                    // 事件摘要
                    var sb = new StringBuilder();
                    foreach (var el in t.Roots)
                    {
                        if (el.Label != "事件") continue;
                        foreach (var e in el.Items)
                        {
                            if (sb.Length > 0) sb.Append(" ; ");
                            sb.Append(e.Title);
                        }
                    }
                    t.EventSummary = sb.ToString();
                    // The search text joins category, name, description and every rendered line.
                    t.SearchKey = t.Category + " " + t.Name + " " + t.Des + " " + string.Join("\n", t.Lines.ToArray());
                    ExtractCalls(t);
                    res.Triggers.Add(t);
                }
                // Counts how many triggers reference each name. Callees has no duplicates, so each
                // trigger counts at most once per name.
                foreach (var t in res.Triggers) foreach (var cName in t.Callees)
                    {
                        int n; res.CalledBy.TryGetValue(cName, out n);
                        res.CalledBy[cName] = n + 1;
                    }
                // Ok is set only after every trigger parses. On an earlier failure, the triggers
                // already parsed stay in the result alongside the error.
                res.Ok = true;
                return res;
            }
            catch (Exception ex) { res.Error = ex.Message; return res; }
        }

        /// <summary>
        /// The script's own directory is the first of the four levels. At each level, war3map.wtg
        /// is checked before map/war3map.wtg, and the first hit is returned. Exceptions and misses
        /// both give null.
        /// </summary>
        public static string FindWtg(string jPath)
        {
            // 自动匹配：从脚本所在目录起向上最多 4 层，查 war3map.wtg 与 map/war3map.wtg
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(jPath));
                for (int up = 0; up < 4 && dir != null; up++, dir = Path.GetDirectoryName(dir))
                {
                    var c1 = Path.Combine(dir, "war3map.wtg"); if (File.Exists(c1)) return c1;
                    var c2 = Path.Combine(dir, "map", "war3map.wtg"); if (File.Exists(c2)) return c2;
                }
            }
            catch { }
            return null;
        }
    }
}
