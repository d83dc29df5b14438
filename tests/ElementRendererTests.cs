/*
 * Builds an ElementRenderer on an open form and binds three values to one element: a root
 * expression, a closure over Model found in the binding context, and one whose path has an entry
 * in the unused bin. It checks that the values come from those three sources and that options set
 * on the element reach every binding's mapping. It also checks that each binding lists all three
 * as related paths.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forms.FormBinders;
using Xunit;

namespace Forms.Tests
{
    public class ElementRendererTests
    {
        /// <summary>
        /// Plays the view's Model property.
        /// </summary>
        private Order Model { get; } = Order.Sample();

        [Fact]
        public void Element_binds_from_the_root_the_binding_context_and_the_unused_bin()
        {
            var context = new Hashtable();
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer, Model, context))
            {
                var bindingContext = (BindingContext)context["_bindablePathDictionary"];
                // The note's expected value is whatever the binding context gives for "Note", read
                // through the dynamic conversion to string.
                string note = (dynamic)new DynamicJsonObject("Note", "\"ring twice\"", "Note", bindingContext);
                var unusedBin = new Dictionary<string, DynamicJsonObject> { { "Address.City", new DynamicJsonObject("Address.City", "\"Lyon\"", "City") } };
                var element = new ElementRenderer<Order, Order, StringWriter>(writer, form.Mappings, bindingContext, unusedBin, form.BindableRoot, null);
                Assert.False(element.HasModel);

                element.ThenBind(x => x.CustomerName)
                    .ThenBind(() => Model.Note)
                    .ThenBind(() => Model.Address.City)
                    .ConfigureWith(new { required = true })
                    .Configure(e => e.ConfigureWith(new { max = 10 }));

                Assert.Equal(3, element.Count);
                // The last bound value is the model binding, and it is named "model" in the
                // related paths.
                Assert.Same(element[2], element.ModelBindable);
                Assert.Equal("Ada", element.GetBindable(x => x.CustomerName).Value);
                Assert.Same(element[0], element.GetBindable(x => x.CustomerName));
                Assert.Equal(note, ((BindableObject<string>)element[1]).Value);
                // The unused bin's "Lyon" is the value bound for the city path.
                Assert.Equal("Lyon", ((BindableObject<string>)element[2]).Value);
                Assert.All(element, q => Assert.Equal(new[] { "CustomerName:CustomerName", "Note:Note", "model:Address.City" },
                    q.RelatedPaths.Select(p => $"{p.Name}:{p.Property}").OrderBy(p => p, System.StringComparer.Ordinal)));
            }

            var mapping = View.Mapping(writer, "CustomerName");
            Assert.True((bool)mapping["Data"]["required"]);
            Assert.Equal(10, (int)mapping["Data"]["max"]);
            // There is one param per related path.
            Assert.Equal(3, mapping["Params"].Count());
        }
    }
}
