/*
 * Flattens a node's presentation definition into one dictionary whose keys are dotted, indexed
 * paths such as "Pumps[0].Level", for a client template to bind to. FindPresProps walks the
 * presentation's properties, handling each kind either in place or through a helper. The single
 * and list presentation helpers call FindPresProps again on other nodes and prefix the results, so
 * nested presentations become longer key paths. List-of-property entries are held back until the
 * loop ends, then grouped by alias and resolved against one shared, sorted child array.
 * PrepareReportData later fills the PresPropValue objects produced here with history values
 * according to each one's ArchType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Core;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;

namespace MinoVel.Service.Tools
{
    /// <summary>
    /// HELPER FUNCTIONS TO GET KEY-VALUE BASED PRESENTATION FOR NODE
    /// </summary>
    internal static class PresentationHelper
    {
        /// <summary>
        /// Builds the key-value map for presItem rendered on nodeSource; rootTmpl is the node the
        /// outermost call started from and is passed unchanged through recursive calls. Returns an
        /// empty map when presItem is null, otherwise always includes "$object".
        /// </summary>
        public static Dictionary<string, Object> FindPresProps(PresCache presItem, HierarchyItem<NodeCache> nodeSource, HierarchyItem<NodeCache> rootTmpl = null)
        {
            Dictionary<string, Object> props = new Dictionary<string, Object>();

            if (presItem == null)
                return props;

            props.Add("$object", GetObjectDesc(nodeSource.Data));

            // DynamicListProp entries cannot be resolved one at a time, because entries sharing an
            // alias must index the same children; they are collected here and handled after the
            // loop.
            List<PresentationProperty> dynListPresInfo = new List<PresentationProperty>();
            if (presItem.Properties != null)
            {
                foreach (PresentationProperty prop in presItem.Properties)
                {
                    if (prop.PropType == EPresPropType.Static)
                    {
                        // stats property
                        PropCache foundProp = null;
                        // A static property without a NodePropertyId is skipped silently, as is
                        // one whose id is not found in the node collection.
                        if (prop.NodePropertyId != null)
                            foundProp = FindProperty(prop.NodePropertyId.Value, nodeSource);
                        if (foundProp != null)
                        {
                            // With an alias the value is stored as the first element of that alias
                            // list, e.g. alias "Tank" and name "Volume" give the key
                            // "Tank[0].Volume".
                            if (String.IsNullOrEmpty(prop.AliasObjectName))
                                props.AddOrUpdate(prop.Name, GetPropDesc(foundProp, prop.PropArchType));
                            else
                                props.AddOrUpdate(prop.AliasObjectName + "[0]." + prop.Name, GetPropDesc(foundProp, prop.PropArchType));
                        }
                    }
                    else if (prop.PropType == EPresPropType.DynamicSinglePres)
                    {
                        // single node's presentation
                        var dynSingleProps = GetDynSinglePres(prop, nodeSource, rootTmpl);
                        props.AddOrUpdateRange(dynSingleProps);
                    }
                    else if (prop.PropType == EPresPropType.DynamicListPres)
                    {
                        // node's presentation list
                        var dynListProps = GetDynListPres(prop, nodeSource, rootTmpl);
                        props.AddOrUpdateRange(dynListProps);
                    }
                    else if (prop.PropType == EPresPropType.DynamicListProp)
                    {
                        // node's properties list
                        dynListPresInfo.Add(prop);
                    }
                    else if (prop.PropType == EPresPropType.SinglePresLink)
                    {
                        // single link to node's pres
                        var singleLinkProps = GetSinglePresLink(prop, rootTmpl ?? nodeSource);
                        // Links are looked up from the outermost node when one is known, so a
                        // nested presentation can link to nodes outside its own subtree.
                        props.AddOrUpdateRange(singleLinkProps);
                    }
                    else if (prop.PropType == EPresPropType.ListPresLink)
                    {
                        // list of links to node's pres
                        var listOfLinksProps = GetListPresLink(prop, nodeSource);
                        props.AddOrUpdateRange(listOfLinksProps);
                    }
                }
            }

            // adding properties lists from differents levels
            var groupedInfos = dynListPresInfo.Where(d => !String.IsNullOrEmpty(d.AliasObjectName)).GroupBy(d => d.AliasObjectName);
            foreach (var propInfos in groupedInfos)
            {
                PresentationProperty[] infos = propInfos.ToArray();
                if (infos.Any())
                {
                    PresentationProperty[] ownInfos = infos.Where(s => s.RelaitiveType == ERelaitiveType.Self).ToArray();
                    string[] childTags = ownInfos.Where(s => !String.IsNullOrEmpty(s.NodeSource)).Select(s => s.NodeSource).Distinct().ToArray();
                    // Children are the nodes in the collection, other than the source itself,
                    // carrying any of the own-entry tags, sorted by display name with
                    // NumberedStringComparer. The index of a child in this array becomes its list
                    // index for both own and parent entries, so both groups of keys for one child
                    // share the same "Alias[i]" prefix.
                    HierarchyItem<NodeCache>[] children = nodeSource.GetCollection()
                                                            .Where(n => n.Data.Id != nodeSource.Data.Id && n.Data.HasTag(childTags))
                                                            .OrderBy(h => h.Data.DisplayName, new NumberedStringComparer())
                                                            .ToArray();

                    props.AddOrUpdateRange(GetDynListOwnProps(ownInfos, propInfos.Key, children)); // properties grouped by subnode path
                    
                    var parentInfos = infos.Where(s => s.RelaitiveType == ERelaitiveType.Parent);

                    props.AddOrUpdateRange(GetDynListParentProps(parentInfos, propInfos.Key, children)); // properties grouped by parents names
                }
            }

            return props;
        }

        /// <summary>
        /// Returns the first PropCache with this id found in any node of the source's collection,
        /// in collection order, or null when none has it.
        /// </summary>
        private static PropCache FindProperty(Guid propId, HierarchyItem<NodeCache> nodeSource)
        {
            IEnumerable<NodeCache> nodes = nodeSource.GetCollectionData();
            foreach (var currN in nodes)
            {
                if (currN.Properties != null)
                {
                    PropCache prop = currN.Properties.GetValueOrDefault(propId);
                    if (prop != null)
                        return prop;
                }
            }
            return null;
        }

        #region dynamic key-value props calculation

        /// <summary>
        /// Returns an anonymous object holding only the display name, id and parent id, used as the
        /// "$object" entry at every level.
        /// </summary>
        public static Object GetObjectDesc(NodeCache node)
        {
            return new
            {
                DisplayName = node.DisplayName,
                Id = node.Id,
                ParentId = node.ParentId
            };
        }

        /// <summary>
        /// ArchType chosen here decides later in PrepareReportData whether the value becomes the
        /// full history or a single picked value.
        /// </summary>
        public static PresPropValue GetPropDesc(PropCache property, EPropArchType archType = EPropArchType.Current)
        {
            return new PresPropValue(property) { ArchType = archType};
        }

        /// <summary>
        /// Renders one fixed presentation of one linked node under the prefix "Name."; an unknown
        /// node or presentation id yields an empty map rather than an error.
        /// </summary>
        private static Dictionary<string, Object> GetDynSinglePres(PresentationProperty prop, HierarchyItem<NodeCache> source, HierarchyItem<NodeCache> rootTmpl)
        {
            var n = source.GetCollection().FirstOrDefault(d => d.Data.Id == prop.LinkedNodeId);
            if (n == null)
                return new Dictionary<string, Object>();
            
            var pres = n.Data.Presentations.FirstOrDefault(p => p.Id == prop.NodePresentationId);
            if (pres == null)
                return new Dictionary<string, Object>();

            string name = prop.Name + ".";
            var vals = FindPresProps(pres, n, rootTmpl ?? source);

            var fullNamedProps = ConcatPropNames(name, vals);
            // The template URL lets the client load the original template for this nested
            // presentation next to its data.
            fullNamedProps.Add(name + "TemplateUrl", String.Format("Tree/GetPresentationTemplate?templateId={0}", pres.OriginalTemplateId));
            return fullNamedProps;
        }

        /// <summary>
        /// Renders a list of nested presentations. When a node tag or presentation tag is given,
        /// matching nodes are searched in the collection; otherwise only direct children are listed
        /// with a minimal description.
        /// </summary>
        private static Dictionary<string, Object> GetDynListPres(PresentationProperty prop, HierarchyItem<NodeCache> source, HierarchyItem<NodeCache> rootTmpl)
        {
            var dynamicProps = new Dictionary<string, Object>();
            if (!String.IsNullOrWhiteSpace(prop.PresentationSource) || !String.IsNullOrWhiteSpace(prop.NodeSource))
            {
                // With an empty NodeSource every node except the source is a candidate, filtered
                // only by whether it has a matching presentation.
                var nodes = source.GetCollection()
                                    .Where(n => n != source && (String.IsNullOrEmpty(prop.NodeSource) || n.Data.HasTag(prop.NodeSource)))
                                    .OrderBy(h => h.Data.DisplayName, new NumberedStringComparer())
                                    .ToArray();
                // The counter advances only when a presentation is actually rendered, so skipped
                // nodes leave no gaps; e.g. three nodes where the middle one lacks a match give
                // indices 0 and 1.
                int currNumber = 0;
                foreach (var n in nodes)
                {
                    if (n.Data.Presentations == null)
                        continue;

                    // Without a presentation tag the node's default presentation is used; with
                    // one, the first presentation carrying that tag.
                    var pres = n.Data.Presentations.FirstOrDefault(pr => String.IsNullOrEmpty(prop.PresentationSource) ? pr.IsDefault : pr.HasTag(prop.PresentationSource));
                    if (pres == null)
                        continue;

                    // E.g. name "Pumps" and counter 1 give the prefix "Pumps[1].", so a nested
                    // "$object" becomes "Pumps[1].$object".
                    var outerDataKey = String.Format("{0}[{1}].", prop.Name, currNumber);
                    var c = FindPresProps(pres, n, rootTmpl ?? source);

                    dynamicProps.AddRange(ConcatPropNames(outerDataKey, c));
                    dynamicProps.Add(outerDataKey + "TemplateUrl", String.Format("Tree/GetPresentationTemplate?templateId={0}", pres.OriginalTemplateId));
                    currNumber++;
                }
            }
            else
            { // get presentations by only child's type
                // Here the index is the child's position, so every direct child gets an entry with
                // icon URL, display name and id under "Name[i].$object.".
                var childs = source.Children.ToList();
                for (int i = 0; i < childs.Count; i++)
                {
                    NodeCache child = childs[i].Data;
                    var outerDataKey = String.Format("{0}[{1}]", prop.Name, i) + ".$object";
                    dynamicProps.Add(outerDataKey + ".Icon", String.Format("Tree/GetTreeNodeIcon?id={0}", child.Id));
                    dynamicProps.Add(outerDataKey + ".DisplayName", child.DisplayName);
                    dynamicProps.Add(outerDataKey + ".Id", child.Id);
                }
            }
            return dynamicProps;
        }

        /// <summary>
        /// For each child at index i, adds its "$object" and, for each own entry whose NodeSource
        /// tag the child carries, the first of the child's properties tagged with that entry's
        /// PropertySource. Entries whose tag is missing or that find no property add nothing.
        /// </summary>
        private static Dictionary<string, Object> GetDynListOwnProps(PresentationProperty[] props, string objectName, HierarchyItem<NodeCache>[] childrens)
        {
            var dynamicProps = new Dictionary<string, Object>();

            for (int i = 0; i < childrens.Length; i++)
            {
                HierarchyItem<NodeCache> currentChild = childrens[i];
                var innerKey = String.Format("{0}[{1}]", objectName, i);
                dynamicProps.Add(innerKey + ".$object", GetObjectDesc(currentChild.Data));

                foreach (var prop in props)
                {
                   if (currentChild.Data.HasTag(prop.NodeSource))
                   {
                       var propVal = currentChild.Data.Properties.Values.FirstOrDefault(t => t.HasTag(prop.PropertySource));
                       if (propVal != null)
                           dynamicProps.Add(String.Format("{0}.{1}", innerKey, prop.Name), GetPropDesc(propVal, prop.PropArchType));
                   }
                }
            }

            return dynamicProps;
        }

        /// <summary>
        /// Resolves values from an ancestor of each child instead of the child itself, keying them
        /// under the same "Alias[i]" prefix as GetDynListOwnProps.
        /// </summary>
        private static Dictionary<string, Object> GetDynListParentProps(IEnumerable<PresentationProperty> parentProps, string objectName, HierarchyItem<NodeCache>[] children)
        {
            var dynamicProps = new Dictionary<string, Object>();
            // Grouping by tag and level range means FindParent runs once per child for each
            // distinct search, not once per entry.
            var propsBySources = parentProps.GroupBy(p => new { p.NodeSource, p.MaxLevel, p.MinLevel });
            foreach (var prop in propsBySources)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    HierarchyItem<NodeCache> currentChild = children[i];
                    // A missing MinLevel means the child itself may match; a missing MaxLevel
                    // means the walk goes up to the root.
                    var foundParent = FindParent(currentChild, prop.Key.NodeSource, prop.Key.MinLevel ?? 0, prop.Key.MaxLevel ?? int.MaxValue);
                    if (foundParent != null)
                    {
                        var innerKey = String.Format("{0}[{1}]", objectName, i);
                        foreach (var p in prop)
                        {
                            var propVal = foundParent.Properties.Values.FirstOrDefault(d => d.HasTag(p.PropertySource));
                            if (propVal != null)
                                dynamicProps.Add(String.Format("{0}.{1}", innerKey, p.Name), GetPropDesc(propVal, p.PropArchType));
                        }
                    }
                }
            }
            return dynamicProps;
        }

        #endregion


        #region links between presentations

        /// <summary>
        /// Returns only the ids a client needs to open the linked presentation, "Name.NodeId" and
        /// "Name.PresentationId", or an empty map when either id is not found.
        /// </summary>
        private static Dictionary<string, Object> GetSinglePresLink(PresentationProperty prop, HierarchyItem<NodeCache> source)
        {
            var n = source.GetCollection().FirstOrDefault(d => d.Data.Id == prop.LinkedNodeId);
            if (n == null)
                return new Dictionary<string, Object>();

            var pres = n.Data.Presentations.FirstOrDefault(p => p.Id == prop.NodePresentationId);
            if (pres == null)
                return new Dictionary<string, Object>();

            var res = new Dictionary<string, Object>();
            res.Add(prop.Name + ".NodeId", n.Data.Id);
            res.Add(prop.Name + ".PresentationId", pres.Id);
            return res;
        }

        /// <summary>
        /// Uses the same node and presentation selection and contiguous numbering as
        /// GetDynListPres, but emits only id pairs per match. Without any tag it returns an empty
        /// map instead of listing children.
        /// </summary>
        private static Dictionary<string, Object> GetListPresLink(PresentationProperty prop, HierarchyItem<NodeCache> source)
        {
            var res = new Dictionary<string, Object>();
            if (!String.IsNullOrWhiteSpace(prop.PresentationSource) || !String.IsNullOrWhiteSpace(prop.NodeSource))
            {
                var nodes = source.GetCollection()
                                    .Where(n => n != source && (String.IsNullOrEmpty(prop.NodeSource) || n.Data.HasTag(prop.NodeSource)))
                                    .OrderBy(h => h.Data.DisplayName, new NumberedStringComparer())
                                    .ToArray();
                int currNumber = 0;
                foreach (var n in nodes)
                {
                    if (n.Data.Presentations == null)
                        continue;

                    var pres = n.Data.Presentations.FirstOrDefault(pr => String.IsNullOrEmpty(prop.PresentationSource) ? pr.IsDefault : pr.HasTag(prop.PresentationSource));
                    if (pres == null)
                        continue;

                    var outerDataKey = String.Format("{0}[{1}]", prop.Name, currNumber);
                    res.Add(outerDataKey + ".NodeId", n.Data.Id);
                    res.Add(outerDataKey + ".PresentationId", pres.Id);
                    currNumber++;
                }
            }
            return res;
        }
        #endregion

        #region additional helpers

        /// <summary>
        /// Walks from the child upward and returns the first node carrying parentTag whose distance
        /// is at least minLevel, or null when the root or maxLevel is passed first.
        /// </summary>
        private static NodeCache FindParent(HierarchyItem<NodeCache> childNode, String parentTag, int minLevel, int maxLevel)
        {
            int level = 0;
            var currParent = childNode;
            NodeCache foundNode = null;
            while (true)
            {
                if(currParent == null)
                    break;

                // Level 0 is the child itself. With minLevel 1 and maxLevel 2 the child is skipped
                // even if tagged, the parent and grandparent are tested, and the walk stops when
                // the level reaches 3.
                if (currParent.Data.HasTag(parentTag) && level >= minLevel)
                {
                    foundNode = currParent.Data;
                    break;
                }

                level++;

                // The check follows the increment, so a node exactly at maxLevel is still tested
                // before the loop ends.
                if (level > maxLevel)
                    break;

                currParent = currParent.Parent;
            }

            return foundNode;
        }

        /// <summary>
        /// Returns a new map with name prepended to every key, e.g. "Pumps." and "Level" give
        /// "Pumps.Level"; a null input gives an empty map.
        /// </summary>
        private static Dictionary<string, Object> ConcatPropNames(String name, Dictionary<string, Object> props)
        {
            var concatProps = new Dictionary<string, Object>();
            if (props != null)
            {
                foreach (var val in props)
                {
                    concatProps.Add(name + val.Key, val.Value);
                }
            }
            return concatProps;
        }

        /// <summary>
        /// Fills each property descriptor in place from raw history rows grouped by PropertyId.
        /// Descriptors with no matching rows are left untouched.
        /// </summary>
        public static void PrepareReportData(IEnumerable<PropertyValue> rawValues, IEnumerable<PresPropValue> props, DateTime start, DateTime end)
        {
            var historyByProps = rawValues.GroupBy(r => r.PropertyId).ToDictionary(g => g.Key, g => g.ToArray());
            foreach (var prop in props)
            {
                // Groups are never empty, so when rows exist the loop below always sets currentVal
                // before InitByValue is called.
                var propValues = historyByProps.GetValueOrDefault(prop.Id);
                if (propValues != null)
                {
                    // Archive descriptors receive the whole group of rows in input order with no
                    // filtering by start or end.
                    if (prop.ArchType == EPropArchType.Archive)
                        prop.Values = propValues;
                    else
                    {
                        PropertyValue currentVal = null;
                        foreach (var val in propValues)
                        {
                            // The first row starts as the candidate whatever its time, then later
                            // rows can only replace it with a newer one that passes the type's
                            // test.
                            if(currentVal == null)
                                currentVal = val;

                            // Current takes the newest row overall. The period types accept only
                            // rows inside their range, e.g. for LastForPeriod with rows at 10:00,
                            // 12:00 and 14:00 and end 13:00, the candidate becomes 12:00 and the
                            // 14:00 row is rejected.
                            if(prop.ArchType == EPropArchType.Current && val.CreationTime > currentVal.CreationTime)
                                currentVal = val;
                            else if (prop.ArchType == EPropArchType.FirstForPeriod && val.CreationTime <= end && val.CreationTime >= start && val.CreationTime > currentVal.CreationTime)
                                currentVal = val;
                            else if (prop.ArchType == EPropArchType.LastForPeriod && val.CreationTime <= end && val.CreationTime > currentVal.CreationTime)
                                currentVal = val;
                        }
                        prop.InitByValue(currentVal, prop.DataType, prop.Format);
                    }
                }
            }
        }

        #endregion
    }
}
