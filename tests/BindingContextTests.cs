/*
 * Checks that BindingContext finds keys regardless of case and of a leading "Model." prefix. It
 * also checks that Push hides all earlier entries until Pop restores them and drops whatever was
 * added in between.
 */
using Forms.FormBinders;
using Xunit;

namespace Forms.Tests
{
    public class BindingContextTests
    {
        [Fact]
        public void Scopes_hide_outer_bindings_until_popped_and_lookups_ignore_case_and_model_prefix()
        {
            var context = new BindingContext();
            var name = new BindableObject<string>("Ada", "CustomerName");
            name.IsVisible = true;
            context.Add("CustomerName", name);
            context.Add("Model.Address", new BindableObject<Address>(null, "Address"));

            Assert.True(context.ContainsKey("Model.customername"));
            Assert.Same(name, context["MODEL.CustomerName"]);
            Assert.True(context.ContainsKey("Model.Address"));

            context.Push();
            Assert.False(context.ContainsKey("CustomerName"));
            // Entries can be added through the indexer as well as through Add, with the same
            // prefix and case handling.
            context["Model.Note"] = new BindableObject<string>("hi", "Note");
            Assert.True(context.ContainsKey("note"));
            IBindable note;
            Assert.True(context.TryGetValue("Model.Note", out note));

            context.Pop();
            Assert.Same(name, context["customerName"]);
            Assert.False(context.ContainsKey("Note"));
        }
    }
}
