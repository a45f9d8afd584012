/*
 * Attribute that holds a description string for a class, property or field; the string is set once
 * in the constructor and read through Description.
 */
using System;


namespace MinoVel.Infrastructure.Common
{
	[AttributeUsage(AttributeTargets.Class |
								AttributeTargets.Property |
								AttributeTargets.Field)]
	public sealed class DescriptionAttribute : Attribute
	{
		private readonly string _description;

		public DescriptionAttribute(string description)
		{
			_description = description;
		}

		public string Description
		{
			get { return _description; }
		}
	}
}
