using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Forms.FormBinders
{
    /// <summary>
    /// Builds one HTML element from its tag name and attributes. Attribute values are written
    /// HTML-encoded, in the order they were first added.
    /// </summary>
    public class TagBuilder
    {
        private readonly string _tagName;
        private readonly IDictionary<string, string> _attributes = new Dictionary<string, string>();

        public TagBuilder(string tagName)
        {
            _tagName = tagName;
        }

        public void MergeAttributes(IDictionary<string, object> attributes)
        {
            foreach (var attribute in attributes)
                MergeAttribute(attribute.Key, attribute.Value?.ToString());
        }

        /// <summary>
        /// An existing value is kept unless replaceExisting is set.
        /// </summary>
        public void MergeAttribute(string key, string value, bool replaceExisting = false)
        {
            if (replaceExisting || !_attributes.ContainsKey(key))
                _attributes[key] = value;
        }

        /// <summary>
        /// Appends the class to any classes already set.
        /// </summary>
        public void AddCssClass(string value)
        {
            string existing;
            _attributes["class"] = _attributes.TryGetValue("class", out existing) ? $"{existing} {value}" : value;
        }

        public string ToString(TagRenderMode renderMode)
        {
            switch (renderMode)
            {
                case TagRenderMode.StartTag:
                    return $"<{_tagName}{renderAttributes()}>";
                case TagRenderMode.EndTag:
                    return $"</{_tagName}>";
                case TagRenderMode.SelfClosing:
                    return $"<{_tagName}{renderAttributes()} />";
                default:
                    return $"<{_tagName}{renderAttributes()}></{_tagName}>";
            }
        }

        public override string ToString()
        {
            return ToString(TagRenderMode.Normal);
        }

        private string renderAttributes()
        {
            var result = new StringBuilder();
            foreach (var attribute in _attributes)
                result.Append($" {attribute.Key}=\"{HttpUtility.HtmlAttributeEncode(attribute.Value)}\"");
            return result.ToString();
        }
    }
}
