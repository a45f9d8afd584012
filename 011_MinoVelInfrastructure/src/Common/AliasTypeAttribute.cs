/*
 * Attribute for fields that carries a list of alias strings, given as constructor arguments and
 * returned unchanged by Value.
 */
using System;
using System.Collections.Generic;

namespace MinoVel.Infrastructure.Common
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class AliasTypeAttribute : Attribute
	{
		private readonly string[] _value;

		public AliasTypeAttribute(params string[] value)
		{
			_value = value;
		}

		public IEnumerable<string> Value
		{
			get { return _value; }
		}
	}
}
