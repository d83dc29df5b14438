/*
 * Contract for a bindable property node: its change-event text, paired Merge and Set methods for
 * options and related paths, model and visibility flags, allowed actions, names, the unwrapped
 * value and its mapping store.
 */
using System;
using System.Collections.Generic;

namespace Forms.FormBinders
{
    public interface IBindable
    {

        string OnChangeEvent { get; }

        void MergeOptions(object options);

        void SetOptions(object options);

        IEnumerable<Param> RelatedPaths { get; }
        void MergePaths(IEnumerable<Param> paths);
        void SetPaths(IEnumerable<Param> paths);
        bool IsModel { get; set; }
        bool IsVisible { get; set; }
        IEnumerable<Action> AvailableActions { get; }
        string PropertyName { get; }
        string Name { get; }
        object Unwrapped { get; }
        IMappingStore MappingStore { get; }
    }
}
