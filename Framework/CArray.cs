using System.Collections.Generic;

namespace Framework
{
    /// <summary>An ordered growable list.</summary>
    public class CArray<T>
    {
        private List<T> mItems;

        public CArray() { mItems = new List<T>(); }
        public CArray(int capacity) { mItems = new List<T>(capacity); }
        public CArray(T[] items) { mItems = items == null ? new List<T>() : new List<T>(items); }

        public void Add(T item) { mItems.Add(item); }
        /// <summary>Appends all items; null adds nothing.</summary>
        public void AddMultiple(T[] items)
        {
            if (items != null) {
                mItems.AddRange(items);
            }
        }
        public T Get(int index) { return mItems[index]; }
        public void Set(int index, T value) { mItems[index] = value; }
        public int Size() { return mItems.Count; }
        public void Remove(T item) { mItems.Remove(item); }
        public void RemoveAt(int index) { mItems.RemoveAt(index); }
        public void Clear() { mItems.Clear(); }
        public int GetIndex(T item) { return mItems.IndexOf(item); }
        public T[] ToArray() { return mItems.ToArray(); }

        /// <summary>Stable in-place sort (insertion sort: ties keep their order).</summary>
        public void Sort(System.Comparison<T> compare)
        {
            for (int i = 1; i < mItems.Count; i++) {
                T item = mItems[i];
                int j = i - 1;
                while (j >= 0 && compare(mItems[j], item) > 0) {
                    mItems[j + 1] = mItems[j];
                    j--;
                }
                mItems[j + 1] = item;
            }
        }
    }

    /// <summary>A keyed table that keeps insertion order, with an enumeration cursor.</summary>
    public class CDictionary<K, V>
    {
        private Dictionary<K, V> mTable = new Dictionary<K, V>();
        private List<K> mKeys = new List<K>();
        private int mCursor;

        /// <summary>Adds, or overwrites the value of an existing key.</summary>
        public void Add(K key, V value)
        {
            if (!mTable.ContainsKey(key)) {
                mKeys.Add(key);
            }
            mTable[key] = value;
        }

        /// <summary>False and default(V) when the key is missing or null.</summary>
        public bool Get(K key, out V value)
        {
            value = default(V);
            return key != null && mTable.TryGetValue(key, out value);
        }

        public CArray<K> GetKeys() { return new CArray<K>(mKeys.ToArray()); }
        public void BeginEnumeration() { mCursor = 0; }

        /// <summary>Writes the next value; false at the end.</summary>
        public bool Enumerate(ref V value)
        {
            if (mCursor >= mKeys.Count) {
                return false;
            }
            value = mTable[mKeys[mCursor++]];
            return true;
        }
    }
}
