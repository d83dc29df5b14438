using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Forms.Reflection.ExpressionUtils;

namespace Forms.Reflection
{
    public static class ExpressionExtensions
    {
        /// <summary>
        /// Compiled Hoisted delegates, keyed by the shape of the expression they were built from.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Delegate> _compiled = new ConcurrentDictionary<string, Delegate>();

        /// <summary>
        /// The expression's constants are hoisted out and passed in on each call, so expressions
        /// that differ only in captured values share one compiled delegate, and each still reads
        /// its own values.
        /// </summary>
        public static Func<TModel, TValue> CompileAndCache<TModel, TValue>(this Expression<Func<TModel, TValue>> expression)
        {
            var hoister = new ConstantHoister();
            var hoisted = (LambdaExpression)hoister.Visit(expression);
            var constants = hoister.Constants;
            var compiled = (Hoisted<TModel, TValue>)_compiled.GetOrAdd(hoister.Shape, shape =>
                Expression.Lambda<Hoisted<TModel, TValue>>(hoisted.Body, hoisted.Parameters[0], hoister.CapturedConstants).Compile());

            return model => compiled(model, constants);
        }
    }
}
