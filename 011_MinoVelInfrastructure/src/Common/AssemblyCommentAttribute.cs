/*
 * Assembly-level attribute that holds one comment string, and AllowMultiple lets an assembly carry
 * several of them, each read back through Comment.
 */
using System;

namespace MinoVel.Infrastructure.Common
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class AssemblyCommentAttribute : Attribute
	{
		private readonly string _comment;

		public AssemblyCommentAttribute(string comment)
		{
			_comment = comment;
		}

		public string Comment
		{
			get { return _comment; }
		}
	}
}
