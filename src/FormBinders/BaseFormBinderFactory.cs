/*
 * Renders an HTML form and, when disposed, the client-side binding script for it. The constructor
 * writes the opening tag through the renderer straight away, so anything rendered before Dispose
 * (typically inside a using block) ends up inside the form. Between the two, callers configure the
 * binder: mapping stores collect in Mappings, projections reshape the model bag, and the ignore
 * and submit-only calls narrow what is posted. Dispose closes the tag and merges every store's
 * mappings. It rebases ignored and visibility paths when a single property is submitted, then
 * writes everything as JavaScript variables after the form.
 */
using System;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Web.Mvc;
using System.Reflection;
using System.Web.Routing;
using System.ComponentModel;
using System.Linq;

using Forms.ClientOptions;
using Newtonsoft.Json;
using Forms.Reflection;
using Humanizer;


namespace Forms.FormBinders
{
    /// <summary>
    /// TRootBindable wraps the unwrapped model; each subclass supplies it through BindableRoot and
    /// registers a root mapping store keyed "#" in Mappings.
    /// </summary>
    public abstract class BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, THtmlRenderer> :IDisposable
            where TRootBindable : IBindable<TUnwrappedModel>
    {
        private readonly TModel _model;
        private readonly string _formUniqueId;
        private readonly TagBuilder _tagBuilder;
        private readonly HtmlRenderer<THtmlRenderer> _htmlRenderer;
        private readonly IDictionary _context;
        private readonly string _hiddenFormTargetClass;
        private readonly bool _async;

        /// <summary>
        /// Path of the single property to submit, set by SubmitOnly; null means the whole model is
        /// submitted. When it is set, configureMappings rebases ignored and visibility paths onto
        /// it.
        /// </summary>
        private string propertyToSubmit;


        /// <summary>
        /// CSS selector of where to look for [Html.Form] tags, best to narrow down
        /// selector to avoid locating false positives and improve performace
        /// </summary>
        private readonly string _controllerContainerSelector;



        protected BaseFormBinderFactory(
            string formUniqueId,
            HtmlRenderer<THtmlRenderer> renderer,
            TModel model,
            IDictionary context,
            string route,
            HttpVerb method = HttpVerb.Post,
            EncType? encType = null,
            bool async = false,
            object htmlAttributes = null,
            string hiddenFormTargetClass = "js-hidden-form",
            string controllerContainerSelector = "body",
            string tagElement = "form")
        {
            _formUniqueId = formUniqueId;
            _htmlRenderer = renderer;
            _hiddenFormTargetClass = hiddenFormTargetClass;


            // A null selector falls back to the form's own class, which is derived from
            // _formUniqueId, so that field must already be assigned; "Orders.Edit" gives
            // ".js-orders-edit-form".
            _controllerContainerSelector = controllerContainerSelector == null 
                ? "." + _formCssClass 
                : controllerContainerSelector;
            _context = context;
            _model = model;

            _tagBuilder = new TagBuilder(tagElement);
            // Caller attributes are merged first, and MergeAttribute without replaceExisting keeps
            // an existing value, so an "action" passed in htmlAttributes wins over route. "method"
            // is always overwritten with the lower-cased verb, for example "post".
            if (htmlAttributes != null)
                _tagBuilder.MergeAttributes(AnonymousObjectToHtmlAttributes(htmlAttributes));

            _tagBuilder.MergeAttribute("action", route);
            _tagBuilder.MergeAttribute("method", method.ToString().ToLower(), replaceExisting: true);

            _async = async;

            if (encType != null)
            {
                // JSON encoding forces an async submit and drops the hidden target, so Dispose
                // writes no hidden div and the script gets serializeToJson set to true.
                if (encType == EncType.Json)
                {
                    _async = true;
                    _hiddenFormTargetClass = null;
                }
                
                _tagBuilder.MergeAttribute("enctype", encType.Humanize());
            }

            _tagBuilder.AddCssClass(_formCssClass);

            // Only the start tag goes out now; the matching end tag is written in Dispose.
            var openTag = _tagBuilder.ToString(TagRenderMode.StartTag);
            _htmlRenderer.Write(openTag);
            // Under the IDictionary contract, Add throws if the context already holds an entry
            // under this key.
            _context.Add("_bindablePathDictionary", new BindingContext());
        }


        /// <summary>
        /// JavaScriptBuilder reads this and PrettyDateTimeFormat when Dispose runs, so both must be
        /// set before disposing.
        /// </summary>
        public bool EnumAsString
        {
            get;
            set;
        }

        public string PrettyDateTimeFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Copy pasted from the MVC source - to create html attributes from anonymous objects
        /// </summary>
        private static RouteValueDictionary AnonymousObjectToHtmlAttributes(object htmlAttributes)
        {
            RouteValueDictionary result = new RouteValueDictionary();
            if (htmlAttributes != null)
            {
                // Each property of the anonymous object becomes an attribute, with underscores
                // turned into hyphens, so data_id renders as data-id.
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(htmlAttributes))
                    result.Add(descriptor.Name.Replace('_', '-'), descriptor.GetValue(htmlAttributes));
            }
            return result;
        }



