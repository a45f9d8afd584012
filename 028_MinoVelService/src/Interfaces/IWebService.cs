/*
 * Exposes the web folder path and the tree, data, command and event bus clients, so service code
 * can reach all of them through one interface.
 */
using MinoVel.Core.Bus.Data;
using MinoVel.Core.Bus.Event;
using MinoVel.Core.Bus.Tree;
using MinoVel.Entities.Common;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Service.Interfaces
{
    public interface IWebService
    {
        string WebFolder { get; }

        ITreeClient TreeClient { get; }

        IDataClient DataClient { get; }
        IDataServer CommandServer { get; }


        IEventClient EventClient { get; }

    }
}
