// Stand-in for AppMgrCppSharp, the product's wrapper of its native event library, which can't be had:
// evPrintf gives the message text of the event codes that the web server uses.
using System.Collections.Generic;

namespace AppMgrCppSharp
{
    public class EVEventCppSharp
    {
        private static readonly Dictionary<uint, string> Messages = new Dictionary<uint, string>
        {
            [587204048] = "Incorrect input parameters."
        };

        public void evPrintf(uint code, ref string text, uint maxLength, int localeId)
        {
            if (!Messages.TryGetValue(code, out string message)) message = "Event " + code + ".";
            text = message.Length > maxLength ? message.Substring(0, (int)maxLength) : message;
        }
    }
}
