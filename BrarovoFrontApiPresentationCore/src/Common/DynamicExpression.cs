using System;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace Brarovo.Front.Api.Presentation.Core.Common
{
    /// <summary>
    /// Parses expression text into a lambda. The Dynamic LINQ parser does the work.
    /// </summary>
    public static class DynamicExpression
    {
        public static LambdaExpression ParseLambda(Type itType, Type resultType, string expression)
        {
            return DynamicExpressionParser.ParseLambda(itType, resultType, expression);
        }

        public static LambdaExpression ParseLambda(ParameterExpression[] parameters, Type resultType, string expression)
        {
            return DynamicExpressionParser.ParseLambda(parameters, resultType, expression);
        }
    }
}
