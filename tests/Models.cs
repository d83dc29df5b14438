/*
 * Provides the test model, an Order with a nested Address, a list of lines and collections typed
 * as IList, ICollection and IEnumerable, plus a View helper. View opens a form binder over an
 * order that renders into a StringWriter. It then pulls "var name = value;" statements back out of
 * the written text and parses each value as JSON, so tests can assert on the script a form
 * produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Forms.FormBinders;
using Newtonsoft.Json.Linq;

namespace Forms.Tests
{
    public enum Status
    {
        Open,
        Shipped
    }

    public class Address
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    public class OrderLine
    {
        public string Product { get; set; }
        public decimal Price { get; set; }
    }

    public class Order
    {
        public string CustomerName { get; set; }
        public string Note { get; set; }
        public Status Status { get; set; }
        public DateTime Placed { get; set; }
        public int Quantity { get; set; }
        public decimal Discount { get; set; }
        public Address Address { get; set; }
        /// <summary>
        /// Three different collection interfaces let tests check that each kind of member is
        /// treated as a collection path.
        /// </summary>
        public IList<OrderLine> Lines { get; set; }
        public ICollection<Address> History { get; set; }
        public IEnumerable<OrderLine> Returns { get; set; }

        /// <summary>
        /// Placed is UTC midnight so it compares equal to dates read back as Utc. Quantity stays 0,
        /// Returns stays null and History is an empty list.
        /// </summary>
        public static Order Sample()
        {
            return new Order
            {
                CustomerName = "Ada",
                Note = "leave at door",
                Placed = new DateTime(2026, 12, 25, 0, 0, 0, DateTimeKind.Utc),
                Address = new Address { Street = "Main St", City = "Paris" },
                Lines = new List<OrderLine>
                {
                    new OrderLine { Product = "Pen", Price = 2.5m },
                    new OrderLine { Product = "Ink", Price = 7m },
                    new OrderLine { Product = "Pad", Price = 9m }
                },
                History = new List<Address>()
            };
        }
    }

    /// <summary>
    /// Opens forms as a view does, and reads back the variables of the script they write.
    /// </summary>
    public static class View
    {
        /// <summary>
        /// Missing arguments fall back to Order.Sample() and an empty Hashtable, so each call
        /// without them gets a fresh order and context.
        /// </summary>
        public static FormBinderFactoryForObject<Order, StringWriter> OpenForm(StringWriter writer, Order order = null, IDictionary context = null)
        {
            return new FormBinderFactoryForObject<Order, StringWriter>("Order.Edit", new HtmlRenderer<StringWriter>(writer, w => w.Write),
                order ?? Order.Sample(), context ?? new Hashtable(), "/orders/save");
        }

        public static JToken Variable(StringWriter writer, string name)
        {
            // Only the first "var name = ...;" followed by a newline is matched, and since "."
            // stops at a newline the value must sit on one line.
            var match = Regex.Match(writer.ToString(), $"var {name} = (.*);\n");
            // A variable that was never written gives null, which tests use to check that a
            // setting was left out.
            return match.Success ? JToken.Parse(match.Groups[1].Value) : null;
        }

        public static JToken Mapping(StringWriter writer, string propertyPath)
        {
            // Single throws unless exactly one entry in the viewBindings array has this
            // PropertyPath.
            return Variable(writer, "viewBindings").Single(q => (string)q["PropertyPath"] == propertyPath);
        }
    }
}
