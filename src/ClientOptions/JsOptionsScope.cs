/*
 * Names two scopes, Page and Global, that options can be set for.
 */
using Newtonsoft.Json;

namespace Forms.ClientOptions
{
    public enum JsOptionsScope
    {
        Page,
        Global
    }
}
