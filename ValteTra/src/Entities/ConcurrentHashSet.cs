/*
 * Set that several threads can use, built on ConcurrentDictionary with a throwaway byte value.
 * TryAdd returns false for an item already present, TryRemove returns false for an absent one, and
 * a null item throws.
 */
using System.Collections.Concurrent;

namespace ValteTra.Entities
{
    public class ConcurrentHashSet<T>
    {
        private ConcurrentDictionary<T, byte> _collection;

        public ConcurrentHashSet()
        {
            _collection = new ConcurrentDictionary<T, byte>();
        }

        public bool TryAdd(T item)
        {
            return _collection.TryAdd(item, 1);
        }

        public bool TryRemove(T item)
        {
            byte dummy;
            return _collection.TryRemove(item,out dummy);
        }

        public int Count => _collection.Count;

        public bool IsEmpty => _collection.IsEmpty;
    }
}
