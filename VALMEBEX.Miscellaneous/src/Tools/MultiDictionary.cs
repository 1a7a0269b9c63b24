/*
 * Maps each key to a list of values. Add and AddRange create the list on first use, and the
 * removal methods drop a key as soon as its list becomes empty. EnsureKeyExists also replaces a
 * null list with an empty one before adding.
 */
using System;
using System.Collections.Generic;



namespace VALMEBEX.Miscellaneous.Tools
{
    public class MultiDictionary<TKey, TValue> : Dictionary<TKey, List<TValue>>
    {
        public void Add(TKey key, TValue newItem)
        {
            EnsureKeyExists(key);

            this[key].Add(newItem);
        }

        public void AddRange(TKey key, IEnumerable<TValue> items)
        {
            EnsureKeyExists(key);

            this[key].AddRange(items);
        }

        /// <summary>
        /// Returns true whenever the key exists, even if the item was not in its list.
        /// </summary>
        public bool Remove(TKey key, TValue itemToRemove)
        {
            if (ContainsKey(key) == false)
            {
                return false;
            }

            this[key].Remove(itemToRemove);

            if (this[key].Count == 0)
            {
                // This one-argument call is the inherited Dictionary.Remove, which drops the whole
                // key.
                Remove(key);
            }

            return true;
        }

        public Boolean RemoveAll(TKey key, Predicate<TValue> match)
        {
            if (ContainsKey(key) == false)
            {
                return false;
            }

            this[key].RemoveAll(match);

            if (this[key].Count == 0)
            {
                Remove(key);
            }

            return true;
        }

        void EnsureKeyExists(TKey key)
        {

            if (ContainsKey(key))
            {
                if (this[key] == null)
                    this[key] = new List<TValue>();
            }
            else
            {
                this[key] = new List<TValue>();
            }
        }

    }
}