        public TModel Model
        {
            get { return _model; }
        }

        public THtmlRenderer Html
        {
            get { return _htmlRenderer.Renderer; }
        }

        /// <summary>
        /// Shared registry of mapping stores keyed by master path; stores can add to it through
        /// their own dictionary members, and Dispose visits every entry.
        /// </summary>
        public IDictionary<string, IMappingStore> Mappings { get { return _mappings; } }







        /// <summary>
        /// Projections queue up and are all consumed in Dispose; once any is queued, the serialized
        /// model bag is the result of folding them together instead of Model.
        /// </summary>
        public void ProjectUsing(Func<TModel, object> projection)
        {
            _projections.Enqueue(projection);
        }

        /// <summary>
        /// Records the property's full path as ignored. With ignoreAllProperties it also adds one
        /// level of child paths, so "Address" adds "Address.City" and "Address.Zip". Ignored paths
        /// are later forced visible in configureMappings.
        /// </summary>
        public void IgnoreFromSubmit<TProperty>(Expression<Func<TModel, TProperty>> expression, bool ignoreAllProperties = false)
        {
            string propName = ReflectionUtils.GetFullPropertyName(expression);
            ignoredProperties.Add(propName);
            if (ignoreAllProperties)
                foreach (var iprop in typeof(TProperty).GetProperties())
                    ignoredProperties.Add(string.Format("{0}.{1}", propName, iprop.Name));
        }

        /// <summary>
        /// Collection variant: child paths use "*" where an index would be, as in "Lines.*.Price",
        /// which matches the form MappingStore normalizes index segments to.
        /// </summary>
        public void IgnoreFromSubmit<TProperty>(Expression<Func<TModel, IEnumerable<TProperty>>> expression, bool ignoreAllProperties = false)
        {
            string propName = ReflectionUtils.GetGenericFullPropertyName(expression);
            ignoredProperties.Add(propName);
            if (ignoreAllProperties)
                foreach (var iprop in typeof(TProperty).GetProperties())
                    ignoredProperties.Add(string.Format("{0}.*.{1}", propName, iprop.Name));
        }


        public void IgnoreFromSubmit<TProperty>(Expression<Func<TModel, ICollection<TProperty>>> expression, bool ignoreAllProperties = false)
        {
            string propName = ReflectionUtils.GetGenericFullPropertyName(expression);
            ignoredProperties.Add(propName);
            if (ignoreAllProperties)
                foreach (var iprop in typeof(TProperty).GetProperties())
                    ignoredProperties.Add(string.Format("{0}.*.{1}", propName, iprop.Name));
        }

        /// <summary>
        /// The last call wins; it throws once SubmitOnlyWhilePreservingPaths has recorded a path,
        /// because the two modes exclude each other.
        /// </summary>
        public void SubmitOnly<TProperty>(Expression<Func<TModel, TProperty>> expression)
        {
            if (preservedPathsToSubmit.Count != 0)
                throw new Exception("blah");
            propertyToSubmit = ReflectionUtils.GetFullPropertyName(expression);
        }

