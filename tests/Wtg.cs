/*
 * Serialises test triggers into the binary war3map.wtg layout, version 7. Node, Arg and Trig
 * describe the tree, and N, Call and In build it tersely. Write emits the header, the categories,
 * an empty variable section and then the triggers, recursing through Eca and ArgOnly. Integers are
 * BinaryWriter's 4-byte little-endian values, and strings are UTF-8 followed by one zero byte.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace War3MapCheck.Tests
{
    // 测试用：按 WtgLoader 读的格式（WTG! 版本 7）写 war3map.wtg
    internal static class Wtg
    {
        internal class Node
        {
            public int Type, Slot, Enable = 1;   // Type 0 事件 1 条件 2 动作 3 参数里的调用；Slot 子动作槽
            public string Name = "";
            public List<Arg> Args = new List<Arg>();
            public List<Node> Kids = new List<Node>();
        }
        internal class Arg { public int Kind; public string Value = ""; public Node Call; }
        internal class Trig { public string Name = "", Category = ""; public int Enable = 1, Run; public List<Node> Ecas = new List<Node>(); }

        /// <summary>
        /// Parameters are sorted by type: strings become plain arguments, Arg objects are added as
        /// they are, and Nodes become children. Values of any other type are ignored.
        /// </summary>
        public static Node N(int type, string name, params object[] argsAndKids)
        {
            var n = new Node { Type = type, Name = name };
            foreach (var o in argsAndKids)
            {
                if (o is string) n.Args.Add(new Arg { Value = (string)o });
                else if (o is Arg) n.Args.Add((Arg)o);
                else if (o is Node) n.Kids.Add((Node)o);
            }
            return n;
        }
        /// <summary>
        /// Builds a Kind 2 argument whose Call is a type-3 node with the same name.
        /// </summary>
        public static Arg Call(string name, params object[] args) { return new Arg { Kind = 2, Value = name, Call = N(3, name, args) }; }
        /// <summary>
        /// Sets the slot and returns the same node, so it can be nested inline in N.
        /// </summary>
        public static Node In(int slot, Node n) { n.Slot = slot; return n; }

        public static byte[] Write(params Trig[] ts)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("WTG!")); w.Write(7);
            var cats = new List<string>();
            // Categories are deduplicated in first-seen order, and a trigger with no category
            // writes index 0.
            foreach (var t in ts) if (t.Category.Length > 0 && !cats.Contains(t.Category)) cats.Add(t.Category);
            w.Write(cats.Count);
            // Each category is written as its index, its name, then a zero int.
            for (int i = 0; i < cats.Count; i++) { w.Write(i); Z(w, cats[i]); w.Write(0); }
            w.Write(2); w.Write(0);   // 变量区：无变量
            w.Write(ts.Length);
            foreach (var t in ts)
            {
                // Per trigger: name, empty description, 0, enable flag, 0, 0, run flag, then the
                // category index and the ECA count.
                Z(w, t.Name); Z(w, ""); w.Write(0); w.Write(t.Enable); w.Write(0); w.Write(0); w.Write(t.Run);
                w.Write(t.Category.Length > 0 ? cats.IndexOf(t.Category) : 0);
                w.Write(t.Ecas.Count);
                foreach (var e in t.Ecas) Eca(w, e, false);
            }
            return ms.ToArray();
        }

        static void Z(BinaryWriter w, string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }

        static void Eca(BinaryWriter w, Node e, bool child)
        {
            w.Write(e.Type);
            // Only child nodes write a slot after the type, so a child's name starts 8 bytes in
            // and a top-level node's name starts 4 bytes in.
            if (child) w.Write(e.Slot);
            Z(w, e.Name); w.Write(e.Enable);
            // No argument count is written, only the arguments themselves, followed directly by
            // the child count.
            foreach (var a in e.Args) ArgOnly(w, a);
            w.Write(e.Kids.Count);
            foreach (var k in e.Kids) Eca(w, k, true);
        }

        static void ArgOnly(BinaryWriter w, Arg a)
        {
            w.Write(a.Kind); Z(w, a.Value);
            w.Write(a.Call != null ? 1 : 0);
            // A nested call is written as 3, its name, 1, its arguments, then a zero child count.
            if (a.Call != null) { w.Write(3); Z(w, a.Call.Name); w.Write(1); foreach (var x in a.Call.Args) ArgOnly(w, x); w.Write(0); }
            w.Write(0);
        }
    }
}
