using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace Forms.Reflection
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// The member chain joined with dots: x =&gt; x.Lines[2].Price gives "Lines.2.Price", and
        /// a lambda returning its own parameter gives an empty string.
        /// </summary>
        public static string GetFullPropertyName(LambdaExpression expression)
        {
            return string.Join(".", getPropertyNames(expression.Body, false));
        }

        /// <summary>
        /// As GetFullPropertyName, with each index written "*": "Lines.*.Price".
        /// </summary>
        public static string GetGenericFullPropertyName(LambdaExpression expression)
        {
            return string.Join(".", getPropertyNames(expression.Body, true));
        }

        /// <summary>
        /// The name of the last member, or an empty string when the lambda does not end in one.
        /// </summary>
        public static string GetLocalPropertyName(LambdaExpression expression)
        {
            var member = withoutConvert(expression.Body) as MemberExpression;
            return member != null ? member.Member.Name : string.Empty;
        }

        /// <summary>
        /// The readable public properties as name to value, or the entries of an object that
        /// already is a string-keyed dictionary.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
                return new Dictionary<string, object>(dictionary);

            return value.GetType().GetProperties()
                .Where(q => q.CanRead && q.GetIndexParameters().Length == 0)
                .ToDictionary(q => q.Name, q => q.GetValue(value));
        }

        /// <summary>
        /// One object holding the members of both, the incoming value winning on an equal name. A
        /// null incoming leaves the existing members.
        /// </summary>
        public static object MergeTypes(object existing, object incoming)
        {
            IDictionary<string, object> result = new ExpandoObject();
            foreach (var member in ToDictionary(existing))
                result[member.Key] = member.Value;

            if (incoming != null)
            {
                foreach (var member in ToDictionary(incoming))
                    result[member.Key] = member.Value;
            }

            return result;
        }

        private static Expression withoutConvert(Expression expression)
        {
            while (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
                expression = ((UnaryExpression)expression).Operand;
            return expression;
        }

        private static IEnumerable<string> getPropertyNames(Expression expression, bool genericIndex)
        {
            var names = new LinkedList<string>();
            var current = withoutConvert(expression);
            while (current != null)
            {
                var member = current as MemberExpression;
                var call = current as MethodCallExpression;
                if (member != null)
                {
                    names.AddFirst(member.Member.Name);
                    current = member.Expression;
                }
                else if (current.NodeType == ExpressionType.ArrayIndex)
                {
                    var arrayIndex = (BinaryExpression)current;
                    names.AddFirst(genericIndex ? "*" : evaluate(arrayIndex.Right));
                    current = arrayIndex.Left;
                }
                else if (call != null && call.Method.Name == "get_Item" && call.Arguments.Count == 1)
                {
                    names.AddFirst(genericIndex ? "*" : evaluate(call.Arguments[0]));
                    current = call.Object;
                }
                else
                    break;

                if (current != null)
                    current = withoutConvert(current);
            }
            return names;
        }

        /// <summary>
        /// Reads a constant or captured index argument.
        /// </summary>
        private static string evaluate(Expression index)
        {
            var constant = index as ConstantExpression;
            if (constant != null)
                return Convert.ToString(constant.Value);

            return Convert.ToString(Expression.Lambda<Func<object>>(Expression.Convert(index, typeof(object))).Compile()());
        }
    }
}
