/*
 * Form binder for a sequence model: rendering goes through the base factory, and the binding root
 * is a BindableList over the model's elements.
 */
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Routing;

namespace Forms.FormBinders
{
    public class FormBinderFactoryForList<TModel, TUnwrappedModel, THtmlRenderer> : BaseFormBinderFactory<TModel, TUnwrappedModel, BindableList<TUnwrappedModel>, THtmlRenderer>
        where TModel : IEnumerable<TUnwrappedModel>
    {
        private readonly BindableList<TUnwrappedModel> _bindableRoot;

        public FormBinderFactoryForList(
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
            // The base constructor has already written the opening tag by this point. The root
            // store is keyed "#", which normalization leaves unchanged, and it is registered in
            // the shared Mappings so that Dispose collects its mappings.
            var rootMappingStore = new MappingStore("#", Mappings);
            Mappings.Add(rootMappingStore.MasterPath, rootMappingStore);
            _bindableRoot = new BindableList<TUnwrappedModel>(Model, "#", rootMappingStore, "#", false);
        }

        public override BindableList<TUnwrappedModel> BindableRoot
        {
            get { return _bindableRoot; }
        }
    }
}
