/*
 * Exposes a read-only snapshot of a collection as a bindable node whose property paths address
 * either one element by index or every element through a "*" wildcard. The item constructor copies
 * the source into _innerList and keeps the source itself for unwrapped. Every member that would
 * change the items throws NotSupportedException. currentIndex is the shared state: WithCurrentItem
 * sets it until the returned handle is disposed, and the GetChangeEventFor overloads set it only
 * around one base call. propertyPathTemplate and the CreateChild factories read currentIndex. When
 * it is set they build paths such as "Orders.2.Name" and children that hold the current element's
 * values; when it is null they build wildcard paths and children without values.
 */
using Forms.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.FormBinders
{
    public class BindableList<TModel> : BindableBase<TModel>, IReadOnlyList<TModel>, IList<TModel>, ISet<TModel> , IDisposable
    {
        /// <summary>
        /// A copy made with ToList, so later changes to the source collection are not seen here,
        /// and all index lookups use this copy's order. It stays null when the path-only
        /// constructor is used.
        /// </summary>
        private readonly List<TModel> _innerList;
        /// <summary>
        /// Null means no element is selected and paths use "*"; a value picks the element whose
        /// index appears in paths and whose properties the child factories evaluate.
        /// </summary>
        private int? currentIndex;
        /// <summary>
        /// The collection exactly as passed in, returned by unwrapped; it can be null.
        /// </summary>
        private readonly IEnumerable<TModel> originalCollection;

        /// <summary>
        /// Throws InvalidOperationException when currentIndex is null and
        /// ArgumentOutOfRangeException when it is -1 or past the end, which is why each factory
        /// tests currentIndex.HasValue before reading it.
        /// </summary>
        private TModel _currentItem => _innerList[currentIndex.Value];

        public BindableList(IEnumerable<TModel> list, string path, IMappingStore mappingStore = null, string subPath = null, bool isVisible = false)
            : base(path, false, mappingStore, subPath, isVisible)
        {
            // A null source gives an empty list, so Count is 0 instead of a
            // NullReferenceException.
            _innerList = list != null ? list.ToList() : Enumerable.Empty<TModel>().ToList();
            originalCollection = list;
        }

        /// <summary>
        /// Builds a wildcard node with no items: _innerList and originalCollection stay null, and
        /// unlike the item constructor it passes true to the base.
        /// </summary>
        public BindableList(string path, IMappingStore mappingStore = null, string subPath = null, bool isVisible = false)
            : base(path, true, mappingStore, subPath, isVisible)
        {
        }
                        
        /// <summary>
        /// Hands out the internal list itself, not a copy, so changes made through the result
        /// change what this bindable enumerates and indexes.
        /// </summary>
        public static implicit operator List<TModel>(BindableList<TModel> value)
        {
            return value._innerList;
        }

        /// <summary>
        /// Builds a new set from the items; duplicates under the element type's default equality
        /// collapse, so the set can hold fewer than Count items.
        /// </summary>
        public static implicit operator HashSet<TModel>(BindableList<TModel> value)
        {
            return new HashSet<TModel>(value._innerList);
        }

        /// <summary>
        /// IndexOf uses default equality and gives -1 for an absent item; -1 is stored as is and
        /// yields paths like "Orders.-1.Name". Returning this lets a using block clear the index
        /// through Dispose.
        /// </summary>
        public IDisposable WithCurrentItem(TModel item)
        {
            currentIndex = _innerList.IndexOf(item);
            return this;
        }

        /// <summary>
        /// The index applies only for the duration of the call and is cleared afterwards, even
        /// when it throws, so later calls fall back to the "*" wildcard.
        /// </summary>
        private string withCurrentIndex(int index, Func<string> getChangeEvent)
        {
            // Overwrites any index set by WithCurrentItem, and the finally below clears it to null
            // rather than restoring the earlier value.
            currentIndex = index;
            try
            {
                return getChangeEvent();
            }
            finally
            {
                currentIndex = default(int?);
            }
        }

        /// <summary>
        /// Resolves the item to its index first, so with duplicate items the first match wins; the
        /// base call then runs while currentIndex is set, so this class's path and child overrides
        /// see the concrete index.
        /// </summary>
        public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, TModel indexFor, object options = null, IEnumerable<Param> paths = null, bool merge = false)
        {
            return withCurrentIndex(_innerList.IndexOf(indexFor), () => base.GetChangeEventFor<TProperty>(expression, options, paths, merge));
        }

        /// <summary>
        /// The index is not range-checked here; it appears in paths as given and only fails when a
        /// child factory reads _currentItem.
        /// </summary>
        public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, int index, object options = null, IEnumerable<Param> paths = null, bool merge = false)
        {
            return withCurrentIndex(index, () => base.GetChangeEventFor<TProperty>(expression, options, paths, merge));
        }

        /// <summary>
        /// Same as the item overload above, for the base call that takes configuration as a
        /// callback instead of an options object.
        /// </summary>
        public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, TModel indexFor, Action<IBindable> options = null, bool merge = false)
        {
            return withCurrentIndex(_innerList.IndexOf(indexFor), () => base.GetChangeEventFor<TProperty>(expression, options, merge));
        }

        public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, int index, Action<IBindable> options = null, bool merge = false)
        {
            return withCurrentIndex(index, () => base.GetChangeEventFor<TProperty>(expression, options, merge));
        }

        public TModel this[int index]
        {
            get { return _innerList[index]; }
            // Always throws NotSupportedException, in line with IsReadOnly returning true.
            set { throw new NotSupportedException(); }
        }

        public int Count
        {
            get { return _innerList.Count; }
        }

        public IEnumerator<TModel> GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }

        protected override string propertyPathTemplate<TProperty>(Expression<Func<TModel, TProperty>> expression)
        {
            // Example with actualPath "Orders": if this yields "Customer.Name", the result is
            // "Orders.2.Customer.Name" with currentIndex 2 and "Orders.*.Customer.Name" without;
            // an expression naming no property gives "Orders.2.#" or "Orders.*.#", with "#"
            // standing for the element itself.
            var result = ReflectionUtils.GetFullPropertyName(expression);
            if (result == string.Empty)
            {
                if (currentIndex.HasValue)
                    return $"{actualPath}.{currentIndex.Value}.#";
                else
                    return $"{actualPath}.*.#";
            }
            else
            {
                if (currentIndex.HasValue)
                    return $"{actualPath}.{currentIndex.Value}.{result}";
                else
                    return $"{actualPath}.*.{result}";
            }
        }

        /// <summary>
        /// A list offers adding and removing elements, whereas BindableObject offers only Set.
        /// </summary>
        public override IEnumerable<Action> AvailableActions
        {
            get
            {
                yield return Action.Add;
                yield return Action.Remove;
            }
        }

        /// <summary>
        /// Picks the child's kind from the declared type TProperty, not from the runtime value.
        /// </summary>
        protected override BindableBase<object> CreateChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, IMappingStore mappingStore, string path)
        {
            // An empty local name means the expression refers to the element itself, marked "#" as
            // in propertyPathTemplate; BindableObject later strips that marker from its paths.
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                // string is excluded because it implements IEnumerable of char but binds as a
                // single value.
                var isCollection = typeof(IEnumerable).IsAssignableFrom(typeof(TProperty))
                    && typeof(TProperty) != typeof(string);
                if (isCollection)
                {
                    // Reads the current element through the compiled expression; a null result
                    // gives a null sequence, which the BindableList constructor turns into an
                    // empty list.
                    var items = expression.CompileAndCache().Invoke(_currentItem) as IEnumerable;
                    var collection = items?.Cast<object>();
                    return new BindableList<object>(collection, path, mappingStore, localPath);
                }
                else
                {
                    object propertyValue = expression.CompileAndCache().Invoke(_currentItem);
                    return new BindableObject<object>(propertyValue, path, mappingStore, localPath);
                }
            }
            else
            {
                // With no current element there is nothing to evaluate, so children without values
                // are built for the wildcard path.
                var isCollection = typeof(IEnumerable).IsAssignableFrom(typeof(TProperty))
                    && typeof(TProperty) != typeof(string);
                if (isCollection)
                {
                    return new BindableList<object>(path, mappingStore, localPath);
                }
                else
                {
                    return new BindableObject<object>(path, mappingStore, localPath);
                }
            }
        }

        /// <summary>
        /// One overload per collection shape so an expression returning that exact type resolves
        /// here; each evaluates against the current element when an index is set and otherwise
        /// builds an item-less list.
        /// </summary>
        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                // The child's constructor copies this collection, so the child does not see later
                // changes to it.
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        /// <summary>
        /// Same logic as the ICollection overload, for IList-typed properties.
        /// </summary>
        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IList<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        /// <summary>
        /// Same logic, for properties declared as IEnumerable.
        /// </summary>
        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        /// <summary>
        /// Same logic for ISet; the child is still a list, so set semantics are not kept beyond the
        /// items' current order.
        /// </summary>
        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, ISet<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, List<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyCollection<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyList<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, HashSet<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var collection = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableList<TProperty>(collection, path, mappingStore, localPath);
            }
            else
            {
                return new BindableList<TProperty>(path, mappingStore, localPath);
            }
        }

        /// <summary>
        /// Without an index the child is built with no Value, so it holds default(TProperty).
        /// </summary>
        protected override BindableObject<TProperty> CreateChildBindableObject<TProperty>(Expression<Func<TModel, TProperty>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            if (localPath == string.Empty)
                localPath = "#";
            if (currentIndex.HasValue)
            {
                var propertyValue = expression.CompileAndCache().Invoke(_currentItem);
                return new BindableObject<TProperty>(propertyValue, path, mappingStore, localPath);
            }
            else
            {
                return new BindableObject<TProperty>(path, mappingStore, localPath);
            }
        }
        
        /// <summary>
        /// Passes _innerList, which the constructor copies again, so the clone owns a separate list
        /// with the same items; its unwrapped value is this node's list rather than the original
        /// source, currentIndex is not carried over, and isVisible is false.
        /// </summary>
        public override IBindable<TModel> Clone()
        {
            return new BindableList<TModel>(_innerList, actualPath, this.MappingStore, subPath);
        }

        /// <summary>
        /// Same as Clone but typed as BindableList, so callers keep the list members without
        /// casting.
        /// </summary>
        public BindableList<TModel> CloneList()
        {
            return new BindableList<TModel>(_innerList, actualPath, this.MappingStore, subPath);
        }

        /// <summary>
        /// Explicit, so it is reached through the handle from WithCurrentItem or a cast; it only
        /// clears the selected index.
        /// </summary>
        void IDisposable.Dispose()
        {
            currentIndex = default(int?);
        }

        /// <summary>
        /// Returns the source as passed in, not the copy, so it is null for the path-only
        /// constructor and for a null source.
        /// </summary>
        protected override object unwrapped => originalCollection;

        public int IndexOf(TModel item)
        {
            return _innerList.IndexOf(item);
        }

        public void Insert(int index, TModel item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void Add(TModel item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(TModel item)
        {
            return _innerList.Contains(item);
        }

        public void CopyTo(TModel[] array, int arrayIndex)
        {
            _innerList.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(TModel item)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Explicit so it does not clash with the void Add from ICollection; like every other
        /// mutator it throws.
        /// </summary>
        bool ISet<TModel>.Add(TModel item)
        {
            throw new NotSupportedException();
        }

        public void ExceptWith(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public void IntersectWith(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The set comparisons throw as well, even though they would not change the items.
        /// </summary>
        public bool IsProperSubsetOf(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public bool IsProperSupersetOf(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public bool IsSubsetOf(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public bool IsSupersetOf(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public bool Overlaps(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public bool SetEquals(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public void SymmetricExceptWith(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }

        public void UnionWith(IEnumerable<TModel> other)
        {
            throw new NotSupportedException();
        }
    }
}
