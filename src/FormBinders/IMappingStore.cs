/*
 * Combines a set of Mapping entries with a dictionary of child stores keyed by string, so stores
 * can nest into a tree; each store also has a master path and a visibility flag.
 */
using System.Collections.Generic;

namespace Forms.FormBinders
{
    public interface IMappingStore : ISet<Mapping>, IDictionary<string, IMappingStore>
    {
        string MasterPath { get; }
        void RegisterMapping(ICollection<Mapping> mappings);
        void ConfigureUsing(System.Action<IMappingStore> configurator);
        void AddMapping(IEnumerable<Action> action, IEnumerable<Param> @params, object data, string actualPropName, bool isVisible);
        bool IsVisible { get; set; }
    }
}
