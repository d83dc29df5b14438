/*
 * Wraps a renderer together with a string-writing delegate taken from it, so the form factories
 * can emit raw HTML while still exposing the renderer.
 */
using System;
using System.Linq.Expressions;

namespace Forms.FormBinders
{
    public class HtmlRenderer<T>
    {
        private readonly T _innerRenderer;
        private readonly Action<string> _writer;

        public HtmlRenderer(T renderer, Func<T, Action<string>> writerMethod)
        {
            _innerRenderer = renderer;
            // The writer is resolved once here, and Write only invokes it.
            _writer = writerMethod(renderer);
        }

        public T Renderer
        {
            get { return _innerRenderer; }
        }


        public void Write(string html)
        {
            _writer(html);
        }

    }
}
