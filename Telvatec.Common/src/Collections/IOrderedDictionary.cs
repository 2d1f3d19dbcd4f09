using System.Collections.Generic;

namespace Telvatec.Common.Collections
{
    /// <summary>
    /// A dictionary that enumerates its pairs, keys and values in the order they were added.
    /// </summary>
    public interface IOrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
    }
}
