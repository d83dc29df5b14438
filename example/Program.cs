/*
 * Builds a sample order, opens an edit form for it that writes into a StringWriter, binds a few
 * paths, writes one input by hand, and prints the whole output. The factory writes the start tag
 * when it is built. The end tag and the script with the bindings are written when it is disposed,
 * so every setting and binding must be made inside the using block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Forms.FormBinders;

namespace Example
{
    public enum OrderStatus
    {
        Open,
        Shipped
    }

    public class OrderLine
    {
        public string Product { get; set; }
        public decimal Price { get; set; }
    }

    public class Order
    {
        public string CustomerName { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime Placed { get; set; }
        public List<OrderLine> Lines { get; set; }
    }

    /// <summary>
    /// Plays the view: renders an order form into a StringWriter and prints what comes out.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var order = new Order
            {
                CustomerName = "Ada",
                Status = OrderStatus.Open,
                Placed = new DateTime(2026, 12, 14),
                Lines = new List<OrderLine>
                {
                    new OrderLine { Product = "Pen", Price = 2.5m },
                    new OrderLine { Product = "Ink", Price = 7m }
                }
            };
            var writer = new StringWriter();
            // The factory keeps its BindingContext in this table under "_bindablePathDictionary",
            // where ElementRendererTests reads it back.
            var requestItems = new Hashtable();

            using (var form = new FormBinderFactoryForObject<Order, StringWriter>("Order.Edit",
                new HtmlRenderer<StringWriter>(writer, w => w.Write), order, requestItems, "/orders/save"))
            {
                form.EnumAsString = true;
                form.PrettyDateTimeFormat = "yyyy-MM-dd";
                form.BindableRoot.GetBindableFor(x => x.CustomerName, new { required = true });

                var lines = form.BindableRoot.GetBindableFor(x => x.Lines);
                // Index 1 gives the path "Lines.1.Price", which also serves as the input's name.
                var priceEvent = lines.GetChangeEventFor(x => x.Price, 1, new { min = 0 });
                writer.Write($"<input name=\"{priceEvent}\" value=\"{lines[1].Price}\" />");

                form.IgnoreFromSubmit(x => x.Status);
            }

            Console.WriteLine(writer);
        }
    }
}
