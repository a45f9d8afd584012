/*
 * Attribute that holds a display name for a class, property or field, fixed at construction and
 * read back through DisplayName.
 */
using System;

namespace MinoVel.Infrastructure.Common
{
	[AttributeUsage(AttributeTargets.Class |
								AttributeTargets.Property |
								AttributeTargets.Field)]
	public sealed class DisplayNameAttribute : Attribute
	{
		private readonly string _displayName;

		public DisplayNameAttribute(string displayName)
		{
			_displayName = displayName;
		}

		/// <summary>
		/// With this constructor DisplayName stays null.
		/// </summary>
		public DisplayNameAttribute()
		{}

		public string DisplayName
		{
			get { return _displayName; }
		}
	}
}
