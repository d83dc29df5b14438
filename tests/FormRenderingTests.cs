/*
 * Checks the HTML and script a form writes. The start tag is written at construction, with the
 * html attributes first and the form's own action, method, enctype and class after. On disposal it
 * writes the hidden div, the end tag and a script of named variables. Cases cover object and list
 * forms, JSON and async submission, attribute precedence, and how enums and dates are serialized.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Forms.FormBinders;
using Xunit;

namespace Forms.Tests
{
    public class FormRenderingTests
    {
        private static string[] variableNames(StringWriter writer)
        {
            // Lists the script variable names in the order written, matching JavaScriptBuilder's
            // "var name = " output.
            return Regex.Matches(writer.ToString(), @"var (\w+) = ").Cast<Match>().Select(q => q.Groups[1].Value).ToArray();
        }

        [Fact]
        public void Object_form_writes_start_tag_end_tag_and_script()
        {
            var writer = new StringWriter();
            var order = Order.Sample();
            using (var form = new FormBinderFactoryForObject<Order, StringWriter>("Order.Edit", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                order, new Hashtable(), "/orders/save", encType: EncType.Multipart, htmlAttributes: new { data_role = "editor", title = "a \"b\"" }))
            {
                // Underscores in attribute names become hyphens and values are HTML-encoded. The
                // class comes from the form name, lowercased with the dot turned into a hyphen:
                // "Order.Edit" gives "js-order-edit-form".
                Assert.Equal("<form data-role=\"editor\" title=\"a &quot;b&quot;\" action=\"/orders/save\" method=\"post\" enctype=\"multipart/form-data\" class=\"js-order-edit-form\">", writer.ToString());
                form.BindableRoot.GetBindableFor(x => x.CustomerName, new { required = true });
            }

            var html = writer.ToString();
            Assert.Contains("<div class=\"js-hidden-form\"></div></form><script type=\"text/javascript\">", html);
            Assert.EndsWith("</script>", html);
            // The default form writes exactly these ten variables in this order; serializeToJson
            // is not among them.
            Assert.Equal(new[] { "containerSelector", "viewBindings", "expectedControl", "expectedModel", "visibleElements", "formSelector",
                "isAsync", "hiddenFormTargetSelector", "modelBag", "preservedPathsToSubmit" }, variableNames(writer));
            Assert.Equal("body", (string)View.Variable(writer, "containerSelector"));
            Assert.True((bool)View.Mapping(writer, "CustomerName")["Data"]["required"]);
            // The expected controller is the lowercased form name followed by "controller".
            Assert.Equal("order.editcontroller", (string)View.Variable(writer, "expectedControl"));
            Assert.Equal(".js-order-edit-form", (string)View.Variable(writer, "formSelector"));
            Assert.Equal(".js-hidden-form", (string)View.Variable(writer, "hiddenFormTargetSelector"));
            Assert.Equal("Ada", (string)View.Variable(writer, "modelBag")["CustomerName"]);
        }

        [Fact]
        public void List_form_binds_its_items_under_the_list_root()
        {
            var writer = new StringWriter();
            var lines = Order.Sample().Lines.ToList();
            using (var form = new FormBinderFactoryForList<List<OrderLine>, OrderLine, StringWriter>("Lines", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                lines, new Hashtable(), "/lines/save"))
            {
                Assert.Equal(3, form.BindableRoot.Count);
                // Item paths start from the root "#"; index 1 is the second line, whose price is
                // read back as 7 from the modelBag array.
                Assert.Equal("#.1.Price", form.BindableRoot.GetChangeEventFor(x => x.Price, 1, new { min = 0 }));
            }

            // With no enctype given, the start tag has no enctype attribute.
            Assert.StartsWith("<form action=\"/lines/save\" method=\"post\" class=\"js-lines-form\"><div class=\"js-hidden-form\"></div></form><script", writer.ToString());
            Assert.Equal(0, (int)View.Mapping(writer, "#.1.Price")["Data"]["min"]);
            Assert.Equal(7m, (decimal)View.Variable(writer, "modelBag")[1]["Price"]);
        }

        [Fact]
        public void Json_encoding_makes_the_form_async_without_a_hidden_div()
        {
            var writer = new StringWriter();
            using (new FormBinderFactoryForObject<Order, StringWriter>("Order", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                Order.Sample(), new Hashtable(), "/orders/save", encType: EncType.Json))
            {
            }

            Assert.Contains("enctype=\"application/json\"", writer.ToString());
            Assert.Contains("></form><script", writer.ToString());
            Assert.DoesNotContain("js-hidden-form", writer.ToString());
            // The JSON enctype alone makes the form async and adds serializeToJson, which the
            // default form does not write.
            Assert.True((bool)View.Variable(writer, "isAsync"));
            Assert.True((bool)View.Variable(writer, "serializeToJson"));
        }

        [Fact]
        public void Async_form_keeps_its_hidden_div_and_does_not_serialize_to_json()
        {
            var writer = new StringWriter();
            using (new FormBinderFactoryForObject<Order, StringWriter>("Order", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                Order.Sample(), new Hashtable(), "/orders/save", HttpVerb.Get, async: true))
            {
            }

            Assert.Contains("method=\"get\"", writer.ToString());
            // An async form without JSON keeps the hidden div's selector and writes
            // serializeToJson as false.
            Assert.Equal(".js-hidden-form", (string)View.Variable(writer, "hiddenFormTargetSelector"));
            Assert.False((bool)View.Variable(writer, "serializeToJson"));
        }

        [Fact]
        public void Action_in_html_attributes_wins_over_the_route_but_method_does_not()
        {
            var writer = new StringWriter();
            using (new FormBinderFactoryForObject<Order, StringWriter>("Order", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                Order.Sample(), new Hashtable(), "/orders/save", htmlAttributes: new { action = "/elsewhere", method = "get", @class = "wide" }))
            {
            }

            // The html attributes are merged first, so the route's non-replacing action leaves
            // "/elsewhere" in place. The method still comes out as post, and the form class is
            // appended after "wide".
            Assert.StartsWith("<form action=\"/elsewhere\" method=\"post\" class=\"wide js-order-form\">", writer.ToString());
        }

        [Fact]
        public void Script_writes_enums_as_names_and_dates_in_the_pretty_format_when_asked()
        {
            var plain = new StringWriter();
            using (View.OpenForm(plain))
            {
            }
            var pretty = new StringWriter();
            using (var form = View.OpenForm(pretty))
            {
                form.EnumAsString = true;
                form.PrettyDateTimeFormat = "dd.MM.yyyy";
            }

            // Without EnumAsString, the status is written as its numeric value, which is
            // Json.NET's default.
            Assert.Equal(0, (int)View.Variable(plain, "modelBag")["Status"]);
            Assert.Equal("Open", (string)View.Variable(pretty, "modelBag")["Status"]);
            // The pretty format becomes the serializer's date format string for every date in the
            // script.
            Assert.Equal("25.12.2026", (string)View.Variable(pretty, "modelBag")["Placed"]);
        }
    }
}
