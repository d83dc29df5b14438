/*
 * Holds a raw JSON string with its path, and when the dynamic runtime casts it, deserializes the
 * text into the requested type with shared Json.NET settings. Collection and BindableList targets
 * become BindableList<T>, and BindableObject targets become BindableObject<T>. Any other target is
 * deserialized directly and then also wrapped in a bindable. The generic create and convert
 * methods are closed over the element type through reflection and cached per type in static
 * dictionaries, and each successful conversion stores its bindable in the context dictionary,
 * which may be shared with other instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using Forms.Json;
using Newtonsoft.Json;

namespace Forms.FormBinders
{
    /// <summary>
    /// Dynamic wrapper over raw JSON text that deserializes on cast and registers the bindable
    /// result in the shared context under SubPath (without one, the text after the last dot of
    /// FullPath), or under "model" when IsModel is set.
    /// </summary>
    public class DynamicJsonObject : DynamicObject
    {
        private readonly string _subPath;
        private readonly string _fullPath;
        private readonly string _rawValue;
        private readonly IDictionary<string, IBindable> _context;
        private bool isVisible = false;
        /// <summary>
        /// ConvertJsonToObject sets this after each conversion, and the two convert helpers read
        /// it: when it is not null they wrap it instead of parsing _rawValue again.
        /// </summary>
        private object _parsedResult;

        /// <summary>
        /// Each cache maps an element type to a closed generic method; GetOrAdd may run its factory
        /// more than once under contention, but each run builds an equivalent MethodInfo.
        /// </summary>
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableLists = new ConcurrentDictionary<Type, MethodInfo>();
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableObjects = new ConcurrentDictionary<Type, MethodInfo>();
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForRawValues = new ConcurrentDictionary<Type, MethodInfo>();
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForRawLists = new ConcurrentDictionary<Type, MethodInfo>();

        public string SubPath
        {
            get { return _subPath; }
        }
        public string FullPath
        {
            get { return _fullPath; }
        }
        public string RawValue
        {
            get { return _rawValue; }
        }

        public bool IsModel { get; set; }

        /// <summary>
        /// Returns the first generic argument of the first implemented interface whose open
        /// definition is expected, for example int for List&lt;int&gt; and IEnumerable&lt;&gt;, or
        /// null when none matches.
        /// </summary>
        private static Type GetInterfaceGenericParameterTypeIf(Type actual, Type expected)
        {
            foreach (var intef in actual.GetInterfaces())
            {
                if (intef.IsGenericType && intef.GetGenericTypeDefinition() == expected)
                {
                    return intef.GetGenericArguments()[0];
                }
            }
            return null;
        }

        public static bool IsSameAsGenericType(Type expected, Type actual)
        {
            // Walks the class chain from actual upward, so a type deriving from a closed
            // BindableObject<T> also matches; implemented interfaces are not examined.
            for (Type baseType = actual; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == expected)
                {
                    return true;
                }
            }
            return false;
        }


        static bool IsSameAsGenericTypes(Type actual, params Type[] expected)
        {
            foreach (var type in expected)
            {
                if (IsSameAsGenericType(type, actual))
                    return true;
            }
            return false;
        }
        

        public DynamicJsonObject(string fullPath, string value, string subPath = null, IDictionary<string, IBindable> context = null, bool isVisible = false)
        {
            _subPath = subPath;
            _fullPath = fullPath;
            _rawValue = value;
            this.isVisible = isVisible;
            // Without a passed context the object gets its own dictionary, so its registrations
            // are reachable only through this instance.
            if (context != null)
                _context = context;
            else
                _context = new Dictionary<string, IBindable>();
        }

        private static BindableList<T> CreateBindableList<T>(IEnumerable<T> values, string fullPath, string subPath, bool isVisible)
        {
            if (subPath == null)
            {
                // LastIndexOf returns -1 when there is no dot, so "order.items" yields "items"
                // while "items" alone yields the whole string.
                var index = fullPath.LastIndexOf(".") + 1;
                subPath = fullPath.Substring(index);
            }
            return new BindableList<T>(values, fullPath, null, subPath, isVisible);
        }

        private static BindableObject<T> CreateBindableObject<T>(T value, string fullPath, string subPath, bool isVisible)
        {
            if (subPath == null)
            {
                var index = fullPath.LastIndexOf(".") + 1;
                subPath = fullPath.Substring(index);
            }
            return new BindableObject<T>(value, fullPath, null, subPath, isVisible);
        }

        private static T ConvertRawValues<T>(string rawValue)
        {
            // Settings are rebuilt on each call, so each deserialization gets fresh converter
            // instances.
            JsonSerializerSettings settings = getSettings();
            return JsonConvert.DeserializeObject<T>(rawValue, settings);
        }

        private static JsonSerializerSettings getSettings()
        {
            var dateConverter = new CustomUniversalDateTimeConverter
            {
                Formats = new List<string>
                {
                    "dd/MM/yyyy",
                    "M/d/yyyy",
                    "dd.MM.yyyy",
                    "yyyy-MM-dd HH:mm:ss",
                    "ddd dd MMM yyyy h:mm tt zzz",
                    "MMM ddd d HH:mm yyyy",
                    "M d h:mm yy",
                    "d",
                    "D",
                    "f",
                    "F",
                    "g",
                    "G",
                    "m",
                    "o",
                    "R",
                    "s",
                    "t",
                    "T",
                    "u",
                    "U",
                    "y",
                    "h:mm:ss.ff t", 
                    "d MMM yyyy",
                    "HH:mm:ss.f",
                    "dd MMM HH:mm:ss",
                    "HH:mm:ss.ffffzzz"
                }
            };
            // Nulls in the JSON leave members at their defaults, and properties with no matching
            // member are skipped instead of throwing.
            var setting = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore};
            // The custom date converter gets the format list above, and NotNullableConverter
            // instances are registered for seven value types.
            setting.Converters.Add(dateConverter);
            setting.Converters.Add(new NotNullableConverter<long>());
            setting.Converters.Add(new NotNullableConverter<double>());
            setting.Converters.Add(new NotNullableConverter<bool>());
            setting.Converters.Add(new NotNullableConverter<DateTime>());
            setting.Converters.Add(new NotNullableConverter<int>());
            setting.Converters.Add(new NotNullableConverter<decimal>());
            setting.Converters.Add(new NotNullableConverter<float>());
            return setting;
        }

        private static List<T> ConvertRawValuesToList<T>(string rawValue)
        {
            JsonSerializerSettings settings = getSettings();
            return JsonConvert.DeserializeObject<List<T>>(rawValue, settings);
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            // The dynamic runtime calls this on a cast of a dynamic value; a false return makes
            // that cast throw RuntimeBinderException.
            return ConvertJsonToObject(binder.Type, out result);
        }

        public bool ConvertJsonToObject(Type targetType, out object result)
        {
            try
            {
                // A value parsed by an earlier conversion may be of another type, so it is not reused.
                _parsedResult = null;
                // Interface types such as IEnumerable<Order> match because the type itself is
                // generic, while List<T> and HashSet<T> do not, since their class chain holds no
                // listed definition, so they reach the plain deserialization branch.
                if (IsSameAsGenericTypes(targetType, typeof (BindableList<>), typeof (IEnumerable<>),
                    typeof (ICollection<>), typeof (IReadOnlyCollection<>),
                    typeof (IReadOnlyList<>), typeof (IList<>), typeof (ISet<>)))
                {
                    result = convertToBindableList(targetType);
                }
                else if (IsSameAsGenericType(typeof (BindableObject<>), targetType))
                {
                    result = convertToBindableObject(targetType, true);
                }
                else
                {
                    JsonSerializerSettings settings = getSettings();
                    // A JSON "null" gives a null result here, which then goes to the wrapping
                    // branch below.
                    result = JsonConvert.DeserializeObject(_rawValue, targetType, settings);
                }

                _parsedResult = result;
                // Bindables are stored under their Name unless IsModel is set; a BindingContext
                // passed as context further lower-cases that key and strips "model.".
                if (result is IBindable bindable)
                {
                    if (IsModel)
                    {   
                        // A later conversion replaces the entry registered by an earlier one.
                        _context["model"] = bindable;
                    }
                    else
                        _context[bindable.Name] = bindable;

                }
                else
                {
                    IBindable returnValue;
                    // The plain List or HashSet already in _parsedResult is wrapped as the
                    // IEnumerable<T> that CreateBindableList takes, so the caller gets the plain
                    // collection while the context gets a BindableList over the same instance.
                    if (IsSameAsGenericTypes(targetType, typeof (List<>), typeof (HashSet<>)))
                    {
                        returnValue = convertToBindableList(targetType) as IBindable;
                    }
                    else
                    {
                        // For a plain type such as Order, the whole target type becomes the
                        // wrapped type, and the object already parsed is reused.
                        returnValue = convertToBindableObject(targetType, false) as IBindable;
                    }
                    if (IsModel)
                    {
                        _context["model"] = returnValue;
                    }
                    else
                        _context[returnValue.Name] = returnValue;
                }

                return true;

            }
            catch
            {
                // Any exception, including JsonException from deserialization and
                // TargetInvocationException wrapping errors from the reflected calls, is swallowed
                // and reported as a failed conversion.
                result = null;
                return false;
            }
        }

        private object convertToBindableObject(Type targetType, bool isBindable)
        {
            Type argumentType;
            if (isBindable && targetType.IsGenericType)
            {
                var typeArguments = targetType.GetGenericArguments();
                // For BindableObject<Order> the wrapped type is Order; a target with zero or
                // several type arguments is wrapped whole.
                argumentType = typeArguments.Length == 1 ? typeArguments[0] : targetType;
            }
            else
            {
                argumentType = targetType;
            }
           
            var createBindable = _cachedMethodsForBindableObjects.GetOrAdd(argumentType, f =>
            {
                // The method is found by its name string, so renaming CreateBindableObject or
                // ConvertRawValues makes GetMethod return null and every conversion through here
                // fail.
                return typeof(DynamicJsonObject).GetMethod("CreateBindableObject", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(f);
            });

            var convertRawValue = _cachedMethodsForRawValues.GetOrAdd(argumentType, f =>
            {
                return typeof(DynamicJsonObject).GetMethod("ConvertRawValues", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(f);
            });

            // Coming from the BindableObject branch, _parsedResult is still null after the reset,
            // so the raw text is deserialized as argumentType.
            var obj = _parsedResult != null ? _parsedResult : convertRawValue.Invoke(null, new object[] { _rawValue });
            return createBindable.Invoke(null, new object[] { obj, _fullPath, _subPath, isVisible });
        }


        private object convertToBindableList(Type targetType)
        {
            var typeArguments = targetType.GetGenericArguments();
            // For BindableList<Order> or IEnumerable<Order> the element type is Order, and
            // ConvertRawValuesToList then reads the text as List<Order>.
            var argumentType = typeArguments.Length == 1 ? typeArguments[0] : targetType;

            var createBindable = _cachedMethodsForBindableLists.GetOrAdd(argumentType, f =>
            {
                return typeof(DynamicJsonObject).GetMethod("CreateBindableList", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(f);
            });

            var convertRawValue = _cachedMethodsForRawLists.GetOrAdd(argumentType, f =>
            {
                return typeof(DynamicJsonObject).GetMethod("ConvertRawValuesToList", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(f);
            });

            // A JSON "null" deserializes to a null list, which is passed on to CreateBindableList
            // as it is.
            var obj = _parsedResult != null ? _parsedResult : convertRawValue.Invoke(null, new object[] { _rawValue });
            return createBindable.Invoke(null, new object[] { obj, _fullPath, _subPath, isVisible });
        }

    }
}
