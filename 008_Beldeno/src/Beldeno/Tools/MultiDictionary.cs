namespace Beldeno.Tools
{
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Allows retrieval of either key from a two way dictionary by removing the need to keep two separate
	/// dictionaries.  Control of TSecond key duplicates can be controlled via the constructor.
	/// </summary>
	/// <typeparam name="TFirst">Generic type of the first key.</typeparam>
	/// <typeparam name="TSecond">Generic type of the second key.</typeparam>
	public class MultiDictionary<TFirst, TSecond>
	{
		/// <summary>
		/// Every public member locks this one object, so the two dictionaries are always updated
		/// together.
		/// </summary>
		private readonly object _synclock = new object();
		private readonly bool _allowDuplicates;

		/// <summary>
		/// Initializes a new instance of the <see cref="MultiDictionary{TFirst,TSecond}"/> class.
		/// </summary>
		/// <param name="allowDuplicates"> If duplicates for the TSecond key are allowed. </param>
		public MultiDictionary(bool allowDuplicates)
		{
			this._allowDuplicates = allowDuplicates;
		}

		private readonly Dictionary<TFirst, List<TSecond>> _firstToSsecond = new Dictionary<TFirst, List<TSecond>>();
		private readonly Dictionary<TSecond, List<TFirst>> _secondToFirst = new Dictionary<TSecond, List<TFirst>>();

		/// <summary>
		/// Adds both keys as a mapping to the Multidictionary.
		/// </summary>
		/// <param name="f">TFirst Key</param>
		/// <param name="s">TSecond Key</param>
		public void Add(TFirst f, TSecond s)
		{
			lock (_synclock)
			{
				AddInternal(_firstToSsecond, f, s, _allowDuplicates);
				AddInternal(_secondToFirst, s, f, _allowDuplicates);
			}
		}

		/// <summary>
		/// Called once per direction with the same flag, so both dictionaries hold the same number
		/// of copies of each pair.
		/// </summary>
		private static void AddInternal<TF, TS>(IDictionary<TF, List<TS>> d, TF f, TS s, bool allowDuplicates)
		{
			List<TS> l;
			if (!d.TryGetValue(f, out l))
			{
				l = new List<TS>();
				d[f] = l;
			}

			if (allowDuplicates || !l.Contains(s))
			{
				l.Add(s);
			}
		}

		/// <summary>
		/// Returns a List of all TFirst keys for a given TSecond key.
		/// </summary>
		/// <param name="s">TSecond Key</param>
		/// <returns>IEnumerable (List) of all TFirst mappings for the given TSecond key.</returns>
		public IEnumerable<TFirst> GetValuesBySecondKey(TSecond s)
		{
			lock (_synclock)
			{
				return GetInternal(_secondToFirst, s).ToList();
			}
		}

		/// <summary>
		/// Returns an IEnumerable of all TFirst Keys
		/// </summary>
		/// <returns>IEnumerable of all TFirst Keys</returns>
		public IEnumerable<TFirst> GetFirstKeys()
		{
			lock (_synclock)
			{
				// The live key collection goes out after the lock is released, so enumerating it
				// while another thread adds or removes a key can throw; lock SyncRoot around the
				// enumeration.
				return _firstToSsecond.Keys;
			}
		}

		/// <summary>
		/// Returns an IEnumerable of all TSecond keys
		/// </summary>
		/// <returns>IEnumerable of all TSecond keys</returns>
		public IEnumerable<TSecond> GetSecondKeys()
		{
			lock (_synclock)
			{
				return _secondToFirst.Keys;
			}
		}

		private static List<TS> GetInternal<TS, TF>(Dictionary<TF, List<TS>> dict, TF f)
		{
			List<TS> l;
			if (dict.TryGetValue(f, out l))
			{
				return l;
			}

			// A fresh empty list for a missing key, so callers never receive null.
			return new List<TS>(0);
		}

		/// <summary>
		/// Returns a List of all TSecond keys for a given TFirst key.
		/// Returns an empty List if none are found.
		/// </summary>
		/// <param name="f">TFirst Key</param>
		/// <returns>IEnumerable (List) of all TSecond mappings for the given TFirst key.</returns>
		public IEnumerable<TSecond> GetValuesByFirstKey(TFirst f)
		{
			lock (_synclock)
			{
				// Unlike GetValuesBySecondKey this returns the stored list itself, not a copy, so
				// callers see later changes and must not modify it.
				return GetInternal(_firstToSsecond, f);
			}
		}

		/// <summary>
		/// Removes the mapping between the given keys.
		/// </summary>
		/// <param name="f">TKey1</param>
		/// <param name="s">TKey2</param>
		public void Remove(TFirst f, TSecond s)
		{
			lock (_synclock)
			{
				RemoveInternal(_firstToSsecond, f, s);
				RemoveInternal(_secondToFirst, s, f);
			}
		}

		private static void RemoveInternal<TF, TS>(IDictionary<TF, List<TS>> dict, TF f, TS s)
		{
			List<TS> l;
			if (dict.TryGetValue(f, out l))
			{
				// Removes one occurrence; a pair added n times needs n calls to Remove to
				// disappear.
				l.Remove(s);
				// Empty lists are removed so the key-listing methods never report a key with no
				// partners.
				if (l.Count == 0)
				{
					dict.Remove(f);
				}
			}
		}

		/// <summary>
		/// Removes all mappings to a given TFirst key
		/// </summary>
		/// <param name="f">TFirst Key</param>
		public void RemoveFirst(TFirst f)
		{
			lock (_synclock)
			{
				RemoveAllInternal(_firstToSsecond, _secondToFirst, f);
			}
		}

		private static void RemoveAllInternal<TF, TS>(Dictionary<TF, List<TS>> f2S, Dictionary<TS, List<TF>> s2F, TF f)
		{
			List<TS> l;
			if (f2S.TryGetValue(f, out l))
			{
				foreach (var s in l)
				{
					List<TF> l2;
					if (s2F.TryGetValue(s, out l2))
					{
						// List.Remove drops only the first match, so when duplicates are allowed a
						// pair added twice still leaves one partner entry per extra copy here.
						l2.Remove(f);
						if (l2.Count == 0)
						{
							s2F.Remove(s);
						}
					}
				}

				// Done after the loop, since removing during the foreach over l would be pointless
				// and the whole entry goes anyway.
				f2S.Remove(f);
			}
		}

		/// <summary>
		/// Removes all mappings for the given TSecond key
		/// </summary>
		/// <param name="s">TSecond Key.</param>
		public void RemoveSecond(TSecond s)
		{
			lock (_synclock)
			{
				RemoveAllInternal(_secondToFirst, _firstToSsecond, s);
			}
		}

		/// <summary>
		/// Returns an object to use to lock the dictionary with
		/// </summary>
		public object SyncRoot 
		{
			get { return _synclock; }
		}
	}
}
