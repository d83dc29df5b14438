/*
 * Collects bindables for one rendered element and exposes them as a read-only list, with the last
 * one added marked as the model. Callers chain ThenBind calls, which resolve a bindable in one of
 * three ways: from the root bindable for a lambda over the unwrapped model, from the binding
 * context by member name, or from the unused bin by a trimmed property path. Every route ends in
 * AddBindable. AddBindable clones the bindable, makes the clone the model, demotes the previous
 * model and copies path sets between them. ConfigureWith and Configure then adjust the collected
 * bindables, and GetBindable fetches one back by its change event.
 */
using Forms.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.FormBinders
{
    /// <summary>
    /// The class implements IReadOnlyList by forwarding to its private list, so enumeration and
    /// indexing give the bindables in the order they were added.
    /// </summary>
    public class ElementRenderer<TModel,TUnwrappedModel, THtmlRenderer>
       :
        IReadOnlyList<IBindable>
    {
        private readonly THtmlRenderer _htmlHelper;
        private readonly IDictionary<string, IMappingStore> _mappings;
        private readonly string _root;
        private readonly IBindable<TUnwrappedModel> _bindableRoot;
        /// <summary>
        /// Keyed by the bare member name of a closure selector, as read from the selector's member
        /// expression in the ThenBind overloads that take no model parameter.
        /// </summary>
        private readonly IDictionary<string, IBindable> _bindingContext;
        /// <summary>
        /// Keyed by the full property path of a closure selector with every "Model." removed, so a
        /// path such as "Model.Address.City" is looked up as "Address.City".
        /// </summary>
        private readonly IDictionary<string, DynamicJsonObject> _unusedBin;

        /// <summary>
        /// Holds the clones made by AddBindable. No other method in this class adds to it, so it
        /// holds at most one bindable with IsModel set.
        /// </summary>
        private List<IBindable> bindables = new List<IBindable>();

        /// <summary>
        /// The dictionaries and renderer passed in are stored by reference, so lookups here see
        /// entries other code adds to them after construction.
        /// </summary>
        public ElementRenderer(
            THtmlRenderer htmlHelper, 
            IDictionary<string, IMappingStore> mappings,
            IDictionary<string, IBindable> bindingContext,
            IDictionary<string, DynamicJsonObject> unusedBin,
            IBindable<TUnwrappedModel> bindableRoot, 
            string root)
        {
            _htmlHelper = htmlHelper;
            _mappings = mappings;
            _root = root;
            _bindableRoot = bindableRoot;
            _bindingContext = bindingContext;
            _unusedBin = unusedBin;
        }

        private Tuple<string, string> getSubPath<TProperty>(Expression<Func<TUnwrappedModel, TProperty>> expression)
        {
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (localName == string.Empty) localName = "#";

            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (fullName == string.Empty) fullName = "#";

            return Tuple.Create(fullName, localName);
        }

        private bool hasRoot => _root != null;

        public THtmlRenderer Html => _htmlHelper;
        /// <summary>
        /// This is true once any AddBindable call has run, because each call leaves its clone
        /// marked as the model.
        /// </summary>
        public bool HasModel => bindables.Any(q => q.IsModel);
        /// <summary>
        /// Single throws when nothing has been added yet, so check HasModel first on an empty
        /// renderer.
        /// </summary>
        public IBindable ModelBindable => bindables.Single(q => q.IsModel);
        public IReadOnlyList<IBindable> Bindables => bindables;

        private void getMappingStore(string subPath, out string fullPath, out IMappingStore store)
        {
            fullPath = hasRoot ? $"{_root}.{subPath}" : subPath;
            store = null;

            if (_mappings.ContainsKey(fullPath))
            {
                store = _mappings[fullPath];
            }
            else
            {
                store = new MappingStore(fullPath, _mappings);
                _mappings.Add(store.MasterPath, store);
            }
        }

        /// <summary>
        /// The options go only to bindables already in the list. Bindables added by later ThenBind
        /// calls do not get them, so call this after the bindings it should affect.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ConfigureWith(object options)
        {
            foreach (var bindable in bindables)
            {
                bindable.MergeOptions(options);
            }

            return this;
        }

        /// <summary>
        /// This runs the callback on this instance right away and returns the same instance, so a
        /// group of configuration steps can sit inside one fluent chain.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> Configure(Action<ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer>> options)
        {
            options(this);
            return this;
        }

        /// <summary>
        /// Each ThenBind overload ends here. The argument is cloned, so later changes to IsModel
        /// and paths affect only this renderer's copy.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> AddBindable<TProperty>(IBindable<TProperty> bindable)
        {
            var clone = bindable.Clone();
            // SingleOrDefault gives null on the first call. It would throw if two entries were
            // marked as models, which the demotion below prevents.
            var model = this.bindables.SingleOrDefault(q => q.IsModel);

            // The newest bindable always becomes the model. For example, after
            // ThenBind(a).ThenBind(b), b is the model and a is not.
            clone.IsModel = true;

            // The first bindable added has no predecessor, so it keeps only its own paths.
            if (model != null)
            {
                model.IsModel = false;
                // The new model takes in the old model's related paths first. That merged set is
                // then pushed to every earlier bindable.
                clone.MergePaths(model.RelatedPaths);
                foreach (var existingBindable in this.bindables)
                {
                    // This replaces the paths of every bindable already in the list, including the
                    // demoted model, with the merged set. All of them then share the new model's
                    // paths. The clone is added to the list only after this loop, so the loop does
                    // not visit it.
                    existingBindable.SetPaths(clone.RelatedPaths);
                }
            }

            // The clone is appended last, so the indexer and enumerator list bindables in binding
            // order.
            this.bindables.Add(clone);

            return this;
        }

        /// <summary>
        /// This overload handles closures such as () =&gt; Model.Name that are not written against
        /// the unwrapped model. Only a direct member access is accepted; any other body, such as a
        /// method call, throws ArgumentException.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<T>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            // Only the last member name is used for this lookup, so () => Model.Address.City is
            // looked up as "City".
            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name))
            {
                return AddBindable(_bindingContext[name] as BindableObject<T>);
            }

            // When the name is not in the binding context, the full dotted path is used instead,
            // with the "Model." prefix removed to match the unused bin's keys.
            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            // The dictionary indexer throws KeyNotFoundException when the trimmed path is missing
            // from the unused bin.
            dynamic obj = _unusedBin[name];

            // Because obj is dynamic, the conversion to BindableObject<T> is resolved at run time
            // and fails there if the stored object cannot be converted.
            return AddBindable((BindableObject<T>)obj);
        }

        /// <summary>
        /// This and the following closure overloads for collection types work like the scalar one,
        /// but they produce a BindableList&lt;T&gt;. C# overload resolution prefers these more
        /// specific signatures, so a List-typed selector gets list binding rather than
        /// BindableObject&lt;List&lt;T&gt;&gt;.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<List<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            // An `as` cast gives null when the context entry is not a BindableList<T>. That null
            // is then passed to AddBindable.
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<ICollection<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<IEnumerable<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<IList<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<ISet<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<IReadOnlyList<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<IReadOnlyCollection<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<T>(Expression<Func<HashSet<T>>> selectorExpression)
        {
            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
                throw new ArgumentException("The body must be a member expression");

            var name = body.Member.Name;
            if (_bindingContext.ContainsKey(name)) return AddBindable(_bindingContext[name] as BindableList<T>);

            name = ReflectionUtils.GetFullPropertyName(selectorExpression).Replace("Model.", string.Empty);
            dynamic obj = _unusedBin[name];

            return AddBindable((BindableList<T>)obj);
        }

        /// <summary>
        /// For lambdas over the unwrapped model, the root bindable builds or finds the child for
        /// the expression, and the child is then added as the new model.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, TProperty>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        /// <summary>
        /// Each collection overload here, down to IReadOnlyList, exists so that GetBindableFor is
        /// called with a collection-shaped expression. Each one then goes through AddBindable in
        /// the same way as the scalar version.
        /// </summary>
        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, ICollection<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, IEnumerable<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, IList<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, ISet<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, List<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, HashSet<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, IReadOnlyCollection<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        public ElementRenderer<TModel, TUnwrappedModel, THtmlRenderer> ThenBind<TProperty>(Expression<Func<TUnwrappedModel, IReadOnlyList<TProperty>>> expression)
        {
            var child = _bindableRoot.GetBindableFor(expression);
            return AddBindable(child);
        }

        /// <summary>
        /// This does not search by property name. It asks the root for the change event name of the
        /// expression and matches it against each collected bindable's OnChangeEvent.
        /// </summary>
        public BindableObject<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, TProperty>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            // Single throws if no bindable, or more than one, has that change event. The `as` cast
            // returns null if the match is not a BindableObject<TProperty>, for example when it
            // was bound as a list.
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableObject<TProperty>;
        }

        /// <summary>
        /// The collection overloads below do the same lookup but cast to
        /// BindableList&lt;TProperty&gt;, so a matching bindable stored as a BindableObject comes
        /// back as null.
        /// </summary>
        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, ICollection<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, IList<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, IEnumerable<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, List<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, HashSet<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, ISet<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, IReadOnlyCollection<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        public BindableList<TProperty> GetBindable<TProperty>(Expression<Func<TUnwrappedModel, IReadOnlyList<TProperty>>> expression)
        {
            var expectedPath = _bindableRoot.GetChangeEventFor(expression);
            return bindables.Single(q => q.OnChangeEvent == expectedPath) as BindableList<TProperty>;
        }

        /// <summary>
        /// Indexes follow AddBindable order, and an out-of-range index throws from the underlying
        /// List.
        /// </summary>
        public IBindable this[int index] => bindables[index];

        public int Count => bindables.Count;

        /// <summary>
        /// Both enumerators come from the live list, so adding a bindable while enumerating makes
        /// the List enumerator throw.
        /// </summary>
        public IEnumerator<IBindable> GetEnumerator() => bindables.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => bindables.GetEnumerator();
    }
}
