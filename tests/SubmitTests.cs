/*
 * Tests how submit settings on a form binder appear as script variables. The tests read the writer
 * only after the using block has disposed the form. SubmitOnly and SubmitOnlyWhilePreservingPaths
 * refuse to be mixed in either order. Ignored paths become flags in visibleElements. Projections
 * merge into a single modelBag object.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Forms.Tests
{
    public class SubmitTests
    {
        [Fact]
        public void Submit_only_a_property_rebases_its_ignored_paths()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                form.SubmitOnly(x => x.Note);
                // A second SubmitOnly replaces the first, so propertyToSubmit ends as "Address".
                form.SubmitOnly(x => x.Address);
                // An ignored path under the submitted property is rebased to it, so Address.City
                // is written as "City".
                form.IgnoreFromSubmit(x => x.Address.City);
                // Ignoring Note, which lies outside the submitted property, or Address itself adds
                // nothing, leaving only {"City":true}.
                form.IgnoreFromSubmit(x => x.Note);
                form.IgnoreFromSubmit(x => x.Address);
                Assert.Throws<Exception>(() => form.SubmitOnlyWhilePreservingPaths(x => x.Lines));
            }

            Assert.Equal("Address", (string)View.Variable(writer, "propertyToSubmit"));
            Assert.Equal("{\"City\":true}", View.Variable(writer, "visibleElements").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void Preserved_paths_are_listed_and_refuse_a_later_submit_only()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                form.SubmitOnlyWhilePreservingPaths(x => x.Address);
                // An indexer in the expression is written as a numeric path segment,
                // "Lines.0.Price".
                form.SubmitOnlyWhilePreservingPaths(x => x.Lines[0].Price);
                Assert.Throws<Exception>(() => form.SubmitOnly(x => x.Note));
            }

            // Preserving paths does not write propertyToSubmit at all.
            Assert.Null(View.Variable(writer, "propertyToSubmit"));
            Assert.Equal(new[] { "Address", "Lines.0.Price" }, View.Variable(writer, "preservedPathsToSubmit").Select(q => (string)q));
        }

        [Fact]
        public void Ignored_paths_are_flagged_visible_through_each_overload()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                // ignoreAllProperties expands to every property of the target, and collection
                // members History and Returns use a "*" segment for their elements.
                form.IgnoreFromSubmit(x => x.Address, ignoreAllProperties: true);
                form.IgnoreFromSubmit(x => x.History, ignoreAllProperties: true);
                form.IgnoreFromSubmit(x => x.Returns, ignoreAllProperties: true);
                // Without the flag only the path itself is flagged.
                form.IgnoreFromSubmit(x => x.Lines);
            }

            Assert.Equal("{\"#\":false,\"Address\":true,\"Address.Street\":true,\"Address.City\":true,\"History\":true,\"History.*.Street\":true,\"History.*.City\":true,"
                + "\"Returns\":true,\"Returns.*.Product\":true,\"Returns.*.Price\":true,\"Lines\":true}",
                View.Variable(writer, "visibleElements").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void Projections_make_the_model_bag_and_the_first_wins_on_shared_names()
        {
            var writer = new StringWriter();
            using (var form = View.OpenForm(writer))
            {
                form.ProjectUsing(x => new { Name = x.CustomerName });
                // Name is already taken by the first projection, so "other" is dropped while
                // Quantity is added.
                form.ProjectUsing(x => new { Name = "other", x.Quantity });
                form.ProjectUsing(x => new { x.Note });
            }

            // The expected text fixes the key order as Note, Name, Quantity, so the string
            // comparison depends on it.
            Assert.Equal("{\"Note\":\"leave at door\",\"Name\":\"Ada\",\"Quantity\":0}", View.Variable(writer, "modelBag").ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