        public void SubmitOnlyWhilePreservingPaths<TProperty>(Expression<Func<TModel, TProperty>> expression)
        {
            // Heres a bit of tricky logic. If a developer calls Submit only while preserving paths
            // then he shoudn't also be able to call Submit Only - otherwise you get inconsistent state (since logic and differ in the 2 cases)
            if (propertyToSubmit != null)
                throw new Exception("blah");

            // Paths accumulate in a set, so repeats collapse, and the set is serialized as
            // preservedPathsToSubmit even when it is empty.
            preservedPathsToSubmit.Add(ReflectionUtils.GetFullPropertyName(expression));
        }

        private HashSet<string> preservedPathsToSubmit = new HashSet<string>();



        /// <summary>
        /// Order matters: the hidden target div is written before the closing tag so it sits inside
        /// the form, and the script comes after the form. configureMappings runs as the argument,
        /// before flushBindings, because it rewrites the ignored and visibility data that
        /// flushBindings serializes.
        /// </summary>
        public void Dispose()
        {
            if (_hiddenFormTargetClass != null)
            {
                var htmlContainerDiv = new TagBuilder("div");
                htmlContainerDiv.AddCssClass(_hiddenFormTargetClass);
                _htmlRenderer.Write(htmlContainerDiv.ToString());
            }

            var closeTag = _tagBuilder.ToString(TagRenderMode.EndTag);
            _htmlRenderer.Write(closeTag);
            flushBindings(configureMappings());
        }


        /// <summary>
        /// Visibility per master path is an OR across stores. Once true it stays true, so false
        /// then true gives true, and true then false stays true.
        /// </summary>
        private  void recordElementVisibility(IMappingStore store)
        {
            if (_visibleElements.ContainsKey(store.MasterPath))
            {
                if (!_visibleElements[store.MasterPath])
                    _visibleElements[store.MasterPath] = store.IsVisible;
            }
            else
                _visibleElements.Add(store.MasterPath, store.IsVisible);
        }

        private void flushBindings(IEnumerable<Mapping> allMappings)
        {
            var jsBuilder = new JavaScriptBuilder(EnumAsString, PrettyDateTimeFormat);

            jsBuilder.SerializeAsVariable(_controllerContainerSelector, "containerSelector");
            jsBuilder.SerializeAsVariable(allMappings, "viewBindings");
            jsBuilder.SerializeAsVariable(_expectedClientControllerName, "expectedControl");
            jsBuilder.SerializeAsVariable(_expectedClientModelName, "expectedModel");
            jsBuilder.SerializeAsVariable(_visibleElements, "visibleElements");
            jsBuilder.SerializeAsVariable("." + _formCssClass, "formSelector");
            jsBuilder.SerializeAsVariable(_async, "isAsync");
            // The hidden target selector is emitted only when a class remains. serializeToJson is
            // emitted only for async forms and is true exactly when there is no hidden target.
            if (_hiddenFormTargetClass != null)
                jsBuilder.SerializeAsVariable("." + _hiddenFormTargetClass, "hiddenFormTargetSelector");
            if (_async) jsBuilder.SerializeAsVariable(_hiddenFormTargetClass == null, "serializeToJson");


            // projection() empties the queue, and Dequeue on an empty queue throws, so the
            // hasProjection check must come first.
            if (hasProjection)
                jsBuilder.SerializeAsVariable(projection(Model), "modelBag");
            else
                jsBuilder.SerializeAsVariable(Model, "modelBag");

            if (propertyToSubmit != null)
                jsBuilder.SerializeAsVariable(propertyToSubmit, "propertyToSubmit");

            jsBuilder.SerializeAsVariable(preservedPathsToSubmit, "preservedPathsToSubmit");

            _htmlRenderer.Write(jsBuilder.Render());

        }


