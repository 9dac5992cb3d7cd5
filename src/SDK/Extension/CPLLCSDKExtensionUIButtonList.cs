using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The entries of a button list: at most max kept, number shown, each labelled by its first
    /// value or, without one, by "item n". A press is momentary: no entry stays marked.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly CPLLCSDKDeviceButtonList owner;
        readonly string type, item;
        readonly int max, number;
        List<string[]> items = new List<string[]>();

        public CPLLCSDKExtensionUIButtonList(CPLLCSDKDeviceButtonList owner, string type, int max, string item, int number)
        {
            this.owner = owner;
            this.type = type;
            this.max = max;
            this.item = item;
            this.number = number;
        }

        internal void setItems(List<string[]> items)
        {
            this.items = (items ?? new List<string[]>()).Take(max).ToList();
        }

        internal string[] getValues(int index)
        {
            var list = items;
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        internal string[] labels()
        {
            return Enumerable.Range(0, number).Select(i =>
            {
                var values = getValues(i);
                return values != null && values.Length > 0 && !string.IsNullOrEmpty(values[0]) ? values[0] : $"{item} {i + 1}";
            }).ToArray();
        }

        internal virtual void mark(int index)
        {
        }

        internal virtual void publish()
        {
            owner.publish("listType", type);
            owner.publish("list", labels());
        }
    }
}
