/*
 * Subscribes a client to the readable properties of one node chosen by PropArgs. GetProps resolves
 * the node, checks read permission, drops properties tagged $Password or not readable with the
 * user's keys, and optionally filters them by tag sets. Both PrepareSubscribes overloads treat a
 * null result as an empty array. The response overload also returns full value models sorted by
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.Services;

namespace MinoVel.Service.Models.Subscribe {
  class ParamSubscribeDesc : SubscribeDescBase<ValueSubscribe> {
    readonly PropArgs _args;

    public ParamSubscribeDesc(PropArgs args) {
      if (args == null) {
        throw new ArgumentNullException("args");
      }

      _args = args;
    }

    public static PropCache[] GetProps(PropArgs args, IWebCache webCache, IUser user) {
      var nodeId = args.GetNodeId();

      EPermissionType permission;
      var node = webCache.FindNode(nodeId, user.AccessKeys, out permission);
      if (node == null) {
        // A null return, meaning the node was not found or is not readable, becomes an empty array
        // in this class's callers, so no subscriptions result.
        return null;
      }

      if (!permission.HasFlag(EPermissionType.Read)) {
        return null;
      }

      IEnumerable<PropCache> props = node.Properties.Values.Where(p =>
        p.IsAllowed(EPermissionType.Read, user.AccessKeys)
        && p.HasNoTag("$Password")
      );

      // Если задан список внешних признаков, то выполнить фильтрацию свойств по ним
      if (args.Tags != null && args.Tags.Any()) {
        // Each entry of Tags is a tag set, and a property passes if it has all tags of at least
        // one set; for example, sets {A,B} and {C} keep a property tagged only C.
        props = props.Where(p => args.Tags.Any(at => p.HasAllTags(at.ToArray())));
      }

      return props.ToArray();
    }

    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId, out Object response)
    {
      var props = GetProps(_args, webCache, user) ?? new PropCache[0];

      response = props
            .Select(p => new FullValueReadModel(p))
            .OrderBy(p => p.DisplayName, new NumberedStringComparer(false))
            .ToArray()
          ;

      return props.GroupBy(p => p.Id, p => new ValueSubscribe(clientId, p.Format));
    }

    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId) {
      var props = GetProps(_args, webCache, user) ?? new PropCache[0];
      return props.GroupBy(p => p.Id, p => new ValueSubscribe(clientId, p.Format));
    }

    public override bool Equals(object obj) {
      if (obj == null) {
        return false;
      }

      if (ReferenceEquals(this, obj)) {
        return true;
      }

      if (obj.GetType() != GetType()) {
        return false;
      }

      return Equals((ParamSubscribeDesc)obj);
    }

    /// <summary>
    /// Node ids must match, and Props must be both null or both set with equal sequences; Tags are
    /// compared only when both sides are non-null.
    /// </summary>
    protected bool Equals(ParamSubscribeDesc other) {
      bool res = _args.GetNodeId() == other._args.GetNodeId();
      res &= (_args.Props == null) == (other._args.Props == null);
      if (res)
      {
        if (_args.Props != null && other._args.Props != null)
          res &= _args.Props.SequenceEqual(other._args.Props);
        if (_args.Tags != null && other._args.Tags != null)
          res &= _args.Tags.SequenceEqual(other._args.Tags);
      }
      return res;
    }

    public override Int32 GetHashCode() {
      if (_args == null) {
        return 0;
      }
      return _args.GetHashCode();
    }
  }
}
