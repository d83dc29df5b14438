namespace Forms.FormBinders
{
    /// <summary>
    /// Controls how an MVC tag helper renders the HTML.
    /// </summary>
    public enum TagRenderMode
    {
        /// <summary>
        /// The HTML content is rendered along encased in a start and end tag, ex: &lt;div&gt;Hello&lt;/div&gt;.
        /// </summary>
        Normal,
        /// <summary>
        /// Only the start tag is rendered omitting the body, ex: &lt;div&gt;.
        /// </summary>
        StartTag,
        /// <summary>
        /// Only the end tag is rendered, ex: &lt;/div&gt;.
        /// </summary>
        EndTag,
        /// <summary>
        /// The tag is rendered self closing with no body or end tag, ex: &lt;div /&gt;.
        /// </summary>
        SelfClosing
    }
}
