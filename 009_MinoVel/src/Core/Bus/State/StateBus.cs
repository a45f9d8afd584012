/*
 * Turns one bus message into delivery rules that say who receives it. Only a "StateChanged"
 * message yields rules. If its data names a "ConnectionId", it goes to the connection with that
 * Id; otherwise it goes to every other connection that is an IStateServer. Any other type gives an
 * empty list, and a null argument gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Bus.State;
using MinoVel.Core.Bus.Common;
using log4net;
using MinoVel.Infrastructure.Protocol;

namespace MinoVel.Core.Bus.State
{
    public sealed class StateBus: IMessageManager
    {
        private readonly ILog _logger;
        public StateBus(string name)
        {
            _logger = LogManager.GetLogger(string.Format("StateMessageHandler[{0}]",name));
        }
        public IEnumerable<DeliveryRule> Rule(Message message, IBusConnection[] connections, IBusConnection sender)
        {
            // When any argument is missing, callers get null rather than an empty list.
            if (message == null || connections == null || sender == null) return null;

            var res = new List<DeliveryRule>();
            switch (message.Type)
            {
                case "StateChanged":
                    {
                        var serverId = message.Data.GetString("ConnectionId");
                        // An empty Id counts as unspecified, the same as null.
                        if (string.IsNullOrEmpty(serverId))//если не указан то ослыаем всем
                        {
                            foreach (var c in connections)
                            {
                                // The sender never gets its own state back, and connections that
                                // are not state servers are skipped.
                                if (c==sender || !(c is IStateServer)) continue;
                                _logger.DebugFormat("Отправляем сосотояние от {0} к {1}", sender.DisplayName,c.DisplayName);
                                res.Add(new DeliveryRule(sender, c, message));
                            }
                        }else//если указан получателя то шлем только ему
                        {
                            // With duplicate Ids only the first match is used, and no match leaves
                            // the result empty; this target is not checked for IStateServer.
                            var con = connections.FirstOrDefault(c => c.Id == serverId);
                            if (con != null)
                            {
                                _logger.DebugFormat("Отправляем сосотояние от {0} к {1}", sender.DisplayName, con.DisplayName);
                                res.Add(new DeliveryRule(sender, con, message));
                            }
                        }
                        break;
                    }
            }
            
            return res;
        }
    }
}
