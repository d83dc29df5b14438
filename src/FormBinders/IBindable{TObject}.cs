/*
 * Typed bindable for a model of type TObject, where a property is picked by an expression tree
 * rather than by a string name. A plain property expression yields a BindableObject of the
 * property type. Expressions that return one of the listed collection shapes yield a BindableList
 * over the element type. Each shape has its own overload so that generic inference can draw the
 * element type out of that shape. Every lookup can also take options, related paths and a merge
 * flag.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System;

namespace Forms.FormBinders
{
    public interface IBindable<TObject> : IBindable
    {
        /// <summary>
        /// Options and paths default to null and merge to false, so a caller may pass only the
        /// expression.
        /// </summary>
        BindableObject<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, TProperty>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        /// <summary>
        /// Here TProperty is the element type: for an ICollection of strings, TProperty is string
        /// and the result is a BindableList of strings.
        /// </summary>
        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, ICollection<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, IList<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, IEnumerable<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, ISet<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, List<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, HashSet<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, IReadOnlyCollection<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        BindableList<TProperty> GetBindableFor<TProperty>(
            Expression<Func<TObject, IReadOnlyList<TProperty>>> expression,
            object options = null,
            IEnumerable<Param> paths = null,
            bool merge = false);

        /// <summary>
        /// Takes a delegate that configures the bindable instead of an options object.
        /// Action&lt;IBindable&gt; resolves to the generic System delegate, because the namespace's
        /// Action enum has no type parameter and so does not match a name with one type argument.
        /// </summary>
        string GetChangeEventFor<TProperty>(Expression<Func<TObject, TProperty>> expression, Action<IBindable> options, bool merge = false);

        /// <summary>
        /// Returns the change-event text for one property, and takes the same optional options,
        /// paths and merge flag as GetBindableFor.
        /// </summary>
        string GetChangeEventFor<TProperty>(Expression<Func<TObject, TProperty>> expression, object options = null, IEnumerable<Param> paths = null, bool merge = false);

        IBindable<TObject> Clone();

    }
}
