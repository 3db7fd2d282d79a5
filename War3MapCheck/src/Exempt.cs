/*
 * Loads per-map exemption profiles, matches findings against their rules, and edits the profile
 * files in place. MatchProfile picks a profile name, and Rules rereads the file through ParseRule
 * on every call. Apply moves every finding that some rule matches out of the found list and
 * returns it with that rule's report-page ID. BuildLine and BuildKindLine produce rule lines for
 * AddRule, and DelRule and DelKind remove lines through DelLines. ReadRaw and WriteRaw keep the
 * file's BOM and newline style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace War3MapCheck
{
    // 豁免档案：exe 旁 豁免\<档案名>.txt，UTF-8；空行、# 与 // 开头是注释；
    // 每行一条规则「键 = 值 | 键 = 值 | 理由 = … | 报告页ID = xxxxxxxx」。
    // 按 触发器 / 函数 / 标题包含 / 写法 认结论（写了的键都要对上），理由与报告页ID 只是记录。
    internal static class Exempt
    {
        // 可整类静默的写法
        public static string[] KINDS = { "初始放置", "库函数", "物品掉落", "条件顺序", "本地分支", "高频周期", "物编文本", "禁用节点" };

        /// <summary>
        /// Only these four keys decide whether a rule matches; their order is also the display
        /// order in RuleText.
        /// </summary>
        private static readonly string[] MatchKeys = { "触发器", "函数", "标题包含", "写法" };

        /// <summary>
        /// Recomputed on each access, beside the executable's base directory.
        /// </summary>
        public static string Dir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "豁免"); } }

        // 豁免文件夹不在就先建上（档案本身可以还不存在）
        public static string ProfilePath(string prof)
        {
            // Failure to create the folder is ignored; the path is returned either way.
            try { Directory.CreateDirectory(Dir); } catch { }
            return Path.Combine(Dir, prof + ".txt");
        }

        // "!none" 不用档案；给了名字就用它；没给就找以地图名命名的档案
        public static string MatchProfile(string mapPath, string exemptArg)
        {
            // An explicit name is returned without checking that its file exists, while the
            // map-label fallback is used only when the file exists. An empty result means no
            // profile, for which Rules yields no rules.
            if (exemptArg == "!none") return "";
            if (!string.IsNullOrEmpty(exemptArg)) return exemptArg;
            string label = Program.LabelOf(mapPath);
            return label.Length > 0 && File.Exists(ProfilePath(label)) ? label : "";
        }

        public static string EnsureProfile(string mapPath, string label)
        {
            string name = !string.IsNullOrEmpty(label) ? label : Program.LabelOf(mapPath);
            // A name with characters invalid in file names gives an empty result instead of a
            // file.
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "";
            string p = ProfilePath(name);
            if (!File.Exists(p))
            {
                // A new profile gets a header of comment lines and is written as UTF-8 with a BOM;
                // an existing file is left untouched.
                File.WriteAllText(p, "# 豁免档案：" + name + "\r\n# 每行一条：键 = 值 | 键 = 值 | 理由 = …（键：触发器 / 函数 / 标题包含 / 写法）\r\n\r\n", new UTF8Encoding(true));
            }
            return name;
        }

        public static ExemptRule ParseRule(string line)
        {
            string t = (line ?? "").Trim();
            if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal) || t.StartsWith("//", StringComparison.Ordinal)) return null;
            var r = new ExemptRule { Line = t };
            foreach (string part in t.Split('|'))
            {
                // Only the first '=' splits a part, so `理由 = a=b` keeps a=b as the value. A part
                // with no key before '=' is skipped, and a repeated key keeps its first value.
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string k = part.Substring(0, eq).Trim(), v = part.Substring(eq + 1).Trim();
                if (k.Length > 0 && !r.Keys.ContainsKey(k)) r.Keys[k] = v;
            }
            // A line with no key/value pair yields null, just as a comment does.
            return r.Keys.Count > 0 ? r : null;
        }

        public static string RuleText(ExemptRule r)
        {
            var parts = new List<string>();
            foreach (string k in MatchKeys) if (r.Get(k).Length > 0) parts.Add(k + "：" + r.Get(k));
            // Falls back to the raw line when the rule has none of the four matching keys.
            if (parts.Count == 0) parts.Add(r.Line);
            return string.Join("，", parts.ToArray()) + (r.Get("理由").Length > 0 ? "（理由：" + r.Get("理由") + "）" : "");
        }

        private static List<ExemptRule> Rules(string prof)
        {
            var list = new List<ExemptRule>();
            if (string.IsNullOrEmpty(prof) || !File.Exists(ProfilePath(prof))) return list;
            // Read afresh on every call, so edits by AddRule and DelLines are seen at once.
            foreach (string ln in File.ReadAllLines(ProfilePath(prof), Encoding.UTF8))
            {
                var r = ParseRule(ln);
                if (r != null) list.Add(r);
            }
            return list;
        }

        public static List<string> KindsOfProfile(string prof)
        {
            var kinds = new List<string>();
            // Distinct 写法 values, in first-seen order.
            foreach (var r in Rules(prof)) if (r.Get("写法").Length > 0 && !kinds.Contains(r.Get("写法"))) kinds.Add(r.Get("写法"));
            return kinds;
        }

        private static bool Matches(ExemptRule r, Model m, Finding f)
        {
            // Every matching key present must hold. A rule with none of them never matches,
            // whatever other keys it carries.
            bool any = false;
            foreach (string k in MatchKeys)
            {
                string v = r.Get(k);
                if (v.Length == 0) continue;
                any = true;
                // A trigger value matches either the editor trigger name or the finding's
                // TriggerKey.
                if (k == "触发器" && TrigOf(m, f) != v && f.TriggerKey != v) return false;
                if (k == "函数" && f.FuncName != v) return false;
                // The title is a substring test, so a stored title stem keeps matching when counts
                // in the title change; function and kind must be equal.
                if (k == "标题包含" && f.Title.IndexOf(v, StringComparison.Ordinal) < 0) return false;
                if (k == "写法" && f.Kind != v) return false;
            }
            return any;
        }

        // 把命中档案规则的结论从 found 里拿出来返回；bindIds 是命中的规则的报告页ID
        public static List<Finding> Apply(Model m, string mapPath, string exemptArg, List<Finding> found, out string profName, out int ruleCount, out List<string> bindIds)
        {
            profName = MatchProfile(mapPath, exemptArg);
            bindIds = new List<string>();
            var rules = Rules(profName);
            ruleCount = rules.Count;
            var exempted = new List<Finding>();
            if (rules.Count == 0) return exempted;
            for (int i = 0; i < found.Count; i++)
            {
                var f = found[i];
                if (!CanExempt(f)) continue;
                // The first matching rule in file order wins.
                var hit = rules.Find(r => Matches(r, m, f));
                if (hit == null) continue;
                exempted.Add(f);
                // RemoveAt shifts the next finding into slot i, so i is decremented to visit it.
                found.RemoveAt(i--);
                // A rule without an ID adds an empty string, which keeps positions aligned with
                // the returned list.
                bindIds.Add(hit.Get("报告页ID"));   // 与返回的结论一一对应（页面上的取消按钮）
            }
            return exempted;
        }

        // 编辑器里的触发器名；查不到是 ""
        public static string TrigOf(Model m, Finding f)
        {
            // Lookup order: the first TriggerRefs entry, then the bridge by trigger variable and
            // then by function name, then JToGui.TriggerByKey; without a bridge the result is
            // empty.
            if (f.TriggerRefs.Count > 0) return f.TriggerRefs[0];
            if (m != null && m.Bridge != null)
            {
                var s = m.Bridge.OfVar(f.TriggerVar) ?? m.Bridge.OfFunc(f.FuncName);
                if (s != null && s.Name.Length > 0) return s.Name;
                return JToGui.TriggerByKey(m, f.TriggerKey);
            }
            return "";
        }

        public static string KindOf(Model m, Finding f)
        {
            string t = f.Title;
            // Checks run in order and the first hit decides, so a leak titled 物品 Item 未销毁 inside
            // an Init function is classed 初始放置, not 物品掉落. Every non-empty result is one of KINDS.
            if (f.Category == "泄露" && (f.TriggerKey == "(底层系统库函数)" || t.IndexOf("YDWE 内建库", StringComparison.Ordinal) >= 0)) return "库函数";
            if (f.Category == "泄露" && m != null && (m.OneTime.Contains(f.FuncName) || f.FuncName.StartsWith("Init", StringComparison.Ordinal))) return "初始放置";
            if (f.Category == "泄露" && t.StartsWith("物品 Item 未销毁", StringComparison.Ordinal)) return "物品掉落";
            if (t.IndexOf("条件顺序逆序", StringComparison.Ordinal) >= 0) return "条件顺序";
            if (t.IndexOf("被「禁用」的节点", StringComparison.Ordinal) >= 0) return "禁用节点";
            if (f.Category == "异步") return "本地分支";
            if (f.Category == "文本") return "物编文本";
            if (f.Category == "卡顿" && (t.IndexOf("周期", StringComparison.Ordinal) >= 0 || t.IndexOf("每帧", StringComparison.Ordinal) >= 0)) return "高频周期";
            return "";
        }

        /// <summary>
        /// Findings titled as the hot-spot ranking are never exempted.
        /// </summary>
        public static bool CanExempt(Finding f) { return !f.Title.StartsWith("累积热点榜", StringComparison.Ordinal); }

        private static string Hex8(string s)
        {
            // MD5 of the UTF-8 text, with the first 4 bytes as 8 lowercase hex digits; the same
            // input always gives the same ID.
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0, 4).Replace("-", "").ToLowerInvariant();
        }

        // 标题里括号 / 冒号之前的固定部分（后面多是会变的数量）
        private static string Stem(string title)
        {
            // Cuts at the first full-width '（', full-width '：' or ASCII '(', so 循环定时器周期过短（0.005
            // 秒…） becomes 循环定时器周期过短. A title that starts with one of these (cut 0) is kept whole.
            int cut = title.IndexOfAny(new[] { '（', '：', '(' });
            return (cut > 0 ? title.Substring(0, cut) : title).Trim();
        }

        /// <summary>
        /// Uses the title stem rather than the full title, so a card keeps its ID when counts in
        /// its title change.
        /// </summary>
        public static string UiIdOf(Model m, Finding f) { return Hex8(f.Category + "|" + Stem(f.Title) + "|" + f.FuncName + "|" + TrigOf(m, f)); }

        public static string UiIdOfKind(string kind) { return Hex8("写法|" + kind); }

        /// <summary>
        /// '|' becomes a full-width slash so a value cannot split the rule, and line breaks become
        /// spaces so the rule stays on one line.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("|", "／").Replace("\r", " ").Replace("\n", " ").Trim(); }

        public static string BuildLine(Model m, Finding f, string reason, string id)
        {
            var parts = new List<string>();
            string trig = TrigOf(m, f);
            // Trigger and function keys are written only when known. The title stem is always
            // written and 写法 never is, so the rule targets this card and not a whole kind.
            if (trig.Length > 0) parts.Add("触发器 = " + Clean(trig));
            if (f.FuncName.Length > 0) parts.Add("函数 = " + Clean(f.FuncName));
            parts.Add("标题包含 = " + Clean(Stem(f.Title)));
            parts.Add("理由 = " + Clean(reason));
            parts.Add("报告页ID = " + id);
            return string.Join(" | ", parts.ToArray());
        }

        public static string BuildKindLine(string kind, string reason)
        {
            // The ID depends on the kind alone, so DelRule with UiIdOfKind(kind) and DelKind both
            // reach this line.
            return "写法 = " + Clean(kind) + " | 理由 = " + Clean(reason) + " | 报告页ID = " + UiIdOfKind(kind);
        }

        // 文件原样读写：保留 BOM，增一行再删掉后字节不变
        private static string ReadRaw(string path, out bool bom)
        {
            byte[] b = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            // Detects a UTF-8 BOM (EF BB BF) and decodes the rest without it; a missing file reads
            // as empty with no BOM.
            bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;
            return new UTF8Encoding(false).GetString(b, bom ? 3 : 0, b.Length - (bom ? 3 : 0));
        }

        /// <summary>
        /// Writes a BOM exactly when bom is true, matching what ReadRaw saw.
        /// </summary>
        private static void WriteRaw(string path, string text, bool bom) { File.WriteAllText(path, text, new UTF8Encoding(bom)); }

        public static bool AddRule(string prof, string id, string line, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(prof)) { err = "没有豁免档案"; return false; }
            try
            {
                string path = ProfilePath(prof);
                // A file that does not yet exist will be written with a BOM.
                bool bom = true;
                string text = File.Exists(path) ? ReadRaw(path, out bom) : "";
                // If the ID is already in the profile, nothing is written and the call still
                // succeeds; an empty ID skips this check.
                if (id.Length > 0 && Rules(prof).Exists(r => r.Get("报告页ID") == id)) return true;
                // CRLF is used when the file already has one or has no newline at all, including
                // an empty file; otherwise LF is used.
                string nl = text.IndexOf("\r\n", StringComparison.Ordinal) >= 0 || text.IndexOf('\n') < 0 ? "\r\n" : "\n";
                // 没有尾换行的档案：换行加在前面、自己不带尾换行，删掉时连前面那个换行一起删，字节复原
                if (text.Length > 0 && !text.EndsWith("\n", StringComparison.Ordinal)) WriteRaw(path, text + nl + line, bom);
                else WriteRaw(path, text + line + nl, bom);
                return true;
            }
            catch (Exception ex) { err = "写豁免档案失败：" + ex.Message; return false; }
        }

        // 删掉满足条件的规则行（连同它的换行）
        private static int DelLines(string prof, Predicate<ExemptRule> which, out string err)
        {
            err = "";
            string path = ProfilePath(prof ?? "");
            if (string.IsNullOrEmpty(prof) || !File.Exists(path)) { err = "没有豁免档案"; return 0; }
            bool bom;
            string text = ReadRaw(path, out bom);
            int n = 0, pos = 0;
            while (pos < text.Length)
            {
                int nlAt = text.IndexOf('\n', pos);
                // Each slice runs through its '\n', so a CRLF line's '\r' is trimmed by ParseRule
                // and removed with the line.
                int end = nlAt < 0 ? text.Length : nlAt + 1;
                var r = ParseRule(text.Substring(pos, end - pos));
                if (r != null && which(r))
                {
                    int from = pos, to = end;
                    // A last line with no newline takes the preceding '\r\n' or '\n' with it
                    // instead, undoing how AddRule appends to such a file.
                    if (nlAt < 0 && pos > 0) from = text[pos - 1] == '\n' && pos >= 2 && text[pos - 2] == '\r' ? pos - 2 : pos - 1;
                    text = text.Substring(0, from) + text.Substring(to);
                    // pos stays put because the next line has shifted into place.
                    pos = from;
                    n++;
                    continue;
                }
                pos = end;
            }
            // The file is rewritten only when at least one line was removed.
            if (n > 0) WriteRaw(path, text, bom);
            return n;
        }

        public static bool DelRule(string prof, string exid, out string err)
        {
            if (DelLines(prof, r => r.Get("报告页ID") == exid, out err) > 0) return true;
            // An error from DelLines is kept; the not-found message is set only when none was
            // given.
            if (err.Length == 0) err = "档案里没找到这条规则（" + exid + "）";
            return false;
        }

        public static bool DelKind(string prof, string kind, out string err)
        {
            if (DelLines(prof, r => r.Get("写法") == kind, out err) > 0) return true;
            if (err.Length == 0) err = "档案里没有「写法 = " + kind + "」";
            return false;
        }
    }
}
