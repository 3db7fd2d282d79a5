/*
 * Carries one report's title, profile name and findings, plus callbacks for rendering, adding or
 * removing exemptions and kinds, and running optimisation with a string map.
 */
using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 注册到本地交互服务的一份报告；Program.RunOne 接上各个回调。
    internal class WebSession
    {
        public int Index;
        public string Title = "";
        public string ProfileName = "";
        public List<Finding> Cards = new List<Finding>();
        public Func<string> Render;
        public Func<int, string, WebResult> AddExempt;
        public Func<string, WebResult> DelExempt;
        public Func<string, string, WebResult> AddKind;
        public Func<string, WebResult> DelKind;
        public Func<Dictionary<string, string>, WebResult> Optimize;
    }
}
