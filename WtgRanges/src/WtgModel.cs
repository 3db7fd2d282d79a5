/*
 * Plain data holders that form a tree: a file holds triggers, a trigger holds labelled root lists
 * of ECA nodes, and each node holds labelled child lists. The dump tool reads Index, Name, Title,
 * Start, End and Label from them and writes Path back onto the nodes. Most collection and string
 * fields start non-null so callers can iterate or append without checks.
 */
using System.Collections.Generic;

namespace War3MapCheck
{
    internal class WtgArg
    {
        public int Kind;
        public string Value = "";
    }
    internal class WtgArrayArg { public object Index; public string Value = ""; }
    internal class WtgEca
    {
        /// <summary>
        /// ECA nodes default to Enable = 1, while a trigger's Enable field defaults to 0.
        /// </summary>
        public int Enable = 1, Count;
        public string TypeKey = "", Name = "", Title = "";
        /// <summary>
        /// Arguments are untyped objects, so code reading them must check each element's runtime
        /// type.
        /// </summary>
        public List<object> Args = new List<object>();
        public List<WtgEcaList> Children = new List<WtgEcaList>();
        /// <summary>
        /// Start and End are written unchanged as the node's range columns in the dump.
        /// </summary>
        public int Start, End;
        /// <summary>
        /// Empty until Dump.Walk assigns the node's tree path.
        /// </summary>
        public string Path = "";
    }
    internal class WtgEcaList { public string Label = ""; public List<WtgEca> Items = new List<WtgEca>(); }
    internal class WtgCategory { public int Id; public string Name = ""; }
    internal class WtgTrigger
    {
        public int Index;
        public string Name = "", Des = "";
        public int CategoryId, Enable, Close, Run, Wct, Type, EcaCount;
        public string Category = "";
        public List<WtgEcaList> Roots = new List<WtgEcaList>();
        public List<string> Lines = new List<string>();
        public List<string> Callees = new List<string>();
        public List<WtgCallSite> CallSites = new List<WtgCallSite>();
        public int Start, End;
        public string EventSummary = "";
        public string SearchKey = "";
    }
    internal class WtgCallSite
    {
        public string CalleeVar = "";
        public string Flag = "";
        public List<WtgParamPass> Params = new List<WtgParamPass>();
        public List<WtgGate> Gates = new List<WtgGate>();
    }
    internal class WtgParamPass
    {
        public int Kind;
        public string Name = "";
        public string Text = "";
    }
    internal class WtgGate
    {
        public string Param = "";
        public List<string> Allowed = new List<string>();
    }
    internal class WtgFile
    {
        public bool Ok;
        public bool FromJ;
        public string Error = "";
        public string Path = "";
        public int VarCount;
        public List<WtgCategory> Categories = new List<WtgCategory>();
        public List<WtgTrigger> Triggers = new List<WtgTrigger>();

        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive and culture-independent.
        /// </summary>
        public Dictionary<string, int> CalledBy = new Dictionary<string, int>(System.StringComparer.Ordinal);

    }
}
