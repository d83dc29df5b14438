/*
 * Delegate that reads a value from a model, given a list of captured constants.
 */
using System.Collections.Generic;

namespace Forms.Reflection.ExpressionUtils
{
    internal delegate TValue Hoisted<TModel, TValue>(TModel model, List<object> capturedConstants);
}
