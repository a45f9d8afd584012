/*
 * Keeps a tree of browse elements for the address space, plus an index from property GUID to each
 * property leaf, so that path lookups and value updates by id reach the same nodes. BuildCache
 * builds or refreshes the tree from a "Properties" collection, and UpdateCache then writes
 * incoming values into the indexed leaves. Browse lists the names under a path, filtered by level,
 * access rights and data type. GetItemID, FindChild and GetItem walk the tree from the root, which
 * only exists after BuildCache has run.
 */
using System;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Infrastructure.Tools;
using System.Collections;
using System.Runtime.InteropServices;
using MinoVel.Infrastructure;
using MinoVel.OPC.Infrastructure;

namespace MinoVel.OPCDA_
{
    /// <summary>
    /// A cache for a instance's whose contents correspond to the address space in some provider. 
    /// </summary>
    public class Cache
    {
        #region Internal Fields
        /// <summary>
        /// Index from property id to its leaf in the tree; Items hands out this same dictionary, so
        /// callers see later changes.
        /// </summary>
        private Dictionary<Guid,BrowseElement<NodeProperty>> _items = new Dictionary<Guid, BrowseElement<NodeProperty>>();
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the tags.
        /// </summary>
        /// <value>
        /// The tags.
        /// </value>
        public IReadOnlyDictionary<Guid, BrowseElement<NodeProperty>> Items
        {
            get
            {
                return _items;
            }
        }
        #endregion
        #region Private Fields
        /// <summary>
        /// Root of the tree; stays null until the first BuildCache call.
        /// </summary>
        private BrowseElement _addressSpace;
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the item ID.
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public BrowseElement GetItemID(string currentPath, string name)
        {
            // An empty path means the root; otherwise the path is resolved from the root, and the
            // name is then resolved from that element. For example, ("", "A") gives
            // root.Find("A").
            BrowseElement element = string.IsNullOrEmpty(currentPath) ? _addressSpace: _addressSpace.Find(currentPath);

            if (element == null)
                return null;

            return string.IsNullOrEmpty(name) ? element : element.Find(name);
        }

        /// <summary>
        /// Browses the specified current path.
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="dwBrowseFilterType">Type of the dw browse filter.</param>
        /// <param name="szFilterCriteria">The sz filter criteria.</param>
        /// <param name="vtDataTypeFilter">The vt data type filter.</param>
        /// <param name="dwAccessRightsFilter">The dw access rights filter.</param>
        /// <param name="hits">The hits.</param>
        public void Browse(
            string currentPath,
            OPCBROWSETYPE_ dwBrowseFilterType,
            string szFilterCriteria,
            short vtDataTypeFilter,
            OPCACCESSRIGHTS dwAccessRightsFilter,
            out List<String> hits)
        {
            BrowseElement element = null;

            // hits is assigned first, so callers get an empty list even on the early returns.
            hits = new List<String>();
            var items = new ArrayList();
            // Only string.Empty selects the root here; any other value, null included, goes
            // through Find.
            if (currentPath == string.Empty)
            {
                element = _addressSpace;
                if (element == null)
                    return;
                // The element's own Browse fills items with names, which are resolved again below
                // relative to that same element.
                _addressSpace.Browse(string.Empty, dwBrowseFilterType == OPCBROWSETYPE_.OPC_FLAT, items);
            }
            else
            {
                element = _addressSpace == null ? null : _addressSpace.Find(currentPath);
                if (element == null)
                    return;
                element.Browse(string.Empty, dwBrowseFilterType == OPCBROWSETYPE_.OPC_FLAT, items);
            }

            foreach (string name in items)
            {
                BrowseElement etmp = element.Find(name);
                // A leaf carrying NodeProperty data counts as an item; any other element counts as
                // a branch.
                bool isProperty = etmp is BrowseElement<NodeProperty>; 
                
                // filter level.
                if (dwBrowseFilterType == OPCBROWSETYPE_.OPC_FLAT)
                {
                    if (!isProperty)
                        continue;
                }
                else if ((dwBrowseFilterType == OPCBROWSETYPE_.OPC_BRANCH && isProperty) || (dwBrowseFilterType != OPCBROWSETYPE_.OPC_BRANCH && !isProperty))
                {
                    // OPC_BRANCH keeps only branches, and every other non-flat type keeps only
                    // leaves.
                    continue;
                }

                // filter access.
                if (dwAccessRightsFilter != 0 && isProperty)
                {
                    // Access filters apply only to leaves: asking for writeable drops read-only
                    // leaves.
                    if (((dwAccessRightsFilter & OPCACCESSRIGHTS.OPC_WRITEABLE) == OPCACCESSRIGHTS.OPC_WRITEABLE) && (etmp as BrowseElement<NodeProperty>).Data.ReadOnly)
                    {
                        continue;
                    }

                    // A nonzero filter with neither the readable nor the writeable bit set drops
                    // every leaf.
                    if ((dwAccessRightsFilter & (OPCACCESSRIGHTS.OPC_READABLE | OPCACCESSRIGHTS.OPC_WRITEABLE)) == 0)
                    {
                        continue;
                    }
                }

                // filter data type.
                if (vtDataTypeFilter != (short)VarEnum.VT_EMPTY && isProperty)
                {
                    // VT_EMPTY means no type filter. Otherwise the code is mapped with GetMwType
                    // and compared for equality, so VT_I4 keeps Int32 leaves, and an unmapped code
                    // becomes None and keeps only leaves of type None.
                    if (!((etmp as BrowseElement<NodeProperty>).Data.DataType == OPCConverter.GetMwType((VarEnum)vtDataTypeFilter)))
                    {
                        continue;
                    }
                }

                // A flat browse gives full item ids, which GetItemID and AddItems take at the root.
                hits.Add(dwBrowseFilterType == OPCBROWSETYPE_.OPC_FLAT ? etmp.BrowsePath : etmp.Name);
            }
        }

