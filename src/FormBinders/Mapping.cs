/*
 * Holds one mapping: a property path with a set of actions, a set of Param entries, a data
 * dictionary and a visibility flag. Param pairs a name with a property path and a visibility flag.
 * Both types define value equality so that duplicates can be recognised in sets, such as the
 * HashSet of Params inside each Mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    public class Mapping : IEquatable<Mapping>
    {
        private string _propertyPath;
        /// <summary>
        /// Digits take precedence over wildcards: a digit in the path or in any parameter's
        /// Property gives false even when a '*' is present. Without digits, a '*' in either place
        /// gives true. For example, "items.*.name" is generic, while "items.0.name" and "items.*.0"
        /// are not. A null path or Property throws.
        /// </summary>
        public bool IsGeneric
        {
            get
            {
                if (_propertyPath.Any(char.IsDigit))
                    return false;
                else if (_params.Any(q=>q.Property.Any(char.IsDigit)))
                    return false;
                else if (_propertyPath.Contains("*"))
                    return true;
                else if (_params.Any(q => q.Property.Contains("*")))
                    return true;

                return false;
            }
        }

        public bool IsVisible { get; set; }

        public string PropertyPath { get => _propertyPath; set => _propertyPath = value; }
        /// <summary>
        /// Both getters return a fresh list, so editing it leaves the mapping unchanged. Both
        /// setters copy the input into a new HashSet, which drops duplicates.
        /// </summary>
        public IReadOnlyCollection<Action> Action { get => _actions.ToList() ; set => _actions = new HashSet<Action>(value); }
        public IReadOnlyCollection<Param> Params { get => _params.ToList(); set => _params = new HashSet<Param>(value); }

        private ISet<Action> _actions = new HashSet<Action>();

        private ISet<Param> _params = new HashSet<Param>();

        public IDictionary<string, object> Data { get; set; }

        /// <summary>
        /// Actions and params are compared regardless of order: a subset of equal count is the same
        /// set. Data entries are matched by key and then by the value's hash code rather than by
        /// Equals. A null value on either side matches any value, so {a:1} equals {a:null}. Data
        /// must be non-null on both sides.
        /// </summary>
        public bool Equals(Mapping other)
        {
            if (other == null)
                return false;
            if ((this._propertyPath == other.PropertyPath) &&
                (IsVisible==other.IsVisible) &&
                this._actions.IsSubsetOf(other.Action) &&
                (this._actions.Count == other.Action.Count) &&
               this._params.IsSubsetOf(other.Params) &&
               (this._params.Count == other.Params.Count))
            {
                if (Data.Count != other.Data.Count)
                    return false;

                foreach (var p in Data)
                {
                    if (other.Data.ContainsKey(p.Key))
                    {
                        if (other.Data[p.Key] != null && p.Value != null)
                        {
                            if (other.Data[p.Key].GetHashCode() != p.Value.GetHashCode())
                            {
                                return false;
                            }
                        }
                    } else return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Mapping);
        }

        /// <summary>
        /// Only the path is hashed, computed as 13*7 plus the path's hash. This stays consistent
        /// with Equals because equal mappings have equal paths, and mappings that differ only in
        /// actions or data are told apart by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + _propertyPath.GetHashCode();
            return hash;
        }
    }

    public class Param : IEquatable<Param>
    {
        public string Name { get; set; }

        public string Property { get; set; }

        public bool IsVisible { get; set; }

        public bool Equals(Param other)
        {
            if (other == null)
                return false;

            return this.Name == other.Name && this.Property == other.Property && this.IsVisible == other.IsVisible;
        }


        /// <summary>
        /// IsVisible is compared in Equals but not hashed, so params that are equal still hash
        /// alike. A null Name or Property throws here.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + Name.GetHashCode();
            hash = (hash * 7) + Property.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Param);
        }

    }
}
