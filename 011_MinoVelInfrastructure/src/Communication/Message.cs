/*
 * Base message with a type string and a UTC creation time; the generic subclass adds a typed
 * payload that GetArgs hands back.
 */
using System;

namespace MinoVel.Infrastructure.Communication
{
	public class Message
	{
		public string Type { get; private set; }

		public DateTime CreationTime { get; private set; }

		public Message(string type)
		{
			CreationTime = DateTime.UtcNow;
			Type = type;
		}

		public override string ToString()
		{
			return Type;
		}

		/// <summary>
		/// The base returns null, and Message&lt;TData&gt; returns Data cast with as, so a
		/// mismatched type yields null.
		/// </summary>
		public virtual TRequest GetArgs<TRequest>() where TRequest : class
		{
			return null;
		}
	}

	public class Message<TData> : Message where TData : class
	{
		public Message(string type, TData data) : base(type)
		{
			Data = data;
		}

		public TData Data { get; protected set; }

		public override T GetArgs<T>()
		{
			return Data as T;
		}
	}
}
