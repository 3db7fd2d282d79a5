using System;

namespace War3MapCheck
{
    // 自更新：检查新版本、下载替换、清理旧文件。
    internal static class Updater
    {
        public static string CurrentVersion { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }

        public static void CleanupOldFiles() { throw new NotImplementedException("[updater]"); }

        public static int CheckInteractively() { throw new NotImplementedException("[updater]"); }

        public static int SelfTestUpdate(string urlOrNull, bool apply) { throw new NotImplementedException("[updater]"); }

        public static void StartBackgroundCheck(string[] args) { throw new NotImplementedException("[updater]"); }

        public static void ShowPendingIfAny() { throw new NotImplementedException("[updater]"); }
    }
}
