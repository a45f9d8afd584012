/*
 * Loads assemblies from a file path or from Base64-encoded image bytes, finds and instantiates the
 * first concrete public type that implements a given interface, and reads an assembly's version
 * and comment attributes. GetObject builds on GetTypeFromAssembly, and GetFormattedVersion joins
 * the results of GetAssemblyVersion and GetAssemblyComment.
 */
namespace MinoVel.Infrastructure.Tools
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	using MinoVel.Infrastructure.Common;

	[Serializable]
	public static class AssemblyHelper
	{
		public static Assembly LoadAssemblyByPath(String path)
		{
			// A null or empty path yields null instead of reaching the loader.
			return String.IsNullOrEmpty(path) ? null : Assembly.LoadFile(path);
		}

		public static Assembly LoadAssembly(String base64)
		{
			// The text must be Base64 of a complete assembly image; malformed text makes
			// Convert.FromBase64String throw FormatException.
			return String.IsNullOrEmpty(base64) ? null : Assembly.Load(Convert.FromBase64String(base64));
		}

		/// <summary>
		/// Matches by interface full name, so T is expected to be an interface; returns the first
		/// public, non-abstract type with no open generic parameters that implements it, or null
		/// when none does.
		/// </summary>
		public static Type GetTypeFromAssembly<T>(this Assembly asm) where T : class
		{
			if (asm == null)
				throw new ArgumentNullException("asm");

// ReSharper disable once ReplaceWithSingleCallToFirstOrDefault
			return asm.GetTypes().Where(x =>
					x.GetInterface(typeof(T).FullName) != null && x.IsPublic && !x.IsAbstract &&
					!x.ContainsGenericParameters).FirstOrDefault();
		}

		public static T GetObject<T>(this Assembly asm, params Object[] args) where T : class
		{
			Type t = asm.GetTypeFromAssembly<T>();
			// When no matching type is found, this is reported as ArgumentNullException on asm.
			if (t == null)
				throw new ArgumentNullException("asm");

			// With no arguments the parameterless constructor runs; otherwise a constructor
			// matching the argument types is chosen. The as-cast yields null if the instance is
			// not a T.
			return (args == null || args.Any() == false) ? Activator.CreateInstance(t) as T : Activator.CreateInstance(t, args) as T;
		}

		public static String GetAssemblyVersion(this Assembly asm)
		{
			if (asm == null)
				throw new ArgumentNullException("asm");

			String full = asm.FullName;
			Int32 iStart = full.IndexOf("Version=");
			if (iStart < 0)
				return null;

			iStart += 8;
			Int32 iEnd = full.IndexOf(",", iStart);
			return full.Substring(iStart, iEnd - iStart);
		}

		public static String GetFormattedVersion(this Assembly asm)
		{
			if (asm == null)
				throw new ArgumentNullException("asm");

			String comment = asm.GetAssemblyComment();
			return asm.GetAssemblyVersion() + (String.IsNullOrEmpty(comment) ? "" : (": " + comment));
		}

		public static String GetAssemblyComment(this Assembly asm)
		{
			// A null assembly gives null here rather than an exception.
			if (asm == null)
				return null;

			var att = asm.GetCustomAttributes<AssemblyCommentAttribute>();

			// Several comments are joined with ", "; an empty sequence joins to an empty string.
			return att == null ? null : String.Join(", ", att.Select(a => a.Comment));
		}

		public static String GetCurrentAssemblyPath()
		{
			// Location is turned into a URI and its path unescaped, so sequences such as %20
			// become spaces before the directory part is taken.
			var uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
			return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
		}
	}
}
