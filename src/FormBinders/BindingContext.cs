/*
 * Keeps a stack of string-keyed scopes of IBindable values and exposes the top scope as a
 * dictionary. Every IDictionary member reads or writes only the scope on top of the stack. Push
 * opens an empty scope that hides the ones below until Pop discards it, and lookups never fall
 * back to outer scopes. Keys pass through keyFor on the way in, so callers may use any casing or a
 * "model." prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    public class BindingContext : IDictionary<string, IBindable>
    {
        private Stack<Dictionary<string, IBindable>> _bindingStacks = new Stack<Dictionary<string, IBindable>>();

        public BindingContext()
        {
            // This base scope gives Peek something to return before any Push.
            _bindingStacks.Push(new Dictionary<string, IBindable>());
        }

        Dictionary<string, IBindable> currentContext
        {
            get { return _bindingStacks.Peek(); }
        }

        /// <summary>
        /// Keys are stored and looked up lower-cased and without "model.".
        /// </summary>
        private static string keyFor(string key)
        {
            // Lower-casing runs before Replace, so "Model.Name" and "MODEL.name" both become
            // "name"; a null key throws NullReferenceException here.
            return key.ToLower().Replace("model.", string.Empty);
        }

        public void Push()
        {
            _bindingStacks.Push(new Dictionary<string, IBindable>());
        }

        public void Pop()
        {
            // Popping the base scope leaves the stack empty, and after that every member that
            // reads currentContext throws InvalidOperationException from Peek.
            _bindingStacks.Pop();
        }

        public void Add(string key, IBindable value)
        {
            currentContext.Add(keyFor(key), value);
        }

        public bool ContainsKey(string key)
        {
            return currentContext.ContainsKey(keyFor(key));
        }

        public ICollection<string> Keys
        {
            // Keys come back in their stored form, lower-cased and stripped, not as callers passed
            // them.
            get { return currentContext.Keys; }
        }

        public bool Remove(string key)
        {
            return currentContext.Remove(keyFor(key));
        }

        public bool TryGetValue(string key, out IBindable value)
        {
            return currentContext.TryGetValue(keyFor(key), out value);
        }

        public ICollection<IBindable> Values
        {
            get { return currentContext.Values; }
        }

        public IBindable this[string key]
        {
            get { return currentContext[keyFor(key)]; }
            set { currentContext[keyFor(key)] = value; }
        }

        public void Add(KeyValuePair<string, IBindable> item)
        {
            currentContext.Add(keyFor(item.Key), item.Value);
        }

        public void Clear()
        {
            currentContext.Clear();
        }

        public bool Contains(KeyValuePair<string, IBindable> item)
        {
            // Matches only when the normalized key exists and the value stored under it is equal
            // as well.
            return currentContext.Contains(new KeyValuePair<string, IBindable>(keyFor(item.Key), item.Value));
        }

        public void CopyTo(KeyValuePair<string, IBindable>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, IBindable>>)currentContext).CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return currentContext.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<string, IBindable> item)
        {
            // Removes by key alone; the value in item is not compared.
            return currentContext.Remove(keyFor(item.Key));
        }

        public IEnumerator<KeyValuePair<string, IBindable>> GetEnumerator()
        {
            // Enumeration, like Keys and CopyTo, yields the stored normalized keys of the top
            // scope only.
            return currentContext.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return currentContext.GetEnumerator();
        }
    }
}
