using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Forms.ClientOptions
{
    /// <summary>
    /// Collects values serialized to JSON as named script variables, in the order added, and
    /// renders them as one script block.
    /// </summary>
    public class JavaScriptBuilder
    {
        private readonly JsonSerializerSettings _settings = new JsonSerializerSettings();
        private readonly StringBuilder _variables = new StringBuilder();

        /// <summary>
        /// Enums are written by name when enumAsString is set, and dates in prettyDateTimeFormat
        /// when one is given.
        /// </summary>
        public JavaScriptBuilder(bool enumAsString, string prettyDateTimeFormat)
        {
            if (enumAsString)
                _settings.Converters.Add(new StringEnumConverter());
            if (prettyDateTimeFormat != null)
                _settings.DateFormatString = prettyDateTimeFormat;
        }

        public void SerializeAsVariable(object value, string name)
        {
            _variables.Append($"var {name} = {JsonConvert.SerializeObject(value, _settings)};\n");
        }

        public string Render()
        {
            return $"<script type=\"text/javascript\">\n{_variables}</script>";
        }
    }
}
