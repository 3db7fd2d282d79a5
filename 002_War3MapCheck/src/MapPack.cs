using System;

namespace War3MapCheck
{
    // 地图包（.w3x/.w3m/.w3n）解包，以及认出 w3x2lni 工程。
    internal static class MapPack
    {
        public static MapPackResult Import(string mapPath, string outDir, bool keep) { throw new NotImplementedException("[packs]"); }

        public static string FindLniProject(string mapPath) { throw new NotImplementedException("[packs]"); }

        public static MapPackResult FromLniProject(string projDir) { throw new NotImplementedException("[packs]"); }
    }
}
