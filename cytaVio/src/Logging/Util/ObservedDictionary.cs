/*
 * Wraps a plain Dictionary whose own instance serves as the lock for every read and write. Each
 * mutating member sends its work through Change, which applies the mutation inside the lock and
 * then raises Changed outside it. Keys, Values and enumeration hand out list copies taken under
 * the lock, so callers never hold a live view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace cytaVio.Logging.Util {
    /// <summary>
    /// A dictionary that raises <see cref="Changed"/> after every change. Access is locked, and
    /// enumeration walks a copy, so it may be read while another thread writes.
    /// </summary>
    public class ObservedDictionary<TKey, TValue> : IDictionary<TKey, TValue> {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public event Action Changed;

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key. The setter adds or replaces,
        /// and raises Changed in both cases.
        /// </summary>
        public TValue this[TKey key] {
            get { lock (this.items) { return this.items[key]; } }
            set { this.Change(() => this.items[key] = value); }
        }

        /// <summary>
        /// These are snapshots: later changes to the dictionary do not show in a returned list, and
        /// editing the list does not touch the dictionary.
        /// </summary>
        public ICollection<TKey> Keys { get { lock (this.items) { return this.items.Keys.ToList(); } } }
        public ICollection<TValue> Values { get { lock (this.items) { return this.items.Values.ToList(); } } }
        public int Count { get { lock (this.items) { return this.items.Count; } } }
        public bool IsReadOnly { get { return false; } }

        public void Add(TKey key, TValue value) {
            this.Change(() => this.items.Add(key, value));
        }

        public void Add(KeyValuePair<TKey, TValue> item) {
            this.Add(item.Key, item.Value);
        }

        public bool Remove(TKey key) {
            var removed = false;
            // The lambda sets the local so that the result of the locked Remove can be returned.
            // Changed is raised even when the key was absent.
            this.Change(() => removed = this.items.Remove(key));
            return removed;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) {
            var removed = false;
            // Through the collection interface, the value must match as well as the key for the
            // pair to be removed.
            this.Change(() => removed = ((ICollection<KeyValuePair<TKey, TValue>>) this.items).Remove(item));
            return removed;
        }

        public void Clear() {
            this.Change(() => this.items.Clear());
        }

        public bool ContainsKey(TKey key) {
            lock (this.items) { return this.items.ContainsKey(key); }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item) {
            lock (this.items) { return this.items.Contains(item); }
        }

        public bool TryGetValue(TKey key, out TValue value) {
            lock (this.items) { return this.items.TryGetValue(key, out value); }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
            lock (this.items) { ((ICollection<KeyValuePair<TKey, TValue>>) this.items).CopyTo(array, arrayIndex); }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
            lock (this.items) { return this.items.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return this.GetEnumerator();
        }

        /// <summary>
        /// If the mutation throws, for example Add with a duplicate key, the exception leaves
        /// before Changed is raised. The handler is copied to a local so that an unsubscribe
        /// between the check and the call cannot null it.
        /// </summary>
        private void Change(Action change) {
            lock (this.items) {
                change();
            }

            var changed = this.Changed;
            if (changed != null) {
                changed();
            }
        }
    }
}
