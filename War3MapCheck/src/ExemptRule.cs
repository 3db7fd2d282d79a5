/*
 * Holds one parsed exemption rule: the trimmed source line and its key/value pairs, with Get
 * returning an empty string for an absent key.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 豁免档案里的一条规则（Exempt.ParseRule 解析出来）。
    internal class ExemptRule
    {
        public string Line = "";
        public Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Get(string key)
        {
            string v;
            return Keys.TryGetValue(key, out v) ? v : "";
        }
    }
}
