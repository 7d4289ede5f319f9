/*
 * Outcome of a print attempt: a success flag and a reason, empty by default.
 */
using Newtonsoft.Json.Linq;

namespace ScaleTool.Print
{
    public class PrintResult
    {
        public bool Ok;
        public string Reason = string.Empty;
    }
}
