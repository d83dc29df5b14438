/*
 * Base for form binders that turn lambda expressions over a model into named binding paths, each
 * backed by a mapping store. A binder owns a store, either its own or one passed in, and hands it
 * registerMapping, which writes the binder's actions, related paths, options, path and visibility
 * into the store once options exist. GetBindableFor and GetChangeEventFor ask the subclass for a
 * property path and find or create a child store under that key in this store. The subclass builds
 * a child binder on that store; explicit options and paths are then applied, and when merge is set
 * this binder's options and related paths are layered on top. Related paths live in a name-keyed
 * dictionary that IsModel and IsVisible keep in step with the subPath or "model" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Forms.Attributes;
using Forms.Reflection;
namespace Forms.FormBinders
{
	/// <summary>
	/// Subclasses supply path building, child construction, the action list and the unwrapped
	/// value; the path, option and store handling here is shared.
	/// </summary>
	public abstract class BindableBase<TModel>: IBindable<TModel>
	{
		
		/// <summary>
		/// Optional name of this binder inside its parent. It keys the initial related-path entry
		/// and drives PropertyName and Name, and the value "#" makes ParsedPath step up one level.
		/// </summary>
		protected readonly string subPath;
		/// <summary>
		/// Full path of this binder; it is what OnChangeEvent returns and what registerMapping
		/// records.
		/// </summary>
		protected readonly string actualPath;
		/// <summary>
		/// Set once in the constructor; child stores created by the GetBindableFor and
		/// GetChangeEventFor families are added into it by key.
		/// </summary>
		protected readonly IMappingStore store;
		/// <summary>
		/// When true, Unwrapped returns null instead of asking the subclass.
		/// </summary>
		private readonly bool isGeneric;
		/// <summary>
		/// Stays null until SetOptions or MergeOptions runs, and while it is null registerMapping
		/// writes nothing to the store.
		/// </summary>
		private object bindedOptions;
		/// <summary>
		/// Backing field for IsModel; the setter also rewires related paths, so assign through the
		/// property.
		/// </summary>
		private bool _isModel;

		/// <summary>
		/// Ties the binder to a store. With no store supplied, a fresh one is created for
		/// actualPath inside a new dictionary and registered there under its own MasterPath.
		/// </summary>
		public BindableBase(string actualPath, bool isGeneric, IMappingStore mappingStore = null, string subPath = null, bool isVisible = false)
		{
			
			this.isGeneric = isGeneric;
			this.subPath = subPath;
			this.actualPath = actualPath;
			if (mappingStore != null)
			{
				store = mappingStore;
			}
			else
			{
				var dict = new Dictionary<string, IMappingStore>();
				 store = new MappingStore(actualPath, dict);
				dict.Add(store.MasterPath, store);
			}
			
			// This overwrites whatever visibility a passed-in store already had.
			store.IsVisible = isVisible;
			
			// The sub-path starts as its own related path, named and pointing at subPath.
			// _relatedPaths already exists here because field initializers run before the
			// constructor body.
			if (subPath != null)
            _relatedPaths.Add(subPath,  new StaticDependency(){IsVisible = isVisible, Path = subPath } );
			
			// Hands the store a callback rather than a mapping, so registerMapping reads
			// bindedOptions and the related paths at the time the store calls it, not now.
			store.ConfigureUsing(registerMapping);
		}
		public IMappingStore MappingStore { get { return store; } }
		 /// <summary>
		 /// Keyed by related-path name; each value holds the target property path and its
		 /// visibility.
		 /// </summary>
		 private readonly IDictionary<string, StaticDependency> _relatedPaths = new Dictionary<string, StaticDependency>() ;
		
		
		/// <summary>
		/// Change event name for this binder itself, which is simply actualPath; GetChangeEventFor
		/// gives the paths of children.
		/// </summary>
		public string OnChangeEvent
		{
			get
			{
				return actualPath;
			}
		}

		/// <summary>
		/// A sub-path of "#" makes this resolve to the parent path. For example, actualPath
		/// "order.lines.item" gives "order.lines", and an actualPath of exactly "#", or one with no
		/// dot, gives an empty string.
		/// </summary>
		public string ParsedPath
		{
			get
			{
				if(subPath == "#")
				{
					if(actualPath == "#")
						return string.Empty;

					var lastIndex = actualPath.LastIndexOf(".");
					return lastIndex < 0 ? string.Empty : actualPath.Substring(0, lastIndex);
				}
				return actualPath;
			}
		}
		 /// <summary>
		 /// Turns a member expression into the path string used both as the child store key and as
		 /// the returned change event; subclasses decide its format.
		 /// </summary>
		 protected abstract string propertyPathTemplate<TProperty>(Expression<Func<TModel, TProperty>> expression);

		 /// <summary>
		 /// Returns a single-value child binder. For a lambda returning one of the collection types
		 /// below, the more specific overload wins resolution and returns a BindableList instead.
		 /// </summary>
		 public BindableObject<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, TProperty>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		 {
			 var propPath = propertyPathTemplate(expression);
			 return getChildBindableObject(expression, options, paths, merge, propPath);
		 }

		/// <summary>
		/// Find-or-create step: an existing child store under propPath is reused, so asking twice
		/// for the same property shares one store. Otherwise a new store is linked to this one as
		/// its parent and added under its MasterPath.
		/// </summary>
		protected virtual BindableObject<TProperty> getChildBindableObject<TProperty>(Expression<Func<TModel, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableObject(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableObject(expression, options, paths, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// Order matters: explicit options and paths go first, then with merge set this binder's
		/// options and related paths are merged on top, so a parent related path with the same name
		/// overwrites the one just set.
		/// </summary>
		protected BindableObject<TProperty> configureChildBindableObject<TProperty>(Expression<Func<TModel, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableObject(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			// An empty sequence is ignored rather than passed to SetPaths, which would clear the
			// child's existing related paths. Count() enumerates the whole sequence.
			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);

			if (merge)
			{
				// When the child has no options yet, this simply assigns this binder's options,
				// which may themselves be null.
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

		/// <summary>
		/// One overload per collection type, so a lambda returning that type resolves here and
		/// yields a BindableList of the element type. Each computes the path and defers to the
		/// matching getChildBindableList.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same as the ICollection overload, for IList properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, IList<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for IEnumerable properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for ISet properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, ISet<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for List properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, List<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for HashSet properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, HashSet<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for IReadOnlyCollection properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, IReadOnlyCollection<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same pattern for IReadOnlyList properties.
		/// </summary>
		public BindableList<TProperty> GetBindableFor<TProperty>(Expression<Func<TModel, IReadOnlyList<TProperty>>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			return getChildBindableList(expression, options, paths, merge, propPath);
		}

		/// <summary>
		/// Same find-or-create on this store as getChildBindableObject, keyed by propPath. A
		/// separate overload per collection type keeps the expression type, so the matching
		/// CreateChildBindableList overload is chosen.
		/// </summary>
		protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// Find-or-create for IReadOnlyCollection properties, as in the ICollection version.
		/// </summary>
		protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyCollection<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// Find-or-create for IReadOnlyList properties.
		/// </summary>
		protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyList<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// Find-or-create for IList properties.
		/// </summary>
		protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, IList<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
		}
		/// <summary>
		/// Find-or-create for IEnumerable properties.
		/// </summary>
		protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
		}
        /// <summary>
        /// Find-or-create for ISet properties.
        /// </summary>
        protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, ISet<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
        {
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
        }

        /// <summary>
        /// Find-or-create for List properties.
        /// </summary>
        protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, List<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
        {
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
        }

        /// <summary>
        /// Find-or-create for HashSet properties.
        /// </summary>
        protected virtual BindableList<TProperty> getChildBindableList<TProperty>(Expression<Func<TModel, HashSet<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
        {
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				return configureChildBindableList(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				return configureChildBindableList(expression, options, paths, merge, propPath, newChildStore);
			}
        }
		
		/// <summary>
		/// Applies options, then non-empty paths, then with merge the parent's options and related
		/// paths, in the same order and with the same effects as configureChildBindableObject.
		/// </summary>
		protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}
			return bindable;
		}

		/// <summary>
		/// Same configuration order for IList children.
		/// </summary>
		protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, IList<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

		/// <summary>
		/// Same configuration order for IReadOnlyCollection children.
		/// </summary>
		protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyCollection<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

		/// <summary>
		/// Same configuration order for IReadOnlyList children.
		/// </summary>
		protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyList<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}
		/// <summary>
		/// Same configuration order for IEnumerable children.
		/// </summary>
		protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}
        /// <summary>
        /// Same configuration order for ISet children.
        /// </summary>
        protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, ISet<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
        {
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

        /// <summary>
        /// Same configuration order for List children.
        /// </summary>
        protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, List<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
        {
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

        /// <summary>
        /// Same configuration order for HashSet children.
        /// </summary>
        protected BindableList<TProperty> configureChildBindableList<TProperty>(Expression<Func<TModel, HashSet<TProperty>>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
        {
			var bindable = CreateChildBindableList(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}

			return bindable;
		}

		/// <summary>
		/// Builds a child used only for change-event registration; configureChildBindable sets it
		/// up and does not return it.
		/// </summary>
		protected abstract BindableBase<object> CreateChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, IMappingStore mappingStore, string path);

		/// <summary>
		/// Subclass hook that builds the single-value child on the given store and path.
		/// </summary>
		protected abstract BindableObject<TProperty> CreateChildBindableObject<TProperty>(Expression<Func<TModel, TProperty>> expression, IMappingStore mappingStore, string path);

		/// <summary>
		/// One list factory per collection type, matching the GetBindableFor overloads.
		/// </summary>
		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IList<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, IMappingStore mappingStore, string path);
		

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, ISet<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, List<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, HashSet<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyCollection<TProperty>>> expression, IMappingStore mappingStore, string path);

		protected abstract BindableList<TProperty> CreateChildBindableList<TProperty>(Expression<Func<TModel, IReadOnlyList<TProperty>>> expression, IMappingStore mappingStore, string path);

		/// <summary>
		/// Makes sure a child store and a configured child binder exist for the property, then
		/// returns its path, which is also the key of the child store in this store.
		/// </summary>
		public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false)
		{
			var propPath = propertyPathTemplate(expression);
			buildChildBindable(expression, options, paths, merge, propPath);

			return propPath;
		}
		/// <summary>
		/// Same find-or-create on this store, keyed by propPath, as the GetBindableFor path.
		/// </summary>
		protected virtual void buildChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				configureChildBindable(expression, options, paths, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				configureChildBindable(expression, options, paths, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// Same option, path and merge order as the other configure methods, but the binder is not
		/// returned.
		/// </summary>
		protected void configureChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, object options, IEnumerable<Param> paths, bool merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindable(expression, existingChildStore, propPath);

			if (options != null)
				bindable.SetOptions(options);

			if (paths != null && paths.Count() > 0)
				bindable.SetPaths(paths);
			if (merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}
		}

		/// <summary>
		/// Variant where the caller configures the child through a callback instead of options and
		/// paths.
		/// </summary>
		public string GetChangeEventFor<TProperty>(Expression<Func<TModel, TProperty>> expression, Action<IBindable> options, bool merge= false)
		{
			var propPath = propertyPathTemplate(expression);
			buildChildBindable(expression, options, merge, propPath);

			return propPath;
		}
		protected virtual void buildChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, Action<IBindable> options, bool  merge, string propPath)
		{
			if (store.ContainsKey(propPath))
			{
				var existingChildStore = store[propPath];
				configureChildBindable(expression, options, merge, propPath, existingChildStore);
			}
			else
			{
				var newChildStore = new MappingStore(propPath, store);
				store.Add(newChildStore.MasterPath, newChildStore);
				configureChildBindable(expression, options, merge, propPath, newChildStore);
			}
		}

		/// <summary>
		/// The callback runs before the merge, so merged parent options and paths are layered over
		/// whatever it set. A null callback throws NullReferenceException when invoked.
		/// </summary>
		protected void configureChildBindable<TProperty>(Expression<Func<TModel, TProperty>> expression, Action<IBindable> options, bool  merge, string propPath, IMappingStore existingChildStore)
		{
			var bindable = CreateChildBindable(expression, existingChildStore, propPath);
			options(bindable);
			if(merge)
			{
				bindable.MergeOptions(bindedOptions);
				bindable.MergePaths(RelatedPaths);
			}
		}

		/// <summary>
		/// Store callback. With no options it adds no mapping at all, so a binder never given
		/// options leaves the store unchanged.
		/// </summary>
		private void registerMapping(IMappingStore store)
		{
			if (bindedOptions != null)
				store.AddMapping(AvailableActions, RelatedPaths, bindedOptions, actualPath, IsVisible);
		}
		#region implemented props
		/// <summary>
		/// Actions passed to the store together with the options when a mapping is registered.
		/// </summary>
		public abstract IEnumerable<Action> AvailableActions { get; }

		/// <summary>
		/// Built lazily from _relatedPaths on every enumeration as new Param objects, so changing a
		/// returned Param does not change this binder; use MergePaths or SetPaths instead.
		/// </summary>
		public IEnumerable<Param> RelatedPaths
		{
			get
			{
				return _relatedPaths.Select(q => new Param()
				{
					Name = q.Key, Property = q.Value.Path, IsVisible = q.Value.IsVisible
				});
			}
		}

		/// <summary>
		/// Upserts by name: an existing entry gets the new property path and visibility in place,
		/// and an unknown name is added. If paths repeats a name, the later item wins. Entries not
		/// named in paths are kept.
		/// </summary>
		public void MergePaths(IEnumerable<Param> paths)
		{ 
			foreach (var q in paths)
			{
				if (_relatedPaths.ContainsKey(q.Name))
				{
					_relatedPaths[q.Name].Path = q.Property;
                    _relatedPaths[q.Name].IsVisible = q.IsVisible;
                }
				else
				{
					_relatedPaths.Add(q.Name, new StaticDependency() {IsVisible = q.IsVisible,  Path = q.Property });
				}
			}
		}

		/// <summary>
		/// Replaces all related paths. The dictionary is cleared first, so a repeated Name in paths
		/// makes Add throw with only the earlier items in place.
		/// </summary>
		public void SetPaths(IEnumerable<Param> paths)
		{
			_relatedPaths.Clear();
			foreach(var q in paths)
			{
				_relatedPaths.Add(q.Name, new StaticDependency() {Path = q.Property, IsVisible = q.IsVisible });
			}
		}

		/// <summary>
		/// Visibility lives in the store. The setter also copies it to the related-path entry that
		/// stands for this binder: "model" when IsModel is set, otherwise the subPath entry, if
		/// present.
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return store.IsVisible;
			}
			set
			{
				store.IsVisible = value;
				if(IsModel)
				{
					if (_relatedPaths.ContainsKey("model"))
						_relatedPaths["model"].IsVisible = value;
				}
				else
				{
					if(subPath != null && _relatedPaths.ContainsKey(subPath))
						_relatedPaths[subPath].IsVisible = value;
				}

			}
		}

		/// <summary>
		/// Switches which related-path entry represents this binder; when subPath is null only the
		/// flag changes.
		/// </summary>
		public bool IsModel
		{
			get
			{
				return _isModel;
			}
			set
			{
				_isModel = value;
				if(subPath != null)
				{
					// Example: subPath "customer" and actualPath "order.customer". Setting true
					// removes the "customer" entry and adds or updates "model" to point at
					// "order.customer" with the store's visibility.
					if(_isModel)
					{
						if(_relatedPaths.ContainsKey(subPath))
						{
							_relatedPaths.Remove(subPath);
						}
						if (_relatedPaths.ContainsKey("model"))
						{
							_relatedPaths["model"].Path = actualPath;
							_relatedPaths["model"].IsVisible = store.IsVisible;
						}
						else
						{
							_relatedPaths.Add("model", new StaticDependency() { Path = actualPath , IsVisible = store.IsVisible});
						}
						// ToList snapshots the projection before MergePaths walks it, so the loop
						// never enumerates the dictionary it writes into.
						MergePaths(RelatedPaths.ToList());
					}
					else
					{ 
						// "model" is removed only if it still points at actualPath, so one set to
						// another path through SetPaths or MergePaths survives. With the example
						// above, setting false drops "model" and adds "customer" pointing at
						// "order.customer".
						if(_relatedPaths.ContainsKey("model"))
						{
							StaticDependency p = _relatedPaths["model"];
							if(p.Path == actualPath)
							{
								_relatedPaths.Remove("model");
							}
						}
						// An existing subPath entry is left as it is, keeping its path and
						// visibility.
						if (!_relatedPaths.ContainsKey(subPath))
						{
							_relatedPaths.Add(subPath, new StaticDependency() { Path = actualPath, IsVisible = store.IsVisible });
						}
						MergePaths(RelatedPaths.ToList());
					}
				}
			}
		
		}
		#endregion

		/// <summary>
		/// Subclass hook that produces a copy of this binder.
		/// </summary>
		public abstract IBindable<TModel> Clone();
		/// <summary>
		/// The first call stores options as given; later calls combine them with the existing value
		/// through ReflectionUtils.MergeTypes.
		/// </summary>
		public void MergeOptions(object options)
		{
			if (bindedOptions != null)
			{
				 bindedOptions = ReflectionUtils.MergeTypes(bindedOptions, options);
			}
			else
			{
				 bindedOptions = options;
			}
		}

		/// <summary>
		/// Replaces options outright; passing null makes registerMapping skip this binder.
		/// </summary>
		public void SetOptions(object options)
		{
			bindedOptions = options;
		}

		/// <summary>
		/// The sub-path with its dots removed, for example "address.street" gives "addressstreet".
		/// With no subPath, the full actualPath is used with its dots kept.
		/// </summary>
		public string PropertyName
		{
			get
			{
				return subPath != null ? subPath.Replace(".", string.Empty) : actualPath;
			}
		}

		/// <summary>
		/// Returns null for a generic binder, otherwise the subclass value.
		/// </summary>
		public object Unwrapped
		{
			get
			{
				if (isGeneric)
					return null;

				return unwrapped;
			}
		}

		/// <summary>
		/// The raw subPath, so it is null for a binder created without one.
		/// </summary>
		public string Name
		{
			get
			{
				return subPath;
			}
		}

		/// <summary>
		/// Subclass value behind Unwrapped, read only when isGeneric is false.
		/// </summary>
		protected abstract object unwrapped { get; }
	}
}
