/*
 * Form binder for a single object model, where the model and its unwrapped form are the same type
 * and the binding root is a BindableObject over it.
 */
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Routing;

namespace Forms.FormBinders
{
    public class FormBinderFactoryForObject<TModel, THtmlRenderer> : BaseFormBinderFactory<TModel, TModel, BindableObject<TModel>, THtmlRenderer>
    {
        private readonly BindableObject<TModel> _bindableRoot;
        
        public FormBinderFactoryForObject(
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
            : base(formUniqueId, renderer, model, context, route, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement)
        {
            // As in the list factory, a root store at "#" is registered in the shared Mappings
            // that Dispose walks, and the root bindable is built on that store.
            var rootMappingStore = new MappingStore("#", Mappings);
            Mappings.Add(rootMappingStore.MasterPath, rootMappingStore);
            _bindableRoot = new BindableObject<TModel>(Model, "#", rootMappingStore, "#", false);
        }

        public override BindableObject<TModel> BindableRoot
        {
            get { return _bindableRoot; }
        }
    }
}
