/*
 * Converts bound values by evaluating lambdas. A delegate or LambdaExpression passed as the
 * parameter is invoked directly. A string parameter holds a forward expression and, after a
 * semicolon, an optional backward one; it is parsed with DynamicExpression.ParseLambda. Compiled
 * string lambdas sit in a static cache keyed by the expression text plus the runtime types of the
 * inputs, so the same text bound to different types compiles separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using Brarovo.Front.Api.Presentation.Core.Common;
using DynamicExpression = Brarovo.Front.Api.Presentation.Core.Common.DynamicExpression;

namespace Brarovo.Front.Api.Presentation.Core.Converters
{
    public sealed class LambdaConverter : IValueConverter
    {
        private const char ExpressionsSeparator = ';';
        /// <summary>
        /// Shared by all instances and both Invoke overloads; entries are added and never removed.
        /// </summary>
        private static readonly Dictionary<Key, Delegate> Converters = new Dictionary<Key, Delegate>();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null)
            {
                return DependencyProperty.UnsetValue;
            }

            var parameterFunc = parameter as Delegate;
            if (parameterFunc != null)
            {
                // The delegate is called with the bound value as its only argument, without going
                // through the cache.
                return parameterFunc.DynamicInvoke(value);
            }

            var lambda = parameter as LambdaExpression;
            if (lambda != null)
            {
                return lambda.Compile().DynamicInvoke(value);
            }

            var parameterString = parameter.ToString();
            // Only the text before the first semicolon is used, so for "A;B" only A is evaluated
            // here.
            var singleParameterExpression = parameterString.Split(ExpressionsSeparator)[0];
            return Invoke(singleParameterExpression, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Evaluates the second semicolon-separated part. A null parameter, or one with no
            // semicolon (such as a delegate's ToString), throws NotSupportedException.
            var expressions = parameter?.ToString().Split(ExpressionsSeparator);
            if (expressions == null || expressions.Length < 2)
            {
                throw new NotSupportedException();
            }

            return Invoke(expressions[1], value);
        }

        private static object Invoke(string exprString, object value)
        {
            //Если значение не задано, то возвращаем его без изменения. В противном случае, выражение сломает связь.
            if (Equals(value, DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            // A null value is keyed as object, so null and non-null inputs of the same expression
            // compile and cache separately.
            var key = GetKey(exprString, value);

            Delegate existConverter;
            if (Converters.TryGetValue(key, out existConverter))
            {
                return existConverter.DynamicInvoke(value);
            }

            // The lambda's parameter is typed as the value's runtime type, with object requested
            // as the result. The compiled delegate is stored before its first call.
            var dynamicFunc = DynamicExpression.ParseLambda(GetType(value), typeof(object), exprString).Compile();
            Converters[key] = dynamicFunc;
            return dynamicFunc.DynamicInvoke(value);
        }

        public static object Invoke(string exprString, object[] values)
        {
            if (values.Contains(DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            // For values {1, "a"} the key is the text plus [Int32, String], and the parameters are
            // named x0 and x1 after their index.
            var key = GetKey(exprString, values);

            Delegate existConverter;
            if (Converters.TryGetValue(key, out existConverter))
            {
                return existConverter.DynamicInvoke(values);
            }

            var converter = DynamicExpression
                .ParseLambda(values
                    .Select((v, i) => System.Linq.Expressions.Expression.Parameter(GetType(v), GetName(i)))
                    .ToArray(), typeof(object), exprString)
                .Compile();
            Converters[key] = converter;
            return converter.DynamicInvoke(values);
        }
        
        private static Type GetType(object o)
        {
            // Null has no runtime type, so it is typed and keyed as object.
            return o != null ? o.GetType() : typeof(object);
        }

        private static string GetName(int i)
        {
            return "x" + i;
        }

        private static Key GetKey(string exprString, params object[] values)
        {
            return new Key(exprString, values.Select(GetType).ToArray());
        }

        /// <summary>
        /// Two keys match when their expression strings are equal and their type arrays hold the
        /// same types in the same order.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            private readonly string expression;
            private readonly Type[] parameterTypes;

            public Key(string expression, Type[] parameterTypes)
            {
                this.expression = expression;
                this.parameterTypes = parameterTypes;
            }
            
            #region Equality members

            public override bool Equals(object obj)
            {
                if (obj is Key)
                {
                    var other = (Key)obj;
                    return Equals(other);
                }
                return false;
            }
            
            public bool Equals(Key other)
            {
                return Equals(other.expression, expression) && EqualParameters(other.parameterTypes, parameterTypes);
            }
            
            private static bool EqualParameters(Type[] otherParameterTypes, Type[] types)
            {
                if (otherParameterTypes == types)
                {
                    return true;
                }

                if (otherParameterTypes.Length != types.Length)
                {
                    return false;
                }

                for (var i = 0; i < otherParameterTypes.Length; ++i)
                {
                    if (types[i] != otherParameterTypes[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the text hash with an order-sensitive hash of the types, so (Int32,
                    // String) and (String, Int32) usually hash differently.
                    return ((expression != null ? expression.GetHashCode() : 0) * 397) ^
                           (parameterTypes != null ? GetParameterTypesHashCode() : 0);
                }
            }

            private int GetParameterTypesHashCode()
            {
                var hashCode = 0;
                for (var i = 0; i < parameterTypes.Length; ++i)
                {
                    unchecked
                    {
                        // Each step XORs in the next type's hash and then multiplies by 397;
                        // unchecked lets overflow wrap instead of throwing.
                        hashCode ^= parameterTypes[i].GetHashCode();
                        hashCode = hashCode * 397;
                    }
                }

                return hashCode;
            }

            #endregion
        }
    }
}