        /// <summary>
        /// Every store first runs its configurators and adds its mappings to one shared set, then
        /// records its visibility.
        /// </summary>
        private IEnumerable<Mapping> configureMappings()
        {
            var hashSet = new HashSet<Mapping>();
            foreach (var kvp in _mappings)
            {
                kvp.Value.RegisterMapping(hashSet);
                recordElementVisibility(kvp.Value);
            }

            // When a single property is submitted, paths are rebased relative to it. For
            // "Address", ignored "Address.Zip" becomes "Zip" and "Name" is dropped. Visible
            // "Address.City" becomes "City", while "Address" itself keeps its key, since only
            // longer keys are cut.
            if (propertyToSubmit != null)
            {
                var newIgnores = from prop in ignoredProperties
                                 where prop.StartsWith(propertyToSubmit + ".")
                                 select prop.Remove(0, propertyToSubmit.Length + 1);

                ignoredProperties = new HashSet<string>(newIgnores);

                var visib = _visibleElements.Where(q => q.Key == propertyToSubmit || q.Key.StartsWith(propertyToSubmit + ".")).ToList();
                _visibleElements = new Dictionary<string, bool>();
                foreach (var ie in visib)
                {
                    if (ie.Key.Length > propertyToSubmit.Length)
                        _visibleElements.Add(ie.Key.Remove(0, propertyToSubmit.Length + 1), ie.Value);
                    else
                        _visibleElements.Add(ie.Key, ie.Value);

                }
                
            }


            // Each remaining ignored path is marked visible, and is added if it is absent.
            foreach (var ignore in ignoredProperties)
            {
                if (_visibleElements.ContainsKey(ignore))
                    _visibleElements[ignore] = true;
                else _visibleElements.Add(ignore, true);
            }


            

            return hashSet;
        }

        /// <summary>
        /// Keys are master paths; both subclass constructors add their root store under "#".
        /// </summary>
        private IDictionary<string, IMappingStore> _mappings = new Dictionary<string, IMappingStore>();
        private Queue<Func<TModel, object>> _projections = new Queue<Func<TModel, object>>();

        private HashSet<string> ignoredProperties = new HashSet<string>();

        Dictionary<string, bool> _visibleElements = new Dictionary<string, bool>();


        /// <summary>
        /// For example, formUniqueId "Orders.Edit" gives "orders.editcontroller"; unlike the CSS
        /// class, dots are kept here.
        /// </summary>
        private string _expectedClientControllerName
        {
            get { return string.Format("{0}controller", _formUniqueId.ToLower()); }
        }

        private string _expectedClientModelName
        {
            get { return string.Format("{0}model", _formUniqueId.ToLower()); }
        }


        private string _formCssClass
        {
            get { return string.Format("js-{0}-form", _formUniqueId.Replace('.', '-').ToLower()); }
        }



        private static String FirstLetterToUpper(String str)
        {
            if (str == null) return null;
            if (str.Length > 1)
                return Char.ToUpper(str[0]) + str.Substring(1);
            else
                return str.ToUpper();
        }




        /// <summary>
        /// Starts from the first queued projection and folds each later one into the result with
        /// ReflectionUtils.MergeTypes, in queue order, leaving the queue empty.
        /// </summary>
        private object projection(TModel model)
        {
            dynamic result = _projections.Dequeue()(model);

            while (_projections.Count > 0)
                result = ReflectionUtils.MergeTypes(_projections.Dequeue()(model), result);

            return result;
        }

        private static object Merge(object item1, object item2)
        {
            IDictionary<string, object> result = new ExpandoObject();
            foreach (var p in item1.GetType().GetProperties())
            {
                if (p.CanRead)
                    result[p.Name] = p.GetValue(item1);
            }

            foreach (var p in item2.GetType().GetProperties())
            {
                if (p.CanRead)
                    result[p.Name] = p.GetValue(item2);
            }

            return result;
        }


        private bool hasProjection
        {
            get { return _projections.Count > 0; }
        }


        public abstract TRootBindable BindableRoot { get; }

        
    }
}
