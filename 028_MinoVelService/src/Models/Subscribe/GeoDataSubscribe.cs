/*
 * Selects nodes tagged $GeoPoint, either for a given node or across all objects the user may
 * access, and subscribes to their coordinate and sensor properties. The response overload builds
 * one dictionary per node with coordinates and optional online and voltage descriptions, and
 * subscribes exactly the properties it included. The other overload picks properties by tag alone.
 * Descriptors are equal when their NodeId matches, so two descriptors with a null NodeId are
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities;
using MinoVel.Entities.Interfaces;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Tools;

namespace MinoVel.Service.Models.Subscribe {
  class GeoDataSubscribeDesc : SubscribeDescBase<ValueSubscribe> {
    public GeoDataSubscribeDesc(Guid? nodeId) {
      NodeId = nodeId;
    }

    public Guid? NodeId { get; private set; }

    /// <summary>
    /// With a node id, only the objects allowed for that node are searched; without one, all
    /// objects reachable with the user's access keys are searched.
    /// </summary>
    public static IEnumerable<NodeCache> GetGeoObjects(Guid? nodeId, IWebCache webCache, IUser user) {
      var objects = nodeId.HasValue 
        ? webCache.GetAllowedObjects(nodeId.Value, user.AccessKeys)
        : webCache.GetObjects(user.AccessKeys, true)
      ;
      return objects.Where(n => n.HasTag(@"$GeoPoint"));
    }

    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId, out Object response) {
      var geoObjects = GetGeoObjects(NodeId, webCache, user);
      
      var geoInfo = new List<Object>();
      // Collects every property that ends up in a response item, so the subscription set matches
      // what the client was sent.
      var temp = new List<PropCache>();
      foreach (var n in geoObjects) {
        var coordinateX = n.Properties.Values.FirstOrDefault(p => p.HasTag(@"$GeoCoordX"));
        var coordinateY = n.Properties.Values.FirstOrDefault(p => p.HasTag(@"$GeoCoordY"));
        // Nodes lacking either coordinate property are left out of both the response and the
        // subscriptions.
        if (coordinateX == null || coordinateY == null)
          continue;

        var item = new Dictionary<String, Object> {
          { @"$object", PresentationHelper.GetObjectDesc(n) },
          { @"Latitude", PresentationHelper.GetPropDesc(coordinateX) },
          { @"Longitude", PresentationHelper.GetPropDesc(coordinateY) },
          {@"Type", n.HasTag(@"$GeoPoint") ? @"Point" : @"None" }
        };
        temp.Add(coordinateX);
        temp.Add(coordinateY);

        // The tag strings are matched as they stand; the first property carrying both this tag and
        // GeoData becomes the Online entry.
        var online = n.Properties.Values.FirstOrDefault(p => p.HasAllTags(@"Датчик на связи", @"GeoData"));
        if (online != null) {
          item.Add("Online", PresentationHelper.GetPropDesc(online));
          temp.Add(online);
        }

        var u = n.Properties.Values.FirstOrDefault(p => p.HasAllTags(@"Напряжение", @"GeoData"));
        if (u != null) {
          item.Add("Voltage", PresentationHelper.GetPropDesc(u));
          temp.Add(u);
        }

        geoInfo.Add(item);
      }
      
      response = geoInfo;

      // A property id that appears more than once in temp becomes one group with several
      // ValueSubscribe entries, each using the property's format.
      return temp.GroupBy(p => p.Id, p => new ValueSubscribe(clientId, p.Format));
    }

    public override IEnumerable<IGrouping<Guid, PropertySubscribeBase>> PrepareSubscribes(IWebCache webCache, ISecurityProvider securityProvider, IUser user, string clientId) {
      var geoObjectProps = GetGeoObjects(NodeId, webCache, user).SelectMany(p => p.Properties.Values);
      return geoObjectProps.Where(p => p.HasTag(@"$GeoCoordX", @"$GeoCoordY", @"GeoData")).GroupBy(p => p.Id, p => new ValueSubscribe(clientId, p.Format));
    }

    public override bool Equals(Object obj) {
      if (obj == null)
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      if (obj.GetType() != GetType())
        return false;

      return Equals((GeoDataSubscribeDesc)obj);
    }

    protected bool Equals(GeoDataSubscribeDesc other) {
      return NodeId.Equals(other.NodeId);
    }

    public override Int32 GetHashCode() {
      return NodeId.GetHashCode();
    }
  }

  class GeoPoint {
    public String Type { get { return @"Point"; } }
    public Double Latitude { get; set; }
    public Double Longitude { get; set; }
  }
}
