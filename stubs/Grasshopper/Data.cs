// Stand-in for Grasshopper, written for Norroria (not McNeel's code).
// Grasshopper.Kernel.Data: the data a parameter holds. Grasshopper keeps data trees; Norroria only
// uses flat lists, so a parameter's VolatileData / PersistentData is one flat list (GH_DataList).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        int DataCount { get; }
        IEnumerable<object> AllData(bool skipNulls);
    }

    public sealed class GH_DataList : IGH_Structure, IEnumerable<object>
    {
        private readonly List<object> _items = new List<object>();

        public int DataCount => _items.Count;

        /// <summary>Every item in order (as stored: plain values or GH_ObjectWrapper); nulls skipped if asked.</summary>
        public IEnumerable<object> AllData(bool skipNulls) => skipNulls ? _items.Where(x => x != null).ToList() : _items.ToList();

        /// <summary>The non-null items that are a T, or GH_ObjectWrappers whose Value is a T (unwrapped).</summary>
        public List<T> Values<T>()
        {
            var list = new List<T>();
            foreach (var x in _items)
            {
                if (x is T t) list.Add(t);
                else if (x is GH_ObjectWrapper w && w.Value is T v) list.Add(v);
            }
            return list;
        }

        internal void Add(object item) => _items.Add(item);
        internal void Clear() => _items.Clear();

        public IEnumerator<object> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
