using System;
using System.Collections.Generic;

namespace War3MapCheck
{
    // 优化工具窗口（主窗口）及其对话框的后端：分析、工作副本、单条/整图修复、编辑器原文。
    internal static class 工具
    {
        public class 依赖项
        {
            public string 名称 = "";
            public bool 就绪;
            public string 用途 = "";
            public string 位置 = "";
            public string 怎么装 = "";
            public string 下载页 = "";
        }

        public class 原文行
        {
            public string 文 = "";
            public int 深;
            public bool 分组;
            public bool 问题;
        }

        public class 代码块
        {
            public int 起, 止;
            public List<int> 红行 = new List<int>();
            public bool 是红(int line) { return 红行.Contains(line); }
        }

        public static string 工作区 { get { throw new NotImplementedException("[optimizer]"); } }

        public static void 初始化() { throw new NotImplementedException("[optimizer]"); }

        public static List<Finding> 分析(string map, out string err) { throw new NotImplementedException("[optimizer]"); }

        public static string 触发器名(Finding f) { throw new NotImplementedException("[optimizer]"); }

        public static string 单条可行性(Finding f) { throw new NotImplementedException("[optimizer]"); }

        public static bool 可整图(Finding f) { throw new NotImplementedException("[optimizer]"); }

        public static bool 不合自动改(string title) { throw new NotImplementedException("[optimizer]"); }

        public static int 排序等级(Finding f) { throw new NotImplementedException("[optimizer]"); }

        public static string 工作副本路径(string map) { throw new NotImplementedException("[optimizer]"); }

        public static string 工作副本(string map, bool resetFromOriginal) { throw new NotImplementedException("[optimizer]"); }

        public static string[] 取J行(string map, out string why) { throw new NotImplementedException("[optimizer]"); }

        public static Model 上下文模型(string map) { throw new NotImplementedException("[optimizer]"); }

        public static List<代码块> 找存疑(string map, Finding f, out string why) { throw new NotImplementedException("[optimizer]"); }

        public static List<原文行> 编辑器原文(string map, Finding f, out string why) { throw new NotImplementedException("[optimizer]"); }

        public static bool 是YDWE注入行(string jassLine) { throw new NotImplementedException("[optimizer]"); }

        public static List<string> 回调名(Finding f) { throw new NotImplementedException("[optimizer]"); }

        public static List<string> 派发目标(Finding f, Model m) { throw new NotImplementedException("[optimizer]"); }

        public static bool 修复一条(Finding f, string map, out string log, string target) { throw new NotImplementedException("[optimizer]"); }

        public static bool 跑修复器(string fixerId, string map, out string log) { throw new NotImplementedException("[optimizer]"); }

        public static List<依赖项> 环境检查() { throw new NotImplementedException("[optimizer]"); }

        public static bool 是地图包(string path) { throw new NotImplementedException("[optimizer]"); }
    }
}
