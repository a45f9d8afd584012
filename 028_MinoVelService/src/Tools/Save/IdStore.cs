/*
 * Maps client-side string ids to Guids and remembers each mapping, so repeated lookups of the same
 * string return the same Guid. A string that parses as a Guid maps to that Guid; any other string
 * gets a new random one. AddOrUpdate overrides an entry, and a lock guards the dictionary.
 */
using System;
using System.Collections.Generic;
using Beldeno.Tools;

namespace MinoVel.Service.Tools.Save
{
    internal class IdStore
    {
        public Guid GetId(string clientId)
        {
            if (String.IsNullOrEmpty(clientId))
                throw new ArgumentNullException("clientId");
            Guid result;
            lock (_idReplaceLocker)
            {
                if (!_idReplace.TryGetValue(clientId, out result))
                {
                    // Example: "tmp-1" does not parse, so its first lookup stores a new Guid and
                    // later lookups return that stored Guid.
                    if (!Guid.TryParse(clientId, out result))
                        result = Guid.NewGuid();
                    _idReplace.Add(clientId, result);
                }
            }
            return result;
        }

        public void AddOrUpdate(string id, Guid guid)
        {
            lock (_idReplaceLocker)
            {
                _idReplace.AddOrUpdate(id, guid);
            }
        }

        private readonly Dictionary<string, Guid> _idReplace = new Dictionary<string, Guid>();
        private readonly object _idReplaceLocker = new object();
    }
}
