using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telvatec.Common.Collections
{
    /// <summary>
    /// Looks keys up through a Dictionary with the given comparer and keeps a list of the keys in
    /// insertion order for enumeration. Removing a key keeps the order of the others.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : IOrderedDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dictionary;
        private readonly List<TKey> _keys = new List<TKey>();

        public OrderedDictionary(IEqualityComparer<TKey> comparer)
        {
            _dictionary = new Dictionary<TKey, TValue>(comparer);
        }

        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
            set
            {
                if (!_dictionary.ContainsKey(key))
                {
                    _keys.Add(key);
                }
                _dictionary[key] = value;
            }
        }

        public ICollection<TKey> Keys
        {
            get { return _keys.ToList(); }
        }

        public ICollection<TValue> Values
        {
            get { return _keys.Select(key => _dictionary[key]).ToList(); }
        }

        public int Count
        {
            get { return _keys.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(TKey key, TValue value)
        {
            // Throws for a key already present, before the order list is touched.
            _dictionary.Add(key, value);
            _keys.Add(key);
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _dictionary.Clear();
            _keys.Clear();
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            foreach (var pair in this)
            {
                array[arrayIndex++] = pair;
            }
        }

        public bool Remove(TKey key)
        {
            if (!_dictionary.Remove(key))
            {
                return false;
            }
            // The stored key may differ in case from the one given, so it is found by the comparer.
            _keys.RemoveAt(_keys.FindIndex(k => _dictionary.Comparer.Equals(k, key)));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _keys.Select(key => new KeyValuePair<TKey, TValue>(key, _dictionary[key])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
