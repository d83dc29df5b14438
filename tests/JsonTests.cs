/*
 * Tests how DynamicJsonObject, built from a path, a JSON text, a key and a BindingContext, turns
 * into models, scalars, lists and bindable wrappers through implicit casts of a dynamic value.
 * Each cast also registers a bindable in the shared context, under the given key or a fallback.
 * Null or empty JSON gives value-type defaults. A date that cannot be read makes the cast throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forms.FormBinders;
using Microsoft.CSharp.RuntimeBinder;
using Xunit;

namespace Forms.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// Holds a day-first date, a null integer and an empty decimal string, so one payload
        /// covers date parsing and the empty-to-default rule.
        /// </summary>
        private const string PostedOrder = "{\"CustomerName\":\"Ada\",\"Placed\":\"25/12/2026\",\"Quantity\":null,\"Discount\":\"\"}";
        /// <summary>
        /// The first line's empty Price reads as 0 and the second stays 7.5, which the list
        /// assertion below expects as {0, 7.5}.
        /// </summary>
        private const string PostedLines = "[{\"Product\":\"Pen\",\"Price\":\"\"},{\"Product\":\"Ink\",\"Price\":7.5}]";

        [Fact]
        public void Posted_json_casts_to_the_model_and_lands_in_the_context()
        {
            var context = new BindingContext();
            dynamic posted = new DynamicJsonObject("Order", PostedOrder, "Order", context);
            // Casting to Order both deserializes and stores a BindableObject<Order> that wraps
            // this same instance under "Order", as checked by Assert.Same below.
            Order order = posted;
            // A date with a time part keeps its time, unlike the date-only value in the order
            // payload.
            DateTime afternoon = (dynamic)new DynamicJsonObject("Placed", "\"2026-12-25 15:30:00\"", "Placed", context);

            Assert.Equal("Ada", order.CustomerName);
            Assert.Equal(new DateTime(2026, 12, 25), order.Placed);
            // The parsed date-only value comes back with Kind Utc, not Local or Unspecified.
            Assert.Equal(DateTimeKind.Utc, order.Placed.Kind);
            Assert.Equal(0, order.Quantity);
            Assert.Equal(0m, order.Discount);
            Assert.Same(order, ((BindableObject<Order>)context["Order"]).Value);
            Assert.Equal(new DateTime(2026, 12, 25, 15, 30, 0), afternoon);

            // Casting the same dynamic to the bindable type twice leaves the second result in the
            // context under "Order", so a repeated cast replaces the entry.
            BindableObject<Order> again = posted;
            again = posted;
            Assert.Equal("Ada", again.Value.CustomerName);
            Assert.Same(again, context["Order"]);
        }

        [Fact]
        public void Posted_json_casts_to_bindables_registered_under_sub_path_or_model()
        {
            var context = new BindingContext();
            BindableObject<Order> order = (dynamic)new DynamicJsonObject("Order", PostedOrder, "Order", context);
            IEnumerable<OrderLine> lines = (dynamic)new DynamicJsonObject("Order.Lines", PostedLines, "Lines", context);
            // With a null key and IsModel set, the bindable is registered under "model" and its
            // Name is the last path segment, "Returns".
            BindableList<OrderLine> returns = (dynamic)new DynamicJsonObject("Order.Returns", PostedLines, null, context) { IsModel = true };
            // Casting to a plain List still registers a bindable under the key "History".
            List<OrderLine> history = (dynamic)new DynamicJsonObject("Order.History", PostedLines, "History", context);
            // A null key without IsModel falls back to the last path segment, so this string lands
            // under "Note".
            string note = (dynamic)new DynamicJsonObject("Order.Note", "\"hi\"", null, context);

            Assert.Equal(25, order.Value.Placed.Day);
            Assert.Same(order, context["Order"]);
            Assert.Equal(new[] { 0m, 7.5m }, ((BindableList<OrderLine>)lines).Select(q => q.Price));
            Assert.Same(lines, context["Lines"]);
            Assert.Equal("Returns", returns.Name);
            Assert.Same(returns, context["model"]);
            Assert.Equal(2, history.Count);
            // OnChangeEvent carries the full dotted path, not the key.
            Assert.Equal("Order.History", context["History"].OnChangeEvent);
            Assert.Equal(note, context["Note"].Unwrapped);
        }

        [Fact]
        public void Null_or_empty_json_reads_into_value_types_as_their_default()
        {
            var context = new BindingContext();
            int quantity = (dynamic)new DynamicJsonObject("Quantity", "null", "Quantity", context);
            DateTime placed = (dynamic)new DynamicJsonObject("Placed", "\"\"", "Placed", context);
            // A nullable target gets null from JSON null instead of default(DateTime).
            DateTime? shipped = (dynamic)new DynamicJsonObject("Shipped", "null", "Shipped", context);
            bool paid = (dynamic)new DynamicJsonObject("Paid", "\"\"", "Paid", context);

            Assert.Equal(0, quantity);
            Assert.Equal(default(DateTime), placed);
            Assert.Null(shipped);
            Assert.False(paid);
        }

        [Fact]
        public void Date_in_none_of_the_formats_fails_the_cast()
        {
            // Month 31 makes this date unreadable.
            dynamic posted = new DynamicJsonObject("Order", "{\"Placed\":\"2026/31/12\"}", "Order", new BindingContext());

            // The failed conversion surfaces as RuntimeBinderException, the exact type
            // Assert.Throws requires.
            Assert.Throws<RuntimeBinderException>(() => { Order order = posted; });
        }
    }
}
