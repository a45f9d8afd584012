/*
 * Turns CSV rows into a tree of nodes with properties and attributes, returned as add operations.
 * LoadCSV streams rows lazily from the parser into FillBranch, which reads the row kind from the
 * first column and tags from the second. Leading empty cells from the third column on give a
 * depth, and a list holding the latest node at each depth decides parents. Property and attribute
 * rows attach to earlier rows, so row order matters.
 */
using MinoVel.Core.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using MinoVel.Entities.Common;
using MinoVel.Entities;
using MinoVel.Infrastructure.Tools;
using Microsoft.VisualBasic.FileIO;

namespace MinoVel.ChannelHost.Utils
{
    public static class ExcelTools
    {      

        static void releaseObject(object obj)
        {
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch { }
            finally
            {
                GC.Collect();
            }
        }

        public static NodeDomainOperation[] LoadCSV(TextFieldParser csvparser, Guid parentId)
        {
            // Rows are read only as FillBranch enumerates them, so the parser must stay open for
            // the whole call.
            return FillBranch(GetValuableData(csvparser), parentId);
        }

        static IEnumerable<string[]> GetValuableData(TextFieldParser csvparser)
        {
            while (!csvparser.EndOfData)
            {
                yield return csvparser.ReadFields();
            }
        }

        static NodeDomainOperation[] FillBranch(IEnumerable<string[]> values, Guid parentId)
        {
            // objects is the current ancestor chain, one node per depth; entities collects every
            // node in row order.
            var objects = new List<Node>();
            var entities = new List<Node>();
            Node curObj = null;
            // curProp outlives its row so later attribute rows can target the last property read.
            NodeProperty curProp = null;

            foreach (string[] s in values.Where(s => !string.IsNullOrWhiteSpace(s[0])))
            {
                string firstValue = s[0];
                Guid entityId = Guid.NewGuid();
                // Example: a tag cell "a, b,a" yields tags a and b, both pointing at this row's
                // id.
                var tags = s[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t=>t.Trim()).Distinct().Select(t => new Tag { Id = Guid.NewGuid(), Name = t, SourceId = entityId }).ToList();

                // i counts empty cells from column 2 up to the first non-empty one, giving the
                // row's depth.
                int i = 0;
                for (int j = 2; j < s.Length; j++)
                {
                    if (string.IsNullOrEmpty(s[j]))
                    {
                        i++;
                        continue;
                    }

                    switch (firstValue)
                    {
                        case "Объект":
                            {
                                // Example: with chain [A, B, C] and i = 1, the chain is cut to
                                // [A], the new node gets parent A and the chain becomes [A, new];
                                // at i = 0 the parent is parentId.
                                objects = objects.Take(i).ToList();
                                Guid parentEntityId = i > 0 && objects.Count > 0 ? objects.Last().Id : parentId;
                                curObj = new Node { Id = entityId, DisplayName = s[j], Tags = tags, ParentId = parentEntityId };
                                objects.Add(curObj);
                                entities.Add(curObj);
                                curObj = null;
                            }
                            break;
                        case "Свойство":
                            {
                                // A property needs a depth of at least one and an ancestor at that
                                // depth; it belongs to objects[i - 1].
                                if (objects.Count < i || i == 0) continue;
                                Node entity = objects[i - 1];
                                var attributes = new Dictionary<string, string>();
                                // Attribute pairs start two cells after the name, past the value
                                // cell; a key counts only if it ends with '=' and has a non-empty
                                // value, and an empty key ends the list.
                                int k = j + 2;
                                while (k < s.Length - 1)
                                {
                                    string key = s[k];
                                    string val = s[k+1];
                                    if (string.IsNullOrEmpty(key)) break;
                                    if (key[key.Length - 1] == '=' && !string.IsNullOrEmpty(val))
                                    {
                                        attributes.Add(key.Substring(0, key.Length - 1), val);
                                    }
                                    k += 2;
                                }

                                string strType;
                                // DataType picks the value type, Single when absent; it is removed
                                // below so it is not stored as an ordinary attribute.
                                EDataType type = attributes.TryGetValue("DataType", out strType) ? TypeHelper.GetTypeDescriptionFromString(strType) : EDataType.Single;
                                var value = j + 1 < s.Length && !string.IsNullOrEmpty(s[j+1]) ? ValueContainer.Parse(s[j + 1], type) : ValueContainer.CreateDefault(type);
                                curProp = new NodeProperty { Id = entityId, DisplayName = s[j], Tags = tags, Value = PropertyValue.Create(entityId, value), NodeId = entity.Id, DataType = type };
                                attributes.Remove("DataType");
                                curProp.Attributes = attributes.Select(av => new AttributeItem { Id = Guid.NewGuid(), SourceId = entityId, Name = av.Key, StringVal = av.Value });

                                if(entity.Properties == null) entity.Properties = new List<NodeProperty> { curProp };
                                else entity.Properties = entity.Properties.Concat(new List<NodeProperty> { curProp });
                            }
                            break;
                        case "Атрибут":
                            // Attribute rows apply to the most recent property, whatever their
                            // depth.
                            if (curProp != null && j + 1 < s.Length) EntityHelper.SetAttrValue(curProp, s[j], s[j + 1]);
                            break;
                    }
                    // Only the first non-empty cell of each row is handled.
                    i = 0;
                    break;
                }
            }

            // Properties are not returned as separate operations; they travel inside their node's
            // Properties.
            return entities.Select(n => new NodeDomainOperation(DomainOperation.ParseAdd(n), n.Id)).ToArray();
        }
    }
}
