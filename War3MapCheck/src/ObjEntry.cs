/*
 * One object-data record: its code, display name, editor suffix, field values and field labels.
 * Both lookups return an empty string for a missing key instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 物编里的一个对象（单位/技能/物品……），F 是它的字段 键 → 文本值。
    internal class ObjEntry
    {
        public string Id = "";
        public string Name = "";
        public string Suffix = "";
        /// <summary>
        /// Also receives Name. EditorSuffix and keys starting with _ are kept out by
        /// ObjTable.ReadIni.
        /// </summary>
        public Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.Ordinal);
        // 字段键 → 中文名（lni 里写在键上面的 -- 注释）
        public Dictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Get(string fieldKey)
        {
            string v;
            return F.TryGetValue(fieldKey, out v) ? v : "";
        }

        public string Label(string fieldKey)
        {
            string v;
            return Labels.TryGetValue(fieldKey, out v) ? v : "";
        }
    }
}
