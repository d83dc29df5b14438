/*
 * Turns an expression tree into a cache key and a rewritten tree that reads its constants from a
 * list parameter, for use by ExpressionExtensions.CompileAndCache. Visit wraps every node in
 * parentheses holding its node type and type. The overrides add the members, methods, type
 * operands and parameter positions that tell nodes apart. VisitConstant swaps each constant for a
 * read from CapturedConstants and stores its value in Constants. Equal Shapes share one compiled
 * delegate, so anything that changes what the compiled code does must reach the Shape. Each
 * expression needs a new hoister, because its text, constants and parameter numbers accumulate.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Forms.Reflection.ExpressionUtils
{
    /// <summary>
    /// Rewrites an expression so that each constant, captured closures included, is read from the
    /// CapturedConstants list instead, and records the constants' values in the order met. Shape
    /// describes the expression's node types, types, members and methods, but not the constants'
    /// values, so expressions that differ only in captured values have the same Shape.
    /// </summary>
    internal class ConstantHoister : ExpressionVisitor
    {
        private readonly StringBuilder _shape = new StringBuilder();
        /// <summary>
        /// Maps each parameter to the order in which it was first seen, so parameter names never
        /// reach the Shape.
        /// </summary>
        private readonly Dictionary<ParameterExpression, int> _parameters = new Dictionary<ParameterExpression, int>();

        public ParameterExpression CapturedConstants { get; } = Expression.Parameter(typeof(List<object>), "capturedConstants");

        public List<object> Constants { get; } = new List<object>();

        public string Shape
        {
            get { return _shape.ToString(); }
        }

        public override Expression Visit(Expression node)
        {
            if (node == null)
                return null;

            // Children append their text between this opening and the closing parenthesis, so the
            // nesting shows in the Shape and the same members arranged differently give a
            // different key.
            _shape.Append('(').Append(node.NodeType).Append(' ').Append(describe(node.Type));
            var result = base.Visit(node);
            _shape.Append(')');
            return result;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            Constants.Add(node.Value);
            // The index is the constant's position in Constants, 0 for the first one met. The
            // replacement node is returned without being walked, so it adds nothing to the Shape.
            var captured = Expression.Property(CapturedConstants, "Item", Expression.Constant(Constants.Count - 1));
            // The list holds objects, so the read is converted back to the constant's own type,
            // which unboxes value types.
            return Expression.Convert(captured, node.Type);
        }

        /// <summary>
        /// Parameters are told apart by the order in which they are first met.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            int position;
            if (!_parameters.TryGetValue(node, out position))
            {
                position = _parameters.Count;
                _parameters.Add(node, position);
            }
            _shape.Append(" p").Append(position);
            return base.VisitParameter(node);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            appendMember(node.Member);
            return base.VisitMember(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            appendMember(node.Method);
            return base.VisitMethodCall(node);
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            // Built-in operators have no Method, and appendMember skips a null one; a user-defined
            // operator adds its method.
            appendMember(node.Method);
            return base.VisitUnary(node);
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            appendMember(node.Method);
            return base.VisitBinary(node);
        }

        protected override Expression VisitNew(NewExpression node)
        {
            appendMember(node.Constructor);
            return base.VisitNew(node);
        }

        protected override Expression VisitIndex(IndexExpression node)
        {
            appendMember(node.Indexer);
            return base.VisitIndex(node);
        }

        protected override Expression VisitTypeBinary(TypeBinaryExpression node)
        {
            // node.Type is always bool here, so without the operand "x is A" and "x is B" would
            // share one Shape.
            _shape.Append(' ').Append(describe(node.TypeOperand));
            return base.VisitTypeBinary(node);
        }

        protected override MemberBinding VisitMemberBinding(MemberBinding node)
        {
            _shape.Append(' ').Append(node.BindingType);
            appendMember(node.Member);
            return base.VisitMemberBinding(node);
        }

        protected override ElementInit VisitElementInit(ElementInit node)
        {
            appendMember(node.AddMethod);
            return base.VisitElementInit(node);
        }

        private void appendMember(MemberInfo member)
        {
            if (member == null)
                return;

            // The declaring type comes first because a member's ToString names neither that type
            // nor its namespace.
            _shape.Append(' ').Append(describe(member.DeclaringType)).Append("::").Append(member);
            var method = member as MethodInfo;
            // Type arguments are also added by assembly-qualified name, so instantiations over
            // same-named types stay apart.
            if (method != null && method.IsGenericMethod)
            {
                foreach (var argument in method.GetGenericArguments())
                    _shape.Append(' ').Append(describe(argument));
            }
        }

        private static string describe(Type type)
        {
            // Generic parameters have no assembly-qualified name and fall back to ToString; a
            // missing type is written as "-".
            return type == null ? "-" : type.AssemblyQualifiedName ?? type.ToString();
        }
    }
}
