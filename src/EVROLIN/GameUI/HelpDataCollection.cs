/*
 * Two Add overloads collect help entries, the bulk one forwarding each element to the single one
 * so both filter the same way. The collection exposes them as an enumerable with a count.
 */
using System.Collections;
using System.Collections.Generic;

namespace EVROLIN.GameUI
{
    // The help entries gathered for a panel, each once, in the order they were added.
    public class HelpDataCollection : IEnumerable<HelpData>
    {
        private readonly List<HelpData> helpDatas = new List<HelpData>();

        public int Count => helpDatas.Count;

        public void Add(HelpData helpData)
        {
            // Null entries and entries already present are skipped.
            if (helpData != null && !helpDatas.Contains(helpData))
            {
                helpDatas.Add(helpData);
            }
        }

        public void Add(IEnumerable<HelpData> helpDatas)
        {
            // A null sequence adds nothing instead of throwing.
            if (helpDatas == null)
            {
                return;
            }
            foreach (var helpData in helpDatas)
            {
                Add(helpData);
            }
        }

        public IEnumerator<HelpData> GetEnumerator() => helpDatas.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
