using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Tools;
using Beldeno.Tools;

namespace MinoVel.ChannelHost
{
	internal static class LoadManager
	{
		#region Хэши

		/// <summary>
		/// Вычисляет md5-хэш из строки
		/// </summary>
		public static string CalculateMd5Hash(string input)
		{
			MD5 md5 = MD5.Create();
			byte[] inputBytes = Encoding.ASCII.GetBytes(input);
			byte[] hash = md5.ComputeHash(inputBytes);
			var sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("X2"));
			}
			return sb.ToString();
		}
		/// <summary>
		/// Вычисляет md5-хэш из байтов
		/// </summary>
		public static string CalculateMd5Hash(byte[] input)
		{
			var md5 = MD5.Create();
			byte[] hash = md5.ComputeHash(input);
			var sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("X2"));
			}
			return sb.ToString();
		}

		#endregion

		#region Загрузка

		#region LoadedTypes

		private static readonly Dictionary<string, Type> LoadedTypes = new Dictionary<string, Type>();

		#endregion

		public static Type LoadType<T>(string dllBase64) where T : class
		{
			if (string.IsNullOrEmpty(dllBase64))
			{
				return null;
			}
			string md5 = CalculateMd5Hash(dllBase64);
			Type t;
			if (TryGetFromCache(md5, out t))
			{
				return t;
			}
			var asm = AssemblyHelper.LoadAssembly(dllBase64);
			Type type = AssemblyHelper.GetTypeFromAssembly<T>(asm);
			if (type == null)
			{
				return null;
			}
			AddToCache(md5, type);
			return type;
		}
		public static Type LoadType<T>(FileDescription file) where T : class
		{
			if (file == null || file.Content == null || file.Content.Length == 0)
			{
				return null;
			}
			string md5 = CalculateMd5Hash(file.Content);
			Type t;
			if (TryGetFromCache(md5, out t))
			{
				return t;
			}
			Assembly asm = Assembly.Load(file.Content);
			Type type = AssemblyHelper.GetTypeFromAssembly<T>(asm);
			if (type == null)
			{
				return null;
			}
			AddToCache(md5, type);
			return type;
		}
		private static bool TryGetFromCache(string key, out Type type)
		{
			lock (LoadedTypes)
			{
				return LoadedTypes.TryGetValue(key, out type);
			}
		}
		private static void AddToCache(string key, Type type)
		{
			lock (LoadedTypes)
			{
				LoadedTypes.AddOrUpdate(key, type);
			}
		}

		#endregion
	}
}
