/*
 * Turns a map path into a MapPackResult. Import opens an MPQ archive through StormLib and extracts
 * the script, the optional trigger file and the object data into a working folder, then reads the
 * object data into an ObjTable. FindLniProject recognises a small non-MPQ link file, and
 * FromLniProject uses that project's files where they lie. ReadObjFile decodes binary object-data
 * records into ObjEntry values keyed by object id. Import reports failures through res.Error
 * instead of throwing, closes the archive handle on every path, and deletes its temporary folder
 * when it fails without keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace War3MapCheck
{
    // 地图包（.w3x/.w3m/.w3n，MPQ 档案）用 StormLib 解包；w3x2lni 工程的 .w3x 链接文件认回工程目录。
    // 非 Windows 上 StormLib 由 exe 的 .config 里的 dllmap 指到 libstorm.so.9。
    internal static class MapPack
    {
        /// <summary>
        /// Each StormLib call returns false on failure. A handle from SFileOpenArchive must be
        /// passed to SFileCloseArchive, which Import does in its finally block.
        /// </summary>
        [DllImport("StormLib", CharSet = CharSet.Ansi)] private static extern bool SFileOpenArchive(string szMpqName, uint dwPriority, uint dwFlags, out IntPtr phMpq);
        [DllImport("StormLib", CharSet = CharSet.Ansi)] private static extern bool SFileHasFile(IntPtr hMpq, string szFileName);
        [DllImport("StormLib", CharSet = CharSet.Ansi)] private static extern bool SFileExtractFile(IntPtr hMpq, string szToExtract, string szExtracted, uint dwSearchScope);
        [DllImport("StormLib")] private static extern bool SFileCloseArchive(IntPtr hMpq);

        /// <summary>
        /// Passed as the open flags, so the archive is opened read-only.
        /// </summary>
        private const uint MPQ_OPEN_READ_ONLY = 0x100;

        // 包里的物编：二进制文件 → ObjTable 的表名、名字 / 后缀 / 缩放字段的四字码
        private static readonly string[][] ObjFiles =
        {
            new[] { "war3map.w3u", "unit", "unam", "unsf", "usca", "modelScale" },
            new[] { "war3map.w3t", "item", "unam", "", "isca", "scale" },
            new[] { "war3map.w3a", "ability", "anam", "ansf", "", "" },
            new[] { "war3map.w3h", "buff", "fnam", "fnsf", "", "" },
            new[] { "war3map.w3q", "upgrade", "gnam", "gnsf", "", "" },
            new[] { "war3map.w3b", "destructable", "bnam", "bsuf", "bsca", "scale" },
            new[] { "war3map.w3d", "doodad", "dnam", "dsuf", "", "" },
        };

        private static bool IsMpq(byte[] head)
        {
            string s = Encoding.ASCII.GetString(head);
            // The first four bytes are compared as ASCII against either signature, and either one
            // counts as an archive.
            return s.StartsWith("MPQ\x1a", StringComparison.Ordinal) || s.StartsWith("HM3W", StringComparison.Ordinal);
        }

        private static string MapName(string mapPath)
        {
            // Trailing separators are trimmed first, so a folder path like proj\ yields proj.
            // Invalid file-name characters become '_', and an empty result falls back to 地图.
            string n = Path.GetFileNameWithoutExtension(mapPath.TrimEnd('/', '\\'));
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.Trim().Length > 0 ? n.Trim() : "地图";
        }

        public static MapPackResult Import(string mapPath, string outDir, bool keep)
        {
            var res = new MapPackResult { MapPath = mapPath, Label = MapName(mapPath), Kept = keep, SrcKind = "地图包" };
            string name = res.Label;
            // With keep, files go under outDir\解包\<name> and stay there. Otherwise a temp folder
            // named with 8 hex characters of a new GUID is used, with files in a <name> subfolder,
            // so the whole temp folder can be deleted at once.
            res.UnpackDir = keep ? Path.Combine(outDir, "解包", name) : Path.Combine(Path.GetTempPath(), "War3MapChecker_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string dir = keep ? res.UnpackDir : Path.Combine(res.UnpackDir, name);
            IntPtr h = IntPtr.Zero;
            try
            {
                if (!File.Exists(mapPath)) { res.Error = "地图文件不存在：" + mapPath; return res; }
                // Any earlier extraction into the same folder is wiped, so stale files are not
                // read.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                if (!SFileOpenArchive(Path.GetFullPath(mapPath), 0, MPQ_OPEN_READ_ONLY, out h))
                {
                    res.Error = "打不开地图包（不是有效的 MPQ 档案，或文件已损坏）：" + mapPath;
                    return res;
                }
                var notes = new List<string>();
                // The root war3map.j is tried first and scripts\war3map.j only when that fails;
                // both save to dir\war3map.j.
                foreach (string inner in new[] { "war3map.j", "scripts\\war3map.j" })
                {
                    if (res.JPath.Length == 0 && Extract(h, inner, Path.Combine(dir, "war3map.j")))
                    { res.JPath = Path.Combine(dir, "war3map.j"); res.Extracted.Add(inner); }
                }
                if (res.JPath.Length == 0) { res.Error = "地图包里没有 war3map.j（也没有 scripts\\war3map.j）"; return res; }
                // A missing war3map.wtg is only a note, not an error.
                if (Extract(h, "war3map.wtg", Path.Combine(dir, "war3map.wtg"))) { res.WtgPath = Path.Combine(dir, "war3map.wtg"); res.Extracted.Add("war3map.wtg"); }
                else notes.Add("地图包里没有 war3map.wtg：触发器模型改由 war3map.j 合成");

                var obj = new ObjTable();
                // Standard names load even when the map has no object data, so Obj can be set from
                // them alone.
                obj.LoadStdNames();
                var src = new List<string>();
                foreach (var of in ObjFiles)
                {
                    string p = Path.Combine(dir, of[0]);
                    if (!Extract(h, of[0], p)) continue;
                    res.Extracted.Add(of[0]);
                    // A file that fails to parse is noted and skipped; entries it added before the
                    // failure remain in the table.
                    try { ReadObjFile(File.ReadAllBytes(p), obj.TableOf(of[1]), of); obj.Loaded = true; src.Add(of[0]); }
                    catch (Exception ex) { notes.Add(of[0] + " 读不懂（" + ex.Message + "），这部分物编跳过"); }
                }
                string tdir = Path.Combine(dir, "table");
                foreach (string t in ObjTable.Kinds)
                {
                    string p = Path.Combine(tdir, t + ".ini");
                    Directory.CreateDirectory(tdir);
                    if (!Extract(h, "table\\" + t + ".ini", p)) continue;
                    res.Extracted.Add("table\\" + t + ".ini");
                    ObjTable.ReadIni(Program.ReadSmart(p), obj.TableOf(t));
                    obj.Loaded = true; src.Add("table\\" + t + ".ini");
                }
                obj.CountTotal();
                // Obj stays null unless some object data was read or standard names exist.
                if (obj.Loaded || obj.StdCount > 0) res.Obj = obj;
                res.ObjSource = src.Count > 0 ? "地图包里的 " + string.Join("、", src.ToArray()) : "";
                obj.SourceNote = res.ObjSource;
                res.SrcNote = "已从地图包解出 " + string.Join("、", res.Extracted.ToArray());
                res.Notes = notes.ToArray();
                res.Ok = true;
                return res;
            }
            catch (DllNotFoundException ex) { res.Error = "找不到 StormLib（解 MPQ 地图包要用；Debian 上装 libstorm9）：" + ex.Message; return res; }
            catch (Exception ex) { res.Error = "解包失败：" + ex.Message; return res; }
            finally
            {
                // Runs on every exit path, including the early returns.
                if (h != IntPtr.Zero) SFileCloseArchive(h);
                // Only a failed import without keep deletes the temp root; a kept folder stays
                // even on failure.
                if (!res.Ok && !keep) { try { Directory.Delete(res.UnpackDir, true); } catch { } }
            }
        }

        private static bool Extract(IntPtr h, string inner, string to)
        {
            // All three must hold: the file is listed, extraction succeeded and the output file
            // exists.
            return SFileHasFile(h, inner) && SFileExtractFile(h, inner, to, 0) && File.Exists(to);
        }

        // 物编二进制（版本 + 原有对象表 + 自定义对象表；每条改动：四字码 [等级 数据列] 类型 值 结束码）
        public static void ReadObjFile(byte[] b, Dictionary<string, ObjEntry> into, string[] spec)
        {
            // spec is one ObjFiles row: [0] file, [1] table, [2] name field, [3] suffix field, [4]
            // scale field, [5] key the scale is stored under. Ability, upgrade and doodad records
            // carry a level and a data-column int in each modification.
            bool leveled = spec[1] == "ability" || spec[1] == "upgrade" || spec[1] == "doodad";
            // Skips the 4-byte version; I32 and C4 each read 4 bytes at pos and advance it.
            int pos = 4;
            Func<int> I32 = () => { int v = BitConverter.ToInt32(b, pos); pos += 4; return v; };
            Func<string> C4 = () => { string s = Encoding.ASCII.GetString(b, pos, 4); pos += 4; return s; };
            // Two tables in a row: original objects, then custom ones.
            for (int table = 0; table < 2; table++)
            {
                int count = I32();
                for (int i = 0; i < count; i++)
                {
                    string orig = C4(), neu = C4();
                    // A new id made only of NUL bytes means the record edits the original id;
                    // otherwise the new id is used. Records with the same id merge into one entry.
                    string id = neu.Trim('\0').Length > 0 ? neu : orig;
                    ObjEntry e;
                    if (!into.TryGetValue(id, out e)) into[id] = e = new ObjEntry { Id = id };
                    int mods = I32();
                    for (int k = 0; k < mods; k++)
                    {
                        string field = C4();
                        if (leveled) { I32(); I32(); }
                        int type = I32();
                        string val;
                        // Type 0 is an int, types 1 and 2 a float, and any other type a
                        // NUL-terminated string decoded by DecodeSmart. Truncated data makes a
                        // read throw, and Import catches that per file.
                        if (type == 0) val = I32().ToString();
                        else if (type == 1 || type == 2) { val = BitConverter.ToSingle(b, pos).ToString(System.Globalization.CultureInfo.InvariantCulture); pos += 4; }
                        else
                        {
                            int z = Array.IndexOf(b, (byte)0, pos);
                            val = Program.DecodeSmart(b, pos, z - pos);
                            pos = z + 1;
                        }
                        I32();   // 结束码
                        // The name field sets both Name and F["Name"], and the suffix goes to
                        // Suffix. The scale field is stored under spec[5], so for units usca lands
                        // in F["modelScale"]. Other string fields are kept under their four-char
                        // code, and other numeric fields are dropped.
                        if (field == spec[2]) { e.Name = val; e.F["Name"] = val; }
                        else if (spec[3].Length > 0 && field == spec[3]) e.Suffix = val;
                        else if (spec[4].Length > 0 && field == spec[4]) e.F[spec[5]] = val;
                        else if (type == 3) e.F[field] = val;
                    }
                }
            }
        }

        // w3x2lni 工程的链接文件：很小、不是 MPQ；内容写着工程目录，或它自己就放在工程目录里
        public static string FindLniProject(string mapPath)
        {
            // Any failure, including a read error, ends in an empty result.
            try
            {
                var fi = new FileInfo(mapPath);
                // Only files of at most 4096 bytes that do not start with an MPQ signature are
                // considered.
                if (!fi.Exists || fi.Length > 4096) return "";
                byte[] b = File.ReadAllBytes(mapPath);
                if (b.Length >= 4 && IsMpq(new[] { b[0], b[1], b[2], b[3] })) return "";
                string self = fi.DirectoryName;
                var cands = new List<string>();
                // The text is trimmed of whitespace and then of quotes. A single line with valid
                // path characters becomes a candidate, resolved against the link file's folder
                // when it is relative.
                string text = Program.DecodeSmart(b).Trim().Trim('"');
                if (text.Length > 0 && text.IndexOfAny(Path.GetInvalidPathChars()) < 0 && text.IndexOf('\n') < 0)
                    cands.Add(Path.IsPathRooted(text) ? text : Path.Combine(self, text));
                // The link file's own folder is always tried last.
                cands.Add(self);
                foreach (string c in cands)
                    if (File.Exists(Path.Combine(c, "map", "war3map.j"))) return Path.GetFullPath(c);
            }
            catch { }
            return "";
        }

        public static MapPackResult FromLniProject(string projDir)
        {
            // Nothing is unpacked: UnpackDir is the project folder and Kept is true, so no cleanup
            // touches it.
            var res = new MapPackResult { MapPath = projDir, Label = MapName(projDir), SrcKind = "w3x2lni 工程", UnpackDir = projDir, Kept = true };
            res.JPath = Path.Combine(projDir, "map", "war3map.j");
            if (!File.Exists(res.JPath)) { res.Error = "工程里没有 map\\war3map.j：" + projDir; return res; }
            string wtg = Path.Combine(projDir, "map", "war3map.wtg");
            // A missing trigger file leaves WtgPath empty, and the note below records that
            // triggers come from war3map.j.
            res.WtgPath = File.Exists(wtg) ? wtg : "";
            res.Obj = ObjTable.LoadFromNear(res.JPath);
            // LoadFromNear may give null, which is checked before Loaded is read.
            res.ObjSource = res.Obj != null && res.Obj.Loaded ? "工程里的 table\\*.ini" : "";
            res.SrcNote = "w3x2lni 工程目录（真源）" + (res.WtgPath.Length == 0 ? "；没有 map\\war3map.wtg，触发器模型由 war3map.j 合成" : "");
            res.Ok = true;
            return res;
        }
    }
}
