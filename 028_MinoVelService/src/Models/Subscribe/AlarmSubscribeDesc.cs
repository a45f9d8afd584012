/*
 * Collects subscriptions for every property tagged $AlarmInstance across the node tree visible to
 * the user's access keys. Both PrepareSubscribes overloads walk the tree the same way and yield
 * one group per alarm property. The overload with an output parameter also returns the current
 * alarm values, built in the same order, as the initial response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;

namespace MinoVel.Service.Models.Subscribe
{
  class AlarmSubscribeDesc : SubscribeDescBase<AlarmSubscribe>
  {
    /// <summary>
    /// Shared instance; because Equals compares only the runtime type, it equals any other
    /// AlarmSubscribeDesc.
    /// </summary>
    private static readonly AlarmSubscribeDesc _empty = new AlarmSubscribeDesc();
    public static AlarmSubscribeDesc Empty { get { return _empty; } }


    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId, out Object response)
    {
      var res = new List<IGrouping<Guid, PropertySubscribeBase>>();
      var alarms = new List<AlarmValue>();

      foreach (var n in webCache.GetFullTree(user.AccessKeys, true))
      {
        foreach (var prop in n.Properties.Values)
        {
          if (prop.HasTag(@"$AlarmInstance"))
          {                        
            alarms.Add(AlarmValue.Create(prop.Value, prop, n, securityProvider));

            // Grouping a one-item array by the captured property id and taking the first group
            // yields a group keyed by prop.Id that holds a single AlarmSubscribe for this client.
            res.Add(new[] {
                  new AlarmSubscribe(clientId),
                }.GroupBy(i => prop.Id).First());
          }
        }
      }

      response = alarms;
      return res;
    }

    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId)
    {
      var res = new List<IGrouping<Guid, PropertySubscribeBase>>();

      foreach (var n in webCache.GetFullTree(user.AccessKeys, true))
      {
        foreach (var prop in n.Properties.Values)
        {
          if (prop.HasTag(@"$AlarmInstance"))
          {
            res.Add(new[] {
                                new AlarmSubscribe(clientId),
                              }.GroupBy(i => prop.Id).First());
          }
        }
      }

      return res;
    }
    public override bool Equals(object obj)
    {
      if (obj == null || GetType() != obj.GetType())
      {
        return false;
      }
      return true;
    }
  }
}
