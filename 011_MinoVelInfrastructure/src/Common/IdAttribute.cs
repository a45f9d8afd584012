/*
 * Attribute that stores an identifier as text, and Id parses it into a Guid on every read.
 */
using System;

namespace MinoVel.Infrastructure.Common
{
	[AttributeUsage(AttributeTargets.Class |
								AttributeTargets.Property |
								AttributeTargets.Field)]
	public sealed class IdAttribute : Attribute
	{
		private readonly string _id;

		public IdAttribute(string id)
		{
			_id = id;
		}

		public Guid Id
		{
			// Guid.Parse throws if the stored text is not a valid GUID format.
			get { return Guid.Parse(_id); }
		}
	}
}
