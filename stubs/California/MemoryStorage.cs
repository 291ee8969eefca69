// Stand-in for Braroro.Elvovia.TC.Libs.MemoryStorage: an in-memory keyed store, here holding the status map's assets.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Libs.MemoryStorage
{
    /// <summary>Values by key; setting a key again replaces its value.</summary>
    public sealed class MemoryStore<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> items = new ConcurrentDictionary<TKey, TValue>();

        public void Set(TKey key, TValue value) => this.items[key] = value;

        public List<TValue> Values => this.items.Values.ToList();
    }
}
