/*
 * Holds the mappings for one normalized property path and also acts as a dictionary view over the
 * registry of stores it was given, which the factories share. Normalization turns index segments
 * into "*", so every element of a collection shares one store. Configurators queued with
 * ConfigureUsing run each time RegisterMapping copies this store's mappings into a caller's
 * collection, which is how the factory's Dispose gathers them. Set operations act on this store's
 * own mappings, while keyed operations normalize the key and act on the shared registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Forms.Reflection;

namespace Forms.FormBinders
{
    public class MappingStore : IMappingStore
    {
        private ISet<Mapping> _data = new HashSet<Mapping>();
        private IDictionary<string, IMappingStore> _otherMappings;
        private readonly string propName;
        /// <summary>
        /// Kept in insertion order, and run in that order by RegisterMapping.
        /// </summary>
        private ICollection<Action<IMappingStore>> configurators = new LinkedList<Action<IMappingStore>>();

        private bool hasConfigurator
        {
            get { return configurators.Count > 0; }
        }

        public MappingStore(string propName, IDictionary<string, IMappingStore> otherMappings)
        {
            _otherMappings = otherMappings;
            // Index segments become "*": "Lines.3.Price" and "Lines.12.Price" become
            // "Lines.*.Price".
            this.propName = normalize(propName);
        }

        private static string normalize(string path)
        {
            // The \b anchors mean only whole numeric segments change: "Item2" stays as it is, "#"
            // does too, and a null path throws from Regex.Replace.
            return Regex.Replace(path, @"\b[0-9]+\b", "*");
        }

        public string MasterPath { get { return propName; } }


        public bool IsVisible { get; set; }

        /// <summary>
        /// Configurators run on every call, before the copy, so any mappings they add are included
        /// in the same call; calling twice runs them twice. The target collection decides what
        /// happens to duplicates, and the factory passes a HashSet.
        /// </summary>
        public void RegisterMapping(ICollection<Mapping> mappings)
        {
            if (hasConfigurator)
            {
                foreach (var configureMapping in configurators)
                    configureMapping(this);
            }

            foreach (var mapping in _data)
                mappings.Add(mapping);
        }


        
        public void ConfigureUsing(Action<IMappingStore> configurator)
        {
            configurators.Add(configurator);
        }

        /// <summary>
        /// PropertyPath keeps the actual path, such as "Lines.3.Price", while MasterPath holds
        /// "Lines.*.Price". The action and param sequences are copied into lists when the mapping
        /// is created.
        /// </summary>
        public void AddMapping(IEnumerable<Action> action, IEnumerable<Param> @params, object data, string actualPropName, bool isVisible)
        {
            var mapping = new Mapping
            {
                IsVisible = isVisible,
                Action = action.ToList(),
                Data = ReflectionUtils.ToDictionary(data),
                Params = @params.ToList(),
                PropertyPath = actualPropName,
            };

            _data.Add(mapping);
        }


        #region Implementation of ISet<Mapping> Interface
        
        /// <summary>
        /// Adds the mapping as given, leaving its PropertyPath untouched, unlike the explicit
        /// ICollection&lt;Mapping&gt;.Add below.
        /// </summary>
        public bool Add(Mapping item)
        {
            return _data.Add(item);
        }

        public void ExceptWith(IEnumerable<Mapping> other)
        {
            _data.ExceptWith(other);
        }

        public void IntersectWith(IEnumerable<Mapping> other)
        {
            _data.IntersectWith(other);
        }

        public bool IsProperSubsetOf(IEnumerable<Mapping> other)
        {
            return _data.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<Mapping> other)
        {
            return _data.IsProperSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<Mapping> other)
        {
            return _data.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<Mapping> other)
        {
            return _data.IsSupersetOf(other);
        }

        public bool Overlaps(IEnumerable<Mapping> other)
        {
            return _data.Overlaps(other);
        }

        public bool SetEquals(IEnumerable<Mapping> other)
        {
            return _data.SetEquals(other);
        }

        public void SymmetricExceptWith(IEnumerable<Mapping> other)
        {
            _data.SymmetricExceptWith(other);
        }

        public void UnionWith(IEnumerable<Mapping> other)
        {
            _data.UnionWith(other);
        }

        /// <summary>
        /// Only through the ICollection&lt;Mapping&gt; interface is the item's PropertyPath
        /// overwritten with this store's normalized master path, and the set's bool result is
        /// dropped.
        /// </summary>
        void ICollection<Mapping>.Add(Mapping item)
        {
            item.PropertyPath = propName;
            _data.Add(item);
        }

        public void Clear()
        {
            _data.Clear();
        }

        public bool Contains(Mapping item)
        {
            return _data.Contains(item);
        }

        public void CopyTo(Mapping[] array, int arrayIndex)
        {
            _data.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Counts this store's mappings, not the entries in the shared registry.
        /// </summary>
        public int Count
        {
            get { return _data.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(Mapping item)
        {
            return _data.Remove(item);
        }

        public IEnumerator<Mapping> GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        #endregion

        #region Instance Members of IDictionary<string,IMappingStore> Interface

        /// <summary>
        /// Keys are normalized before they reach the shared registry, so adding "Lines.3" and then
        /// "Lines.4" collides on "Lines.*", and Dictionary.Add throws on the second.
        /// </summary>
        public void Add(string key, IMappingStore value)
        {
            var actualKey = normalize(key);
            _otherMappings.Add(actualKey, value);
        }

        public bool ContainsKey(string key)
        {
            var actualKey = normalize(key);
            return _otherMappings.ContainsKey(actualKey);
        }

        /// <summary>
        /// Keys and Values pass through unchanged, so they show the keys in their normalized stored
        /// form.
        /// </summary>
        public ICollection<string> Keys
        {
            get { return _otherMappings.Keys; }
        }

        public bool Remove(string key)
        {
            var actualKey = normalize(key);
            return _otherMappings.Remove(actualKey);
        }

        public bool TryGetValue(string key, out IMappingStore value)
        {
            var actualKey = normalize(key);
            return _otherMappings.TryGetValue(actualKey, out value);
        }

        public ICollection<IMappingStore> Values
        {
            get { return _otherMappings.Values; }
        }

        public IMappingStore this[string key]
        {
            get
            {
                var actualKey = normalize(key);
                return _otherMappings[actualKey];
            }
            set
            {
                var actualKey = normalize(key);
                _otherMappings[actualKey] = value;
            }
        }

        #endregion

        #region Implementation of ICollection<KeyValuePair<string,IMappingStore>>

        public void Add(KeyValuePair<string, IMappingStore> item)
        {
            Add(item.Key, item.Value);
        }


        /// <summary>
        /// Matches on the normalized key only; the value is not compared.
        /// </summary>
        public bool Contains(KeyValuePair<string, IMappingStore> item)
        {
            return ContainsKey(item.Key);
        }

        public void CopyTo(KeyValuePair<string, IMappingStore>[] array, int arrayIndex)
        {
            _otherMappings.CopyTo(array, arrayIndex);
        }



        /// <summary>
        /// Likewise removes by key, whatever value the pair carries.
        /// </summary>
        public bool Remove(KeyValuePair<string, IMappingStore> item)
        {
            return Remove(item.Key);
        }

        IEnumerator<KeyValuePair<string, IMappingStore>> IEnumerable<KeyValuePair<string, IMappingStore>>.GetEnumerator()
        {
            return _otherMappings.GetEnumerator();
        }

        #endregion
    }



    


}
