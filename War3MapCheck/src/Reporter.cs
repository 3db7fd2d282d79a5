/*
 * Renders a Model and its findings as a self-contained HTML page and writes findings as JSON. Html
 * groups findings by category, stores that order in LastOrder and numbers the alert cards by
 * position in it. The embedded script posts those card indices, exemption ids and SessionIndex to
 * ServeUrl. With an empty ServeUrl, the page still renders, but its buttons only alert an offline
 * message. ExportJson uses one per-finding layout for both active and exempted findings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace War3MapCheck
{
    // HTML 报告与处方 JSON 导出。静态字段由 Program 在调用 Html() 之前设好。
    internal static class Reporter
    {
        /// <summary>
        /// Findings suppressed by exemptions. ExemptIds holds, at the same positions, the id each
        /// cancel button sends.
        /// </summary>
        public static List<Finding> Exempted = new List<Finding>();
        public static List<string> ExemptIds = new List<string>();
        public static string ExemptProfile = "";
        public static List<string> ExemptKinds = new List<string>();
        public static string ExemptTarget = "";
        public static string ServeUrl = "";
        /// <summary>
        /// Written into the page as __EXS and sent as s with every post.
        /// </summary>
        public static int SessionIndex;
        /// <summary>
        /// Category-sorted findings from the last Html call. A card's posted idx is a position in
        /// this list.
        /// </summary>
        public static List<Finding> LastOrder = new List<Finding>();

        /// <summary>
        /// Severity names and CSS classes share positions.
        /// </summary>
        private static readonly string[] Sevs = { "高危", "中危", "低危", "提示" };
        private static readonly string[] SevCls = { "hi", "md", "lo", "in" };
        private static readonly string[] Cats = { "卡顿", "崩图", "异步", "泄露", "文本" };
        /// <summary>
        /// Category heading numerals start at 二 because 一 is the overview section. Headings past
        /// the sixth get no numeral.
        /// </summary>
        private static readonly string[] Nums = { "二", "三", "四", "五", "六", "七" };

        public static string E(string s) { return WebUi.Esc(s); }

        private static string SevClass(string sev)
        {
            // '中危' is index 1 and gives md. Any text not in Sevs falls back to in.
            int i = Array.IndexOf(Sevs, sev);
            return SevCls[i < 0 ? 3 : i];
        }

        /// <summary>
        /// .exr starts hidden, and exTog shows it when the card's exemption box is ticked.
        /// </summary>
        private const string Css =
            "body{font-family:'Microsoft YaHei',sans-serif;background:#f5f6f8;color:#222;margin:0;padding:20px 28px;line-height:1.7}" +
            "h1{font-size:22px}h2{font-size:18px;margin-top:28px;border-bottom:1px solid #ccd}" +
            ".cards div{display:inline-block;width:110px;margin:0 10px 10px 0;padding:8px;border-radius:6px;color:#fff;text-align:center}" +
            ".cards b{display:block;font-size:24px}.hi{background:#c0392b}.md{background:#e67e22}.lo{background:#2980b9}.in{background:#7f8c8d}" +
            ".fd{background:#fff;border-left:5px solid #999;margin:10px 0;padding:8px 12px}.fd.hi{border-color:#c0392b}.fd.md{border-color:#e67e22}" +
            ".fd.lo{border-color:#2980b9}.fd.ex{border-color:#27ae60;opacity:.85}.ttl{font-weight:bold}.meta{color:#666;font-size:13px}" +
            "pre{white-space:pre-wrap;background:#f0f2f5;padding:6px;margin:4px 0}.exbar{float:right;font-size:13px}.exr{display:none}" +
            ".sum{float:right;font-size:13px;color:#888}.flt button{margin-right:6px}.opt-tab td,.opt-tab th{border:1px solid #ccd;padding:4px}";

        /// <summary>
        /// exPost alerts and stops when __EXAPI is empty, otherwise posts form data prefixed with
        /// the session index. A done callback receives the parsed reply; without one, the message
        /// is shown and the page reloads on ok. flt shows cards whose data-cat matches, or every
        /// card for 全部.
        /// </summary>
        private const string Js =
            "function exPost(q,done){if(!window.__EXAPI){alert('离线报告：检查时加 --web 才能在页面上改豁免 / 拿药');return;}" +
            "var x=new XMLHttpRequest();x.open('POST',window.__EXAPI);x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');" +
            "x.onload=function(){var r={};try{r=JSON.parse(x.responseText);}catch(e){}if(done){done(r);return;}alert(r.msg||x.responseText);if(r.ok)location.reload();};" +
            "x.send('s='+window.__EXS+'&'+q);}\n" +
            "function exTog(cb){var r=cb.parentNode.parentNode.querySelector('.exr');if(cb.checked){r.style.display='inline-block';}else{r.style.display='none';}}\n" +
            "function exSave(b,i){var v=b.parentNode.querySelector('.rsn').value;exPost('op=add&idx='+i+'&rsn='+encodeURIComponent(v));}\n" +
            "function exDel(b){exPost('op=del&exid='+b.getAttribute('data-exid'));}\n" +
            "function kindTog(cb){var k=cb.getAttribute('data-kind');if(cb.checked){var v=prompt('整类豁免「'+k+'」的理由','')||'';" +
            "exPost('op=addkind&kind='+encodeURIComponent(k)+'&rsn='+encodeURIComponent(v));}else exPost('op=delkind&kind='+encodeURIComponent(k));}\n" +
            "function optGo(op,fx){exPost('op='+op+'&fixer='+encodeURIComponent(fx),function(r){var o=document.getElementById('optout');" +
            "o.innerHTML=(r.html||'')+'<p>'+(r.ok?'':'⚠ ')+(r.msg||'')+'</p>';});}\n" +
            "function flt(f){var a=document.querySelectorAll('.fd');for(var i=0;i<a.length;i++)a[i].style.display=(f==='全部'||a[i].getAttribute('data-cat')===f)?'':'none';}\n";

        public static string Html(Model m, List<Finding> F)
        {
            // The live controls depend only on ServeUrl being set.
            bool live = ServeUrl.Length > 0;
            var order = new List<Finding>();
            // Fixed categories come first in their set order, then other categories in order of
            // first appearance, and findings keep their input order within each. For example,
            // inputs in 泄露, X, 卡顿 are ordered 卡顿, 泄露, X.
            var cats = new List<string>(Cats);
            foreach (var f in F) if (!cats.Contains(f.Category)) cats.Add(f.Category);
            foreach (string c in cats) foreach (var f in F) if (f.Category == c) order.Add(f);
            // Replaced on every render, so posted indices refer to the most recently built page.
            LastOrder = order;

            var sb = new StringBuilder();
            // The heading names the source path when one was recorded, otherwise the script path.
            string name = Program.LabelOf(m.SrcPath.Length > 0 ? m.SrcPath : m.FilePath);
            sb.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>检查报告 - ").Append(E(name)).Append("</title><style>")
              .Append(Css).Append("</style></head><body>\n<h1>War3Map 检查报告：").Append(E(name)).Append("</h1>\n");
            sb.Append("<p class=\"meta\">脚本：").Append(E(m.FilePath));
            if (m.SrcPath.Length > 0) sb.Append("<br>来源：").Append(E(m.SrcKind)).Append(" ").Append(E(m.SrcPath));
            if (m.SrcNote.Length > 0) sb.Append("<br>").Append(E(m.SrcNote));
            sb.Append("<br>生成于 ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("　检查器 v").Append(E(Updater.CurrentVersion)).Append("</p>\n");

            sb.Append("<div class=\"cards\">");
            for (int i = 0; i < Sevs.Length; i++)
            {
                int n = 0;
                // Counts come from F directly, so unknown severities land in the 提示 card.
                foreach (var f in F) if (SevClass(f.Severity) == SevCls[i]) n++;
                sb.Append("<div class=\"card ").Append(SevCls[i]).Append("\"><b>").Append(n).Append("</b><span>").Append(Sevs[i]).Append("</span></div>");
            }
            sb.Append("</div>\n<p>本次已忽略 ").Append(Exempted.Count).Append(" 条");
            if (ExemptProfile.Length > 0) sb.Append("（豁免档案：豁免\\").Append(E(ExemptProfile)).Append(".txt）");
            // The target file is shown only on a live page, where exemptions can be written.
            if (live && ExemptTarget.Length > 0) sb.Append("　页面上的豁免写进：豁免\\").Append(E(ExemptTarget)).Append(".txt");
            sb.Append("</p>\n");

            sb.Append("<details class=\"opt\" open><summary><b>优化器</b>（体检 → 处方 → 拿药 → 复检）</summary>")
              .Append(Optimizer.PrescribeHtml(F, live, Exempted.Count)).Append("<div id=\"optout\"></div></details>\n");

            // A filter button exists only for categories with findings. Its data-f equals the
            // cards' data-cat, and exempted cards use 豁免.
            sb.Append("<div class=\"flt\"><button data-f=\"全部\" onclick=\"flt(this.getAttribute('data-f'))\">全部（").Append(order.Count).Append("）</button>");
            foreach (string c in cats)
            {
                int n = order.FindAll(f => f.Category == c).Count;
                if (n > 0) sb.Append("<button data-f=\"").Append(E(c)).Append("\" onclick=\"flt(this.getAttribute('data-f'))\">").Append(E(c)).Append("（").Append(n).Append("）</button>");
            }
            if (Exempted.Count > 0) sb.Append("<button data-f=\"豁免\" onclick=\"flt(this.getAttribute('data-f'))\">豁免（").Append(Exempted.Count).Append("）</button>");
            sb.Append("</div>\n");

            // 通用豁免：有命中的写法在前，已勾选但本次 0 条的也列出来
            sb.Append("<details class=\"exkind\"><summary>通用豁免（整类写法，勾上即写进档案）</summary>");
            var shown = new List<string>();
            foreach (string k in Exempt.KINDS)
            {
                int n = 0;
                foreach (var f in F) if (f.Kind == k) n++;
                foreach (var f in Exempted) if (f.Kind == k) n++;
                if (n > 0) { shown.Add(k); sb.Append(KindBox(k, n)); }
            }
            // Only kinds listed in Exempt.KINDS are offered, so a ticked kind missing from that
            // list is not shown.
            foreach (string k in ExemptKinds) if (!shown.Contains(k) && Array.IndexOf(Exempt.KINDS, k) >= 0) sb.Append(KindBox(k, 0));
            sb.Append("</details>\n");

            sb.Append("<h2>一、概况</h2><p>总行数 ").Append(m.Lines.Length).Append("，函数 ").Append(m.Funcs.Count)
              .Append("，J 侧触发器 ").Append(m.Triggers.Count).Append("；结论 ").Append(order.Count).Append(" 条。</p>\n");
            // ci counts headings printed, and idx counts alert cards across all categories, so idx
            // equals the finding's position in order.
            int ci = 0, idx = 0;
            foreach (string c in cats)
            {
                var list = order.FindAll(f => f.Category == c);
                // A fixed category gets a heading even with zero findings.
                if (list.Count == 0 && Array.IndexOf(Cats, c) < 0) continue;
                sb.Append("<h2>").Append(ci < Nums.Length ? Nums[ci] : "") .Append("、").Append(E(c)).Append("（").Append(list.Count).Append("）</h2>\n");
                ci++;
                foreach (var f in list) Card(sb, f, idx++, null);
            }

            sb.Append("<h2>七、触发器</h2><p>");
            // Editor triggers are reported only when the wtg model loaded with Ok set.
            if (m.Wtg != null && m.Wtg.Ok) sb.Append("编辑器触发器 ").Append(m.Wtg.Triggers.Count).Append(" 个").Append(m.Wtg.FromJ ? "（由 war3map.j 合成）" : "（war3map.wtg）");
            else sb.Append("没有触发器模型");
            if (m.Bridge != null) sb.Append("；J 侧触发器块 ").Append(m.Bridge.Sections.Count).Append(" 个，与编辑器对上 ").Append(m.Bridge.Matched).Append(" 个");
            sb.Append("。</p>\n");
            sb.Append("<h2>八、物体数据</h2><p>");
            // Destructables and doodads have no separate count here but are included in Total.
            if (m.Obj != null)
                sb.Append("单位 ").Append(m.Obj.Unit.Count).Append(" / 技能 ").Append(m.Obj.Ability.Count).Append(" / 物品 ").Append(m.Obj.Item.Count)
                  .Append(" / 魔法效果 ").Append(m.Obj.Buff.Count).Append(" / 科技 ").Append(m.Obj.Upgrade.Count).Append("（共 ").Append(m.Obj.Total)
                  .Append(" 个）").Append(m.Obj.SourceNote.Length > 0 ? "，来自 " + E(m.Obj.SourceNote) : "").Append("；标准对象名 ").Append(m.Obj.StdCount).Append(" 条");
            else sb.Append("没有物编数据");
            sb.Append("。</p>\n");

            if (Exempted.Count > 0)
            {
                sb.Append("<h2>九、已豁免（").Append(Exempted.Count).Append("）</h2>\n");
                // Each exempted card takes the id at its position in ExemptIds, or an empty id
                // when the list is shorter. Any non-null id selects the exempted layout in Card.
                for (int i = 0; i < Exempted.Count; i++) Card(sb, Exempted[i], -1, i < ExemptIds.Count ? ExemptIds[i] : "");
            }
            // The endpoint and session index are assigned before the functions that read them.
            sb.Append("<script>window.__EXAPI=\"").Append(ServeUrl).Append("\";window.__EXS=").Append(SessionIndex).Append(";\n").Append(Js).Append("</script>\n</body></html>\n");
            return sb.ToString();
        }

        private static string KindBox(string k, int n)
        {
            // The box starts ticked when the kind is already exempted. Toggling it calls kindTog,
            // which posts addkind with a prompted reason, or delkind.
            return "<label style=\"margin-right:14px\"><input type=\"checkbox\" data-kind=\"" + E(k) + "\"" + (ExemptKinds.Contains(k) ? " checked" : "")
                + " onchange=\"kindTog(this)\"> " + E(k) + "（" + n + " 条）</label>";
        }

        // idx >= 0：报警卡片（带豁免控件）；exid != null：已豁免卡片（带取消按钮）
        private static void Card(StringBuilder sb, Finding f, int idx, string exid)
        {
            // Findings that Exempt.CanExempt rejects are shown as summary items with no exemption
            // control.
            bool board = !Exempt.CanExempt(f);
            // Exempted cards use the 豁免 filter category. Alert cards carry their index in data-idx
            // for exSave to post.
            if (exid != null) sb.Append("<div class=\"fd ex\" data-cat=\"豁免\">");
            else sb.Append("<div class=\"fd ").Append(SevClass(f.Severity)).Append("\" data-cat=\"").Append(E(f.Category)).Append("\" data-idx=\"").Append(idx).Append("\">");
            if (exid != null)
            {
                // The rule reads as a whole-kind exemption when exid equals Exempt's UI id for the
                // finding's kind, otherwise as a single-item exemption.
                bool kind = f.Kind.Length > 0 && exid == Exempt.UiIdOfKind(f.Kind);
                sb.Append("<span class=\"exbar2\">命中规则：").Append(kind ? "写法 = " + E(f.Kind) : "本条（报告页ID = " + E(exid) + "）")
                  .Append(" <button data-exid=\"").Append(E(exid)).Append("\" onclick=\"exDel(this)\">取消豁免</button></span>");
            }
            else if (board) sb.Append("<span class=\"sum\">汇总项：按其它结论实时算出，不单独豁免</span>");
            else sb.Append("<span class=\"exbar\"><label><input type=\"checkbox\" onchange=\"exTog(this)\"> 豁免</label> <span class=\"exr\"><input class=\"rsn\" placeholder=\"理由\"> <button onclick=\"exSave(this,")
                   .Append(idx).Append(")\">保存豁免</button></span></span>");
            sb.Append("[").Append(E(f.Severity)).Append("] <span class=\"ttl\">").Append(E(f.Title)).Append("</span>");
            sb.Append("<div class=\"meta\">触发器：").Append(E(f.TriggerKey.Length > 0 ? f.TriggerKey : "(未定位)"));
            if (f.TriggerRefs.Count > 0) sb.Append("（编辑器：").Append(E(string.Join("、", f.TriggerRefs.ToArray()))).Append("）");
            if (f.FuncName.Length > 0) sb.Append("　函数：").Append(E(f.FuncName));
            if (f.Line > 0) sb.Append("　行 ").Append(f.Line);
            if (f.Events.Length > 0) sb.Append("　事件：").Append(E(f.Events));
            if (f.Kind.Length > 0) sb.Append("　写法：").Append(E(f.Kind));
            sb.Append("</div>");
            if (f.Evidence.Length > 0) sb.Append("<pre>").Append(E(f.Evidence)).Append("</pre>");
            // The Chinese evidence is shown only when it differs from the raw evidence once all
            // whitespace is ignored.
            if (f.EvidenceCn.Length > 0 && Regex.Replace(f.EvidenceCn, @"\s", "") != Regex.Replace(f.Evidence, @"\s", ""))
                sb.Append("<div class=\"meta\">证据（中文）：</div><pre>").Append(E(f.EvidenceCn)).Append("</pre>");
            if (f.GuiText.Length > 0) sb.Append("<div class=\"meta\">编辑器里对应：</div><pre>").Append(E(f.GuiText)).Append("</pre>");
            if (f.Advice.Length > 0) sb.Append("<div>建议：").Append(E(f.Advice)).Append("</div>");
            sb.Append("</div>\n");
        }

        /// <summary>
        /// Wraps text in quotes after WebUi.JsNl, and a null becomes an empty string first.
        /// </summary>
        private static string J(string s) { return "\"" + WebUi.JsNl(s ?? "") + "\""; }

        private static void JsonFinding(StringBuilder sb, Model m, Finding f, int idx, bool last)
        {
            // trigger is resolved through Exempt.TrigOf with the model, apart from triggerKey.
            // Sites are written as bare numbers and refs as quoted strings.
            string trig = Exempt.TrigOf(m, f);
            var sites = new List<string>();
            foreach (int s in f.Sites) sites.Add(s.ToString());
            var refs = new List<string>();
            foreach (string r in f.TriggerRefs) refs.Add(J(r));
            sb.Append("\n    { \"idx\": ").Append(idx)
              .Append(", \"category\": ").Append(J(f.Category)).Append(", \"severity\": ").Append(J(f.Severity)).Append(", \"kind\": ").Append(J(f.Kind))
              .Append(", \"title\": ").Append(J(f.Title)).Append(", \"evidence\": ").Append(J(f.Evidence)).Append(", \"evidenceCn\": ").Append(J(f.EvidenceCn))
              .Append(", \"advice\": ").Append(J(f.Advice)).Append(", \"triggerKey\": ").Append(J(f.TriggerKey)).Append(", \"func\": ").Append(J(f.FuncName))
              .Append(", \"gui\": ").Append(J(f.GuiText)).Append(", \"trigger\": ").Append(J(trig))
              .Append(", \"autoLoc\": ").Append(f.AutoLoc ? "true" : "false").Append(", \"line\": ").Append(f.Line)
              .Append(", \"sites\": [").Append(string.Join(", ", sites.ToArray())).Append("], \"triggerRefs\": [").Append(string.Join(", ", refs.ToArray())).Append("] }")
              .Append(last ? "" : ",");
        }

        public static void ExportJson(string outPath, Model m, string label, List<Finding> found, List<Finding> exempted)
        {
            var sb = new StringBuilder();
            sb.Append("{\n  \"label\": ").Append(J(label)).Append(",\n  \"script\": ").Append(J(m.FilePath))
              .Append(",\n  \"version\": ").Append(J(Updater.CurrentVersion)).Append(",\n  \"findings\": [");
            // idx restarts at 0 in each array, so it is a position in found or exempted, not in
            // LastOrder.
            for (int i = 0; i < found.Count; i++) JsonFinding(sb, m, found[i], i, i == found.Count - 1);
            sb.Append("\n  ],\n  \"exempted\": [");
            // A null exempted list produces an empty array.
            var ex = exempted ?? new List<Finding>();
            for (int i = 0; i < ex.Count; i++) JsonFinding(sb, m, ex[i], i, i == ex.Count - 1);
            sb.Append("\n  ]\n}\n");
            string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
            // The output folder is created when missing.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Writes UTF-8 without a byte order mark, replacing any existing file.
            File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