        /// <summary>
        /// Finds the child.
        /// </summary>
        /// <param name="currentPath">The current path.</param>
        /// <param name="name">The name.</param>
        /// <param name="child">The child.</param>
        public void FindChild(string currentPath, string name, out BrowseElement child)
        {
            // Joins the path and name with the separator and resolves the result from the root.
            child = _addressSpace.Find(currentPath + BrowseElement.Separator + name);
        }

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public NodeProperty GetItem(string path)
        {
            return GetItem(_addressSpace, path);
        }

        private NodeProperty GetItem(BrowseElement root, string path)
        {
            // StringSplitOptions.None keeps empty segments, so a doubled or leading separator
            // yields an empty name that must match a child exactly.
            string[] pathes = path.Split(new[] { BrowseElement.Separator }, StringSplitOptions.None);
            BrowseElement root2 = root;
            for (int i = 0; i < pathes.Length; i++)
            {
                // Descends one level per segment using a case-sensitive name match, and returns
                // null at the first segment with no match.
                root2 = root2.Children.FirstOrDefault(c => c.Name == pathes[i]);
                if (root2 == null)
                    return null;
            }
            // A path that ends on a branch yields null rather than data.
            var browseNode = root2 as BrowseElement<NodeProperty>;
            if (browseNode == null)
            {
                return null;
            }
            else
                return browseNode.Data;
        }

        internal void BuildCache(DynamicData dynamicData)
        {
            // The root is created once, and later calls refresh the same tree.
            if (_addressSpace == null)
                _addressSpace = new BrowseElement(null, null);
            var models = dynamicData.GetCollection<PropDto>("Properties");
            if (models == null)
                return;
            // Null entries are dropped so they neither count as present nor get inserted.
            models = models.Where(p => p != null).ToList();
            // Ids that are indexed but absent from the new collection are discarded. ToList fixes
            // this set before the loop removes entries from _items, which it is enumerating.
            var discarded = _items.Select(i => i.Key).Except(models.Select(p => p.Id)).Select(i => _items[i])
                .ToList();
            foreach (var p in discarded)
            {
                // Before removal the value becomes null with BAD quality at the current UTC time,
                // so anything still holding this NodeProperty, such as Item.PropertyRef, sees the
                // drop.
                p.Data.Value = PropertyValue.Create(p.Data.Id, ValueContainer.Create((object)null), DateTime.UtcNow,
                    Quality.BAD);
                _items.Remove(p.Data.Id);
                p.Remove();
            }
            
            // Unnamed properties are skipped here but still counted as present above, so an
            // existing leaf whose id comes back without a name is kept.
            foreach (var propertyDto in models.Where(pp => !String.IsNullOrEmpty(pp.Name)))
            {
                var obj =
                    _addressSpace.Insert(propertyDto.Path, propertyDto.Name,
                        new NodeProperty()
                        {
                            Id = propertyDto.Id,
                            DisplayName = propertyDto.Name,
                            Value = propertyDto.Value,
                            ReadOnly = propertyDto.ReadOnly,
                            DataType = propertyDto.DataType
                        });
                // The entry is overwritten, so when one collection has duplicate ids the last
                // one's element stays indexed.
                _items[propertyDto.Id] = obj;
            }            
            
            OpcDebug.debug(this, "items added to cache, items count=" + _items.Count);
        }

        internal void UpdateCache(DynamicData dynamicData)
        {
            // Values for ids not in the index are ignored. Only Value is replaced on the existing
            // NodeProperty, so Item.Changed sees the new UpdateTime.
            var pvs = dynamicData.GetCollection<PropertyValue>("PropertyValues");
            if (pvs == null)
                return;
            pvs = pvs.Where(p => p != null).ToList();
            foreach (var p in pvs)
            {
                BrowseElement<NodeProperty> ni;
                if (_items.TryGetValue(p.PropertyId, out ni))
                    ni.Data.Value = p;
            }
        }

        #endregion        
    }
}
