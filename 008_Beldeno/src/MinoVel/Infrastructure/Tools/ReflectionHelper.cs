/*
 * Resolves a lambda such as x => x.Name to its PropertyInfo, then reads or writes that property on
 * an instance through reflection; the getter and setter resolve the expression again on every
 * call.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MinoVel.Infrastructure.Tools
{
    public static class ReflectionHelper
    {
        public static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertySelector)
        {
            Type type = typeof(TSource);

            // Only a body that is a direct member access passes. A method call fails here, and so
            // does a boxing Convert node, which appears when TProperty is object and the property
            // is a value type.
            var member = propertySelector.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a method, not a property.",
                    propertySelector));

            var propInfo = member.Member as PropertyInfo;
            if (propInfo == null)
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a field, not a property.",
                    propertySelector));

            // Rejects properties from unrelated types, such as the last step of a nested path x =>
            // x.Child.Name.
            if (type != propInfo.ReflectedType &&
                !type.IsSubclassOf(propInfo.ReflectedType))
                throw new ArgumentException(string.Format(
                    "Expresion '{0}' refers to a property that is not from type {1}.",
                    propertySelector,
                    type));

            return propInfo;
        }

        public static TProperty GetPropertyValue<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertySelector, TSource source)
        {
            var pInfo = GetPropertyInfo(propertySelector);
            return (TProperty)pInfo.GetValue(source);
        }

        public static void SetPropertyValue<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertySelector, TSource source, object value)
        {
            var pInfo = GetPropertyInfo(propertySelector);
            // value is typed object, so a mismatched type is only caught by SetValue at runtime.
            pInfo.SetValue(source, value);
        }
    }
}
