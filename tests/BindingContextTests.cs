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
            context.Add("CustomerName", name);

            Assert.True(context.ContainsKey("Model.customername"));
            Assert.Same(name, context["MODEL.CustomerName"]);

            context.Push();
            Assert.False(context.ContainsKey("CustomerName"));
            context["Model.Note"] = new BindableObject<string>("hi", "Note");
            Assert.True(context.ContainsKey("note"));

            context.Pop();
            Assert.Same(name, context["customerName"]);
            Assert.False(context.ContainsKey("Note"));
        }
    }
}
