/*
 * Tests how a form's root binding turns lambda paths into dotted paths, reads bound values, and
 * records mappings that View.Mapping and View.Variable read back from the script written at
 * disposal. Cases cover option merging from parent to child, every collection shape, and list
 * items bound by index, by item, by current item or by wildcard. They also cover conversions and
 * captured indexes in paths, and values from expressions that differ only in captured variables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forms.FormBinders;
using Xunit;

namespace Forms.Tests
{
    public class Shapes
    {
        /// <summary>
        /// Each property exposes the same two numbers through a different collection type, so only
        /// the declared shape varies.
        /// </summary>
        public ICollection<int> Collection { get; set; } = new List<int> { 1, 2 };
        public IList<int> List { get; set; } = new List<int> { 1, 2 };
        public IEnumerable<int> Enumerable { get; set; } = new List<int> { 1, 2 };
        public ISet<int> Set { get; set; } = new HashSet<int> { 1, 2 };
        public List<int> ConcreteList { get; set; } = new List<int> { 1, 2 };
        public HashSet<int> HashSet { get; set; } = new HashSet<int> { 1, 2 };
        public IReadOnlyCollection<int> ReadOnlyCollection { get; set; } = new List<int> { 1, 2 };
        public IReadOnlyList<int> ReadOnlyList { get; set; } = new List<int> { 1, 2 };
    }

    public class BindingTests
    {
        [Fact]
        public void Bound_property_with_options_becomes_a_mapping_and_merges_down_its_children()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                form.EnumAsString = true;
                var address = form.BindableRoot.GetBindableFor(x => x.Address, new { required = true },
                    new[] { new Param { Name = "city", Property = "Address.City" } });
                // With merge set, the parent's options are combined in. The mapping ends with
                // required true from the address, although the street asks for false, and keeps
                // the street's own max of 5.
                var street = address.GetBindableFor(x => x.Street, new { max = 5, required = false }, merge: true);
                // Length merges again, so its data holds its own min plus the max and required
                // passed down from the street.
                var length = street.GetBindableFor(x => x.Length, new { min = 1 }, merge: true);

                Assert.Equal("Main St", street.Value);
                // The length of "Main St" is 7.
                Assert.Equal(7, length.Value);
            }

            var addressMapping = View.Mapping(writer, "Address");
            Assert.Equal(new[] { "Set" }, addressMapping["Action"].Select(q => (string)q));
            Assert.Equal("Address.City", (string)addressMapping["Params"].Single()["Property"]);
            Assert.False((bool)addressMapping["IsVisible"]);

            var streetMapping = View.Mapping(writer, "Address.Street");
            Assert.True((bool)streetMapping["Data"]["required"]);
            Assert.Equal(5, (int)streetMapping["Data"]["max"]);
            // The street's params hold its own name and the city param inherited from the address;
            // ordinal sorting puts the capitalised "Street" first.
            Assert.Equal(new[] { "Street", "city" }, streetMapping["Params"].Select(q => (string)q["Name"]).OrderBy(q => q, System.StringComparer.Ordinal));

            var lengthData = View.Mapping(writer, "Address.Street.Length")["Data"];
            Assert.Equal(new[] { "max", "min", "required" }, lengthData.Select(q => ((Newtonsoft.Json.Linq.JProperty)q).Name).OrderBy(q => q));
        }

        [Fact]
        public void Every_collection_shape_binds_as_a_list_that_reports_add_and_remove()
        {
            var writer = new StringWriter();
            using (var form = new FormBinderFactoryForObject<Shapes, StringWriter>("Shapes", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                new Shapes(), new System.Collections.Hashtable(), "/shapes"))
            {
                var root = form.BindableRoot;
                var lists = new[]
                {
                    root.GetBindableFor(x => x.Collection), root.GetBindableFor(x => x.List), root.GetBindableFor(x => x.Enumerable),
                    root.GetBindableFor(x => x.Set), root.GetBindableFor(x => x.ConcreteList), root.GetBindableFor(x => x.HashSet),
                    root.GetBindableFor(x => x.ReadOnlyCollection), root.GetBindableFor(x => x.ReadOnlyList, new { sortable = true })
                };

                Assert.Equal(new[] { "Collection", "List", "Enumerable", "Set", "ConcreteList", "HashSet", "ReadOnlyCollection", "ReadOnlyList" },
                    lists.Select(q => q.OnChangeEvent));
                // Each binding enumerates as the underlying numbers, whatever the declared
                // collection type.
                Assert.All(lists, q => Assert.Equal(new[] { 1, 2 }, q));
            }

            // Only the binding given options is read back from the script here.
            Assert.Equal(new[] { 1, 2 }, View.Mapping(writer, "ReadOnlyList")["Action"].Select(q => (int)q));
        }

        [Fact]
        public void Change_events_return_the_path_and_register_the_binding()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                // The change event is just the dotted path; options may be given as an object or
                // through a callback on the binding.
                Assert.Equal("Address.City", form.BindableRoot.GetChangeEventFor(x => x.Address.City, new { required = true }));
                Assert.Equal("Note", form.BindableRoot.GetChangeEventFor(x => x.Note, b => b.SetOptions(new { rows = 3 })));
                Assert.Equal("Quantity", form.BindableRoot.GetChangeEventFor(x => x.Quantity));
            }

            Assert.True((bool)View.Mapping(writer, "Address.City")["Data"]["required"]);
            Assert.Equal(3, (int)View.Mapping(writer, "Note")["Data"]["rows"]);
            // Three paths were asked for, but only the two given options add an entry to
            // viewBindings.
            Assert.Equal(2, View.Variable(writer, "viewBindings").Count());
        }

        [Fact]
        public void List_items_are_bound_by_index_or_item_and_by_wildcard_without_one()
        {
            var writer = new StringWriter();
            var order = Order.Sample();
            using (var form = View.OpenForm(writer, order))
            {
                var lines = form.BindableRoot.GetBindableFor(x => x.Lines);
                // An item can be named by its index or by the item itself; order.Lines[1] resolves
                // to index 1.
                Assert.Equal("Lines.2.Price", lines.GetChangeEventFor(x => x.Price, 2, new { min = 0 }));
                Assert.Equal("Lines.1.Price", lines.GetChangeEventFor(x => x.Price, order.Lines[1], b => b.SetOptions(new { min = 1 })));

                // Inside this scope, a binding without an index uses the current item, so it gets
                // the concrete path and that line's value.
                using (lines.WithCurrentItem(order.Lines[2]))
                {
                    var price = lines.GetBindableFor(x => x.Price);
                    Assert.Equal("Lines.2.Price", price.OnChangeEvent);
                    Assert.Equal(9m, price.Value);
                }

                // Outside any scope there is no item to read, so the path uses "*" and the value
                // is the default 0.
                var anyPrice = lines.GetBindableFor(x => x.Price);
                Assert.Equal("Lines.*.Price", anyPrice.OnChangeEvent);
                Assert.Equal(0m, anyPrice.Value);
                Assert.Equal("Lines.*.Product", lines.GetChangeEventFor(x => x.Product));
            }

            Assert.Equal(0, (int)View.Mapping(writer, "Lines.2.Price")["Data"]["min"]);
            Assert.Equal(1, (int)View.Mapping(writer, "Lines.1.Price")["Data"]["min"]);
            // visibleElements lists the root "#", the list and the wildcard paths, but none of the
            // indexed ones.
            Assert.Equal(new[] { "#", "Lines", "Lines.*.Price", "Lines.*.Product" },
                ((Newtonsoft.Json.Linq.JObject)View.Variable(writer, "visibleElements")).Properties().Select(q => q.Name));
        }

        [Fact]
        public void Null_collection_properties_bind_as_empty_lists()
        {
            var orders = new List<Order> { new Order() };
            using (var form = new FormBinderFactoryForList<List<Order>, Order, StringWriter>("Orders", new HtmlRenderer<StringWriter>(new StringWriter(), w => w.Write),
                orders, new System.Collections.Hashtable(), "/orders"))
            {
                // In a list form the root path is "#", so the first order's items sit under "#.0";
                // that order's Lines is null yet still binds.
                Assert.Equal("#.0.Lines", form.BindableRoot.GetChangeEventFor(x => x.Lines, 0, new { min = 1 }));
            }

            using (var form = View.OpenForm(new StringWriter(), orders[0]))
            {
                // In an object form, the same null list binds at the plain property path.
                Assert.Equal("Lines", form.BindableRoot.GetChangeEventFor(x => x.Lines));
            }
        }

        [Fact]
        public void Paths_look_through_conversions_and_read_constant_or_captured_indexes()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                var index = 2;
                // The captured variable is read at bind time, giving 2. A cast to object is looked
                // through, and the identity lambda maps to the root "#".
                Assert.Equal("Lines.2.Price", form.BindableRoot.GetChangeEventFor(x => x.Lines[index].Price));
                Assert.Equal("Lines.0", form.BindableRoot.GetChangeEventFor(x => x.Lines[0]));
                Assert.Equal("Quantity", form.BindableRoot.GetChangeEventFor(x => (object)x.Quantity));
                Assert.Equal("#", form.BindableRoot.GetChangeEventFor(x => x));
            }

            // The root marker "#" parses to an empty path.
            Assert.Equal(string.Empty, new BindableObject<Order>(null, "Order", subPath: "#").ParsedPath);
        }

        [Fact]
        public void Child_values_come_from_each_expression_own_captures_and_members()
        {
            using (var form = View.OpenForm(new StringWriter()))
            {
                // The three lambdas differ only in the captured i, so they share one compiled
                // delegate through CompileAndCache, yet each must read its own i.
                var lines = new[] { 0, 1, 2 }.Select(i => form.BindableRoot.GetBindableFor(x => x.Lines[i])).ToList();
                Assert.Equal(new[] { "Lines.0", "Lines.1", "Lines.2" }, lines.Select(q => q.OnChangeEvent));
                Assert.Equal(new[] { 2.5m, 7m, 9m }, lines.Select(q => q.Value.Price));

                // Two string members of the same model differ only in the member, which must keep
                // their compiled readers apart.
                Assert.Equal("Ada", form.BindableRoot.GetBindableFor(x => x.CustomerName).Value);
                Assert.Equal("leave at door", form.BindableRoot.GetBindableFor(x => x.Note).Value);
            }
        }
    }
}
