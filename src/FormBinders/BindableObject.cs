/*
 * Wraps a single value as a bindable node with one Set action, and builds each child by compiling
 * a property expression and running it against Value. Properties of a collection type become
 * BindableList children holding the evaluated items. Other properties become BindableObject
 * children holding the evaluated value. propertyPathTemplate joins this node's path with the
 * property path. When the node is a list element marked by subPath "#", it drops that trailing "#"
 * so the element's properties sit directly after the list's index or wildcard segment. When an
 * expression resolves to this node's own path, the build and get overrides configure the child on
 * this instance instead of calling the base.
 */
using Forms.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.FormBinders
{
    public class BindableObject<TObject> : BindableBase<TObject>
    {
        /// <summary>
        /// Stores the value as given, so when TObject is a reference type the node and the caller
        /// hold the same object.
        /// </summary>
        public BindableObject(TObject tObject, string path, IMappingStore mappingStore = null, string subPath = null, bool isVisible = false)
            : base(path, false, mappingStore, subPath, isVisible)
        {
            Value = tObject;
        }

        /// <summary>
        /// Value stays default(TObject), and the child factories evaluate their expressions against
        /// that default.
        /// </summary>
        public BindableObject(string path, IMappingStore mappingStore = null, string subPath = null, bool isVisible = false)
            : base(path, false, mappingStore, subPath, isVisible)
        {
        }

        public static implicit operator TObject(BindableObject<TObject> value)
        {
            return value.Value;
        }

        /// <summary>
        /// The private setter fixes the value after construction; Clone and CloneObject pass the
        /// same value on.
        /// </summary>
        public TObject Value { get; private set; }

        public override IEnumerable<Action> AvailableActions
        {
            get
            {
                yield return Action.Set;
            }
        }

        /// <summary>
        /// Unlike BindableList there is no "#" substitution here, so an expression on the object
        /// itself gives an empty local path.
        /// </summary>
        protected override BindableBase<object> CreateChildBindable<TProperty>(Expression<Func<TObject, TProperty>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var isCollection = typeof(IEnumerable).IsAssignableFrom(typeof(TProperty))
                    && typeof(TProperty) != typeof(string);
            if (isCollection)
            {
                // The sequence is enumerated later by the BindableList constructor's ToList; Cast
                // boxes value-type items to object.
                var items = expression.CompileAndCache().Invoke(Value) as IEnumerable;
                var collection = items?.Cast<object>();
                return new BindableList<object>(collection, path, mappingStore, localPath);
            }
            else
            {
                object propertyValue = expression.CompileAndCache().Invoke(Value);
                return new BindableObject<object>(propertyValue, path, mappingStore, localPath);
            }
        }

        /// <summary>
        /// Each typed overload evaluates the property on Value and copies the result into a new
        /// list child; a null collection gives an empty list.
        /// </summary>
        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, ICollection<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, IList<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, IEnumerable<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, ISet<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, List<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, HashSet<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, IReadOnlyCollection<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        protected override BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TObject, IReadOnlyList<TProperty>>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);
            var collection = expression.CompileAndCache().Invoke(Value);
            return new BindableList<TProperty>(collection, path, mappingStore, localPath);
        }

        /// <summary>
        /// An expression naming no property reuses this node's own subPath, so a child for the
        /// object itself keeps the same marker, for example "#" for a list element.
        /// </summary>
        protected override BindableObject<TProperty> CreateChildBindableObject<TProperty>(Expression<Func<TObject, TProperty>> expression, IMappingStore mappingStore, string path)
        {
            var localPath = ReflectionUtils.GetLocalPropertyName(expression);

            if (localPath == string.Empty)
                localPath = subPath;

            var propertyValue = expression.CompileAndCache().Invoke(Value);
            return new BindableObject<TProperty>(propertyValue, path, mappingStore, localPath);
        }

        protected override void buildChildBindable<TProperty>(Expression<Func<TObject, TProperty>> expression, Action<IBindable> options, bool merge, string propPath)
        {
            // propPath equals actualPath when the expression names no property, because
            // propertyPathTemplate returns actualPath in that case; the child is then configured
            // on this node's store instead of calling the base implementation.
            if (propPath == actualPath)
                this.configureChildBindable<TProperty>(expression, options, merge, propPath, store);
            else
                base.buildChildBindable<TProperty>(expression, options, merge, propPath);
        }

        protected override void buildChildBindable<TProperty>(Expression<Func<TObject, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
        {
            // Same check, for the overload that takes an options object and parameter paths.
            if (propPath == actualPath)
                this.configureChildBindable<TProperty>(expression, options, paths, merge, propPath, store);
            else
                base.buildChildBindable<TProperty>(expression, options, paths, merge, propPath);
        }

        protected override BindableObject<TProperty> getChildBindableObject<TProperty>(Expression<Func<TObject, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
        {
            // Returns a child configured for this object itself when the paths match; every other
            // path goes to the base implementation.
            if (propPath == actualPath)
                return this.configureChildBindableObject<TProperty>(expression, options, paths, merge, propPath, store);
            else
                return base.getChildBindableObject<TProperty>(expression, options, paths, merge, propPath);
        }

        protected override string propertyPathTemplate<TProperty>(Expression<Func<TObject, TProperty>> expression)
        {
            var propPath = ReflectionUtils.GetFullPropertyName(expression);
            if (propPath == string.Empty)
            {
                // An expression naming no property addresses this node, so its own path is
                // returned unchanged.
                return actualPath;
            }
            else if (subPath == "#")
            {
                // A subPath of "#" marks an element created by a BindableList; if the whole path
                // is just "#", the property path stands alone.
                if (subPath == actualPath)
                    return propPath;
                else
                {
                    // Example: actualPath "Orders.*.#" has its last "#" at 9, so the prefix is
                    // "Orders.*." and property "Name" gives "Orders.*.Name".
                    int index = actualPath.LastIndexOf(subPath);
                    var prefix = actualPath.Substring(0, index);
                    return $"{prefix}{propPath}";
                }
            }
            else
                return $"{actualPath}.{propPath}";
        }

        public override IBindable<TObject> Clone()
        {
            // The clone shares Value and is built with isVisible false.
            return new BindableObject<TObject>(Value, actualPath, this.MappingStore, subPath);
        }

        protected override object unwrapped
        {
            get
            {
                return Value;
            }
        }

        public BindableObject<TObject> CloneObject()
        {
            // Same as Clone but typed as BindableObject, so callers keep Value without casting.
            return new BindableObject<TObject>(Value, actualPath, this.MappingStore, subPath);
        }
    }
}
