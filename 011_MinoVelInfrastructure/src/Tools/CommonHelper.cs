// ReSharper disable UnusedVariable
namespace MinoVel.Infrastructure.Tools
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Text;

	using Beldeno.Tools;

	using MinoVel.Infrastructure.Common;

	using JsonHelper = MinoVel.Core.Tools.JsonHelper;

	public static class CommonHelper
	{
		public static Boolean NextBool(this Random random)
		{
			// Next(2) returns 0 or 1, so each result comes up about half the time.
			return random.Next(2) == 1;
		}

		public static T GetRandomItem<T>(this IList<T> source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			// A new Random is created on each call; an empty list makes Next(0) return 0, so index
			// 0 is read.
			Random r = new Random();
			return source[r.Next(source.Count)];
		}

		public static IEnumerable<Guid> ParseGuids(String value)
		{
			if (value == null)
				return new Guid[] { };

			// Splits on ';', trims each part and drops parts that are not valid GUIDs, so "x; {g}
			// ;" yields only g. The sequence is lazy and parses again on each enumeration.
			return value.Split(';').Select(c => c.Trim()).Select(c =>
			{
				Guid g;
				return Guid.TryParse(c, out g) ? new Guid?(g) : null;
			}).Where(g => g.HasValue).Select(g => g.Value);
		}

		public static DynamicData ToDynamicData(this CommandLineParser clp)
		{
			DynamicData dd = new DynamicData();
			// Named parameters become string entries, and bare commands become entries with the
			// value true.
			foreach (KeyValuePair<String, String> kvp in clp.NamedParams)
				dd.Add(kvp.Key, kvp.Value);
			foreach (String command in clp.Commands)
				dd.Add(command, true);
			return dd;
		}

		public static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertyLambda)
		{
			Type type = typeof (TSource);

			// The lambda body must be a direct member access such as x => x.Name; a method call,
			// or a body wrapped in a conversion node, fails here.
			MemberExpression member = propertyLambda.Body as MemberExpression;
			if (member == null)
				throw new ArgumentException(String.Format("Expression '{0}' refers to a method, not a property.", propertyLambda.ToString()));

			PropertyInfo propInfo = member.Member as PropertyInfo;
			if (propInfo == null)
				throw new ArgumentException(String.Format("Expression '{0}' refers to a field, not a property.", propertyLambda.ToString()));

			// The property must be reflected from TSource itself or from a base class of it.
			if (type != propInfo.ReflectedType && !type.IsSubclassOf(propInfo.ReflectedType))
				throw new ArgumentException(String.Format("Expresion '{0}' refers to a property that is not from type {1}.", propertyLambda.ToString(), type));

			return propInfo;
		}

		public static T CopyObject<T>(this T obj) where T : class
		{
			if (obj == null)
				return null;

			// Arrays implement ICloneable, so arrays of values take this path and get a new array
			// with the same elements; other types fall back to a JSON round trip through
			// JsonHelper.
			if (obj is ICloneable)
				return (obj as ICloneable).Clone() as T;

			return JsonHelper.DeserializeObject<T>(JsonHelper.SerializeObject(obj));
		}

		public static Byte[] ConvertToByteArray(Object o)
		{
			if (o == null)
				return null;

			// The bytes are the UTF-8 encoding of the object's JSON text, not a binary layout.
			String str = JsonHelper.SerializeObject(o);
			return Encoding.UTF8.GetBytes(str);
		}
	}
}
