/*
 * Builds the full edit view of a node's properties: each one's stored settings, its live and
 * template values, its channel binding, its alarm thresholds and its access list. CreateModels is
 * the entry point. For every property it looks up the matching property template and either runs
 * the private constructor or returns a placeholder. The constructor copies plain fields first,
 * then resolves the binding, then runs the numeric or boolean alarm setup depending on data type,
 * and last builds the access list. Both the binding and the alarm steps match template tasks
 * against TemplateId, so that field must be set before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core;
using MinoVel.Core.Common;
using MinoVel.Core.Tools;
using MinoVel.Entities;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Hierarchy;
using MinoVel.Infrastructure.Security;
using MinoVel.Infrastructure.Value;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.Cache;
using MinoVel.Service.Models.ViewModels.Read;
using MinoVel.Service.ViewModels.Edit;
using Beldeno.Tools;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    /// <summary>
    /// Adds access control, tag lists, a bind path and a node id to the base edit model; filled
    /// instances come from CreateModels, or from CreateEmptyProp when no template matches.
    /// </summary>
    public class FullPropEditModel : PropEditModel
    {
        /// <summary>
        /// Models built by the private constructor get an empty array here when
        /// CreateForNodeProperty returns null; the public constructor and CreateEmptyProp leave it
        /// unset.
        /// </summary>
        public IEnumerable<FullAccessControlModel> AccessControlList { get; set; }

        public FullPropEditModel()
        {

        }

        /// <summary>
        /// innerTemplate is passed on to the alarm bindings, where it forces LockEditBinding on for
        /// any bound threshold.
        /// </summary>
        private FullPropEditModel(NodeProperty model, NodePropertyTemplate propTmpl, Node propertyOwner,
            NodeHierarchy node, INodeTemplate nodeTemplate, INativeTemplateProvider templateProvider,
            IWebCache webCache, ISecurityProvider securityProvider, bool innerTemplate)
        {
            Id = model.Id.ToString();
            NodeId = model.NodeId;
            DisplayName = model.DisplayName;
            DataType = model.DataType;
            TemplateId = model.TemplateId.ToString();
            // Value comes from the live cache entry and TemplatedValue from the template's default
            // container; either is an empty string when nothing can be formatted.
            Value = GetValue(model.Id, model.DataType, webCache);
            TemplatedValue = GetTemplatedValue(propTmpl.PropertyDataType, propTmpl.ValueContainer);
            UpdateValueMode = propTmpl.UpdateValueMode;
            // With null Tags, NotNull keeps its default instead of being recomputed.
            if(model.Tags != null)
            {
                NotNull = model.HasTag("NotNull");
            }

            DefProp = model.IsDefault;
            ReadOnly = model.ReadOnly;
            Color = model.Color;
            ScaleUpper = model.ScaleUpper;
            ScaleLower = model.ScaleLower;
            MeasUnit = model.MeasUnit;
            Format = model.Format;
            // Distinct drops repeated tag names, and a null Tags collection gives a null list
            // rather than an empty one.
            Tags = model.Tags?.Select(t => t.Name).Distinct().ToList();
            TemplatedTags = propTmpl.TagTemplates?.Select(t => t.Name).Distinct().ToList();
            IsArchive = model.IsArchive;
            ArchFilterType = model.ArchFilterType.ToString();
            TubeLimit = model.TubeLimit;
            JitterDuration = model.JitterDuration;
            ArchPeriod = model.ArchPeriod;

            // InitializeBind may replace the NodeId set above with the id of the node that holds
            // the bound property.
            InitializeBind(propTmpl, propertyOwner, node, nodeTemplate, templateProvider, webCache);

            // Every data type except Boolean and Object gets the numeric thresholds, Boolean gets
            // the single boolean alarm, and Object gets no alarm; the two conditions never both
            // hold.
            if (DataType != EDataType.Boolean && DataType != EDataType.Object)
                InitializeNumAlarmProps(model, propertyOwner, node, nodeTemplate, templateProvider,
                    webCache, innerTemplate);

            if (DataType == EDataType.Boolean)
                InitializeBoolAlarmProps(model, propertyOwner, node, nodeTemplate, templateProvider,
                    webCache, innerTemplate);

            AccessControlList = FullAccessControlModel.CreateForNodeProperty(model, webCache, securityProvider)
                                ?? Array.Empty<FullAccessControlModel>();
        }

        /// <summary>
        /// Finds the node that owns the property in the cache and formats its current value; a
        /// missing node, property or value leaves the empty string. Array results are serialized to
        /// JSON, and all others use ToString.
        /// </summary>
        private static string GetValue(Guid propId, EDataType dataType, IWebCache webCache)
        {
            var result = string.Empty;

            var node = webCache.FindNodeByProperty(propId);
            var prop = node?.Properties.GetValueOrDefault(propId);
            var val = prop?.Value;
            var formatted = val == null ? null : ValueReadModel.FormatValue(val.ValueContainer, dataType, string.Empty);
            if (formatted != null)
                result = dataType == EDataType.Array ? JsonHelper.SerializeObject(formatted) : formatted.ToString();

            return result;
        }
        /// <summary>
        /// Formats the template's value container the same way GetValue formats live values; a null
        /// container gives an empty string.
        /// </summary>
        private static string GetTemplatedValue(EDataType dataType, ValueContainer vc)
        {
            var result = string.Empty;

            if (vc == null)
                return result;

            var formatted = ValueReadModel.FormatValue(vc, dataType, string.Empty);
            if (formatted != null)
                result = dataType == EDataType.Array ? JsonHelper.SerializeObject(formatted) : formatted.ToString();

            return result;
        }

        /// <summary>
        /// Looks in the node template for a task derived from the read/write task template whose
        /// PropertyLink attribute equals this TemplateId. If one is found, it looks for the owner's
        /// task built from it and reads that task's ChannelIn and ChannelOut aliases. For example,
        /// with ChannelIn unset and ChannelOut set, LinkRead becomes false, LinkWrite true, and
        /// Bind takes the ChannelOut property id.
        /// </summary>
        private void InitializeBind(NodePropertyTemplate propTmpl, Node owner, NodeHierarchy nh, INodeTemplate nodeTemplate, INativeTemplateProvider templateProvider, IWebCache webCache)
        {
            // LinkRead stays true after any early return that comes before the aliases are read.
            LinkRead = true;

            if (nodeTemplate.TaskTemplates == null) return;

            var rwTask = templateProvider.GetEqTask();
            var linkedTask = nodeTemplate.TaskTemplates.FirstOrDefault(t => t.OriginalTemplateId == rwTask.Id && t.GetTmplAttrValueString("PropertyLink") == TemplateId);
            if (linkedTask == null) return;

            // LinkRequared is set as soon as the template declares a linked task, even if the
            // owner has no matching task.
            LinkRequared = true;
            if(owner == null || owner.Tasks == null) return;

            var task = owner.Tasks.FirstOrDefault(t => t.TemplateId == linkedTask.Id);
            if (task == null) return;
            // First throws when the task lacks either alias, so each matching task must carry both
            // ChannelIn and ChannelOut.
            var aliasCI = task.Aliases.First(a => a.NameInternal == "ChannelIn");
            var aliasCO = task.Aliases.First(a => a.NameInternal == "ChannelOut");
            var alsId = aliasCI.PropertyId ?? aliasCO.PropertyId;
            if (alsId == null) return;

            LinkRead = aliasCI.PropertyId != null;
            LinkWrite = aliasCO.PropertyId != null;
            // Bind is set from the alias id first, so it stays filled even when the cache has no
            // node for that property.
            Bind = alsId.ToString();

            var bindNode = webCache.FindNodeByProperty(alsId.Value);
            if (bindNode == null) return;

            var bindProp = bindNode.Properties.GetValueOrDefault(alsId.Value);
            if (bindProp == null) return;

            Bind = bindProp.Id.ToString();
            // The node name is prefixed only when the bound property lives on a different node:
            // for example "Pump.Pressure" for another node, but just "Pressure" for the owner
            // itself.
            BindPath = bindNode.Id != owner.Id ? $"{bindNode.DisplayName}.{bindProp.DisplayName}" : bindProp.DisplayName;
            NodeId = bindNode.Id;
        }
        /// <summary>
        /// Thresholds are shown only when three things all exist: a template property tagged
        /// $AlarmInstance that links to this TemplateId, a template task derived from the numeric
        /// alarm template that links to it, and an owner task built from that template task.
        /// </summary>
        private void InitializeNumAlarmProps(NodeProperty model, Node owner, NodeHierarchy nh, INodeTemplate nodeTemplate,
            INativeTemplateProvider templateProvider, IWebCache webCache, bool innerTemplate)
        {
            if (nodeTemplate.TaskTemplates == null) return;

            var alarmNumTask = templateProvider.GetNumAlarmTask();
            var linkedPropTmpl = nodeTemplate.PropertyTemplates.FirstOrDefault(p => p.TagTemplates.Any(t => t.Name == "$AlarmInstance") && p.GetTmplAttrValueString("PropertyLink") == TemplateId);
            var alarmGeneratorTask = nodeTemplate.TaskTemplates.FirstOrDefault(t => t.GetTmplAttrValueString("PropertyLink") == TemplateId && t.OriginalTemplateId == alarmNumTask.Id);
            if (alarmGeneratorTask == null || linkedPropTmpl == null)
                return;

            // An owner without a task created from the alarm template shows no alarm.
            var nodeTask = owner.Tasks.FirstOrDefault(t => t.TemplateId == alarmGeneratorTask.Id);
            if (nodeTask == null) return;

            // IsAlarm is set once both tasks are found, even if every threshold later ends up as
            // NO_BINDING.
            IsAlarm = true;

            // Each alias is fetched by name with First, so a template or node task missing any of
            // these names throws instead of skipping that threshold.
            UpperAlarm = CreateAlarmBinding(alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxAlarm"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxAlarmEnable"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxAlarmMessage"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxAlarmNeedAck"),
                nodeTask.Aliases.First(a => a.NameInternal == "MaxAlarm"), owner, nh, webCache, innerTemplate);

            LowerAlarm = CreateAlarmBinding(alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinAlarm"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinAlarmEnable"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinAlarmMessage"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinAlarmNeedAck"),
                nodeTask.Aliases.First(a => a.NameInternal == "MinAlarm"), owner, nh, webCache, innerTemplate);

            UpperWarn = CreateAlarmBinding(alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxWarning"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxWarningEnable"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxWarningMessage"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MaxWarningNeedAck"),
                nodeTask.Aliases.First(a => a.NameInternal == "MaxWarning"), owner, nh, webCache, innerTemplate);

            LowerWarn = CreateAlarmBinding(alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinWarning"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinWarningEnable"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinWarningMessage"),
                alarmGeneratorTask.Aliases.First(a => a.NameInternal == "MinWarningNeedAck"),
                nodeTask.Aliases.First(a => a.NameInternal == "MinWarning"), owner, nh, webCache, innerTemplate);
        }

        /// <summary>
        /// Follows the same matching as the numeric case, using the boolean alarm template, but
        /// builds one binding from the AlarmValue, AlarmMessage, NeedAck and Enable aliases.
        /// </summary>
        private void InitializeBoolAlarmProps(NodeProperty model, Node owner, NodeHierarchy nh, INodeTemplate nodeTemplate,
            INativeTemplateProvider templateProvider, IWebCache webCache, bool innerTemplate)
        {
            if (nodeTemplate.TaskTemplates == null) return;

            var alarmBoolTask = templateProvider.GetBoolAlarmTask();
            var linkedPropTmpl = nodeTemplate.PropertyTemplates
                .FirstOrDefault(p => p.TagTemplates
                .Any(t => t.Name == "$AlarmInstance") && p.GetTmplAttrValueString("PropertyLink") == TemplateId);
            var alarmGeneratorTask = nodeTemplate.TaskTemplates
                .FirstOrDefault(t => t.GetTmplAttrValueString("PropertyLink") == TemplateId && t.OriginalTemplateId == alarmBoolTask.Id);
            if (alarmGeneratorTask == null || linkedPropTmpl == null)
                return;

            var nodeTask = owner.Tasks.FirstOrDefault(t => t.TemplateId == alarmGeneratorTask.Id);
            if (nodeTask == null) return;

            IsAlarm = true;

            var alarmAlias = alarmGeneratorTask.Aliases.First(a => a.NameInternal == "AlarmValue");
            var messageAlias = alarmGeneratorTask.Aliases.First(a => a.NameInternal == "AlarmMessage");
            var ackAlias = alarmGeneratorTask.Aliases.First(a => a.NameInternal == "NeedAck");
            var enableAlias = alarmGeneratorTask.Aliases.First(a => a.NameInternal == "Enable");
            var alarmNodeAlias = nodeTask.Aliases.First(a => a.NameInternal == "AlarmValue");

            // The binding starts unbound, with its message and acknowledgement taken from the
            // template defaults; the steps below may upgrade it.
            BoolAlarm = new BoolAlarmBinding
            {
                Type = EBindingTypes.NO_BINDING,
                Message = messageAlias.DefaultValue,
                NeedAck = GetAckTypeDefaultValue(ackAlias),
            };

            // A binding needs a property on both the template alias and the node alias. Bind first
            // takes the node alias id, then is replaced by the template id of any property in the
            // hierarchy built from the template alias, with the last match visited winning.
            if (alarmAlias.PropertyId != null && alarmNodeAlias.PropertyId != null)
            {
                BoolAlarm.IsTemplateBinding = true;
                BoolAlarm.LockEditBinding = alarmAlias.IsTemplatedLink || innerTemplate;
                BoolAlarm.Type = EBindingTypes.BIND;
                BoolAlarm.Bind = alarmNodeAlias.PropertyId.ToString();
                foreach (var n in nh.GetCollectionData())
                {
                    if (n.Properties != null)
                    {
                        foreach (var p in n.Properties)
                        {
                            if (p.TemplateId == alarmAlias.PropertyId)
                            {
                                BoolAlarm.Bind = p.TemplateId.ToString();
                                BoolAlarm.BindPath = n.Id != owner.Id ? $"{n.DisplayName}.{p.DisplayName}" : p.DisplayName;
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a binding, a template default that parses as a bool becomes a constant;
                // otherwise the type stays NO_BINDING.
                var vc = ValueContainer.Parse(alarmAlias.DefaultValue, EDataType.Boolean);
                if (vc != null && vc.CanGetBool())
                {
                    BoolAlarm.Type = EBindingTypes.CONSTANT;
                    BoolAlarm.Const = vc.GetBool();
                }
            }

            // Here Enable is checked after binding, unlike the numeric case. A parse result of
            // null, or a bool that is false, resets the type to NO_BINDING. A value that parses
            // but gives no bool keeps the type. For example, Enable "false" clears even a bound
            // alarm.
            var isAlarm = ValueContainer.Parse(enableAlias.DefaultValue, EDataType.Boolean);
            BoolAlarm.Type = isAlarm != null && (!isAlarm.CanGetBool() || isAlarm.GetBool())
                ? BoolAlarm.Type : EBindingTypes.NO_BINDING;
        }

        public string BindPath { get; set; }
        public Guid NodeId { get; set; }

        public IEnumerable<string> Tags { get; set; }
        public IEnumerable<string> TemplatedTags { get; set; }
        public IEnumerable<AttrEditModel> Attributes { get; set; }

        /// <summary>
        /// Placeholder for a property whose TemplateId matches no property template; only
        /// DisplayName is set.
        /// </summary>
        public static FullPropEditModel CreateEmptyProp(NodeProperty property)
        {
            var m = new FullPropEditModel
            {
                DisplayName = "No Template"
            };
            return m;
        }

        /// <summary>
        /// A node with null Properties yields an empty array. Otherwise the result is a lazy
        /// Select, so the constructors run again each time the sequence is enumerated. A property
        /// takes the first template whose Id equals its TemplateId.
        /// </summary>
        internal static IEnumerable<FullPropEditModel> CreateModels(Node model, NodeHierarchy node, INodeTemplate template,
            INativeTemplateProvider templateProvider, IWebCache webCache, ISecurityProvider securityProvider, bool innerTemplate = false)
        {
            return model.Properties?
                .Select(p =>
                {
                    var pt = template.PropertyTemplates.FirstOrDefault(tp => tp.Id == p.TemplateId);
                    if (pt == null)
                        return CreateEmptyProp(p);

                    return new FullPropEditModel(p, pt, model, node, template, templateProvider, webCache, securityProvider, innerTemplate);
                }) ?? new FullPropEditModel[0];
        }

        /// <summary>
        /// Returns true only when the alias exists, has a default, and that default parses to the
        /// bool true.
        /// </summary>
        private static bool IsTrueDefaultValue(NodeTaskAliasTemplate aliasTemp)
        {
            var defVal = aliasTemp?.DefaultValue;
            // A default that does not parse as a bool (Parse returns null) counts as false.
            if (defVal != null && ValueContainer.Parse(aliasTemp.DefaultValue, EDataType.Boolean)?.GetBool() == true)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns false and sets value to 0 when the default does not parse as a double.
        /// </summary>
        private static bool TryGetDoubleDefaultValue(NodeTaskAliasTemplate aliasTemp, out double value)
        {
            var val = ValueContainer.Parse(aliasTemp.DefaultValue, EDataType.Double);
            var r = val != null && val.CanGetDouble();
            if (r)
                value = val.GetDouble();
            else
                value = 0;
            return r;
        }
        /// <summary>
        /// The default is parsed as a byte and cast straight to EAckType. A null alias, a null
        /// default, or a non-byte value gives NoAck; for example, a default of "1" becomes
        /// (EAckType)1.
        /// </summary>
        private static EAckType GetAckTypeDefaultValue(NodeTaskAliasTemplate aliasTemp)
        {
            var defVal = aliasTemp?.DefaultValue;
            if (defVal == null) return EAckType.NoAck;

            var ackVal = ValueContainer.Parse(defVal, EDataType.Byte);
            if (ackVal == null || !ackVal.CanGetByte())
                return EAckType.NoAck;

            return (EAckType)ackVal.GetByte();
        }

        /// <summary>
        /// Builds one threshold. A threshold not enabled by its template default returns unbound,
        /// with only its message and acknowledgement set. Otherwise it is bound when both aliases
        /// point at properties, and becomes a constant when the template default parses as a
        /// double.
        /// </summary>
        private static AlarmBinding<double> CreateAlarmBinding(NodeTaskAliasTemplate alarm, NodeTaskAliasTemplate alarmEnable,
            NodeTaskAliasTemplate alarmMessage, NodeTaskAliasTemplate alarmNeedAck, TaskAlias nodeAlarm, Node owner, NodeHierarchy nh,
            IWebCache webCache, bool innerTemplate)
        {
            var alarmBnd = new AlarmBinding<double>
            {
                Type = EBindingTypes.NO_BINDING,
                Message = alarmMessage.DefaultValue,
                NeedAck = GetAckTypeDefaultValue(alarmNeedAck)
            };

            if (!IsTrueDefaultValue(alarmEnable))
                return alarmBnd;

            // The hierarchy search matches the boolean alarm: Bind starts as the node alias id and
            // ends as the last matching property's template id, with BindPath named as in
            // InitializeBind.
            if (alarm.PropertyId != null && nodeAlarm.PropertyId != null)
            {
                alarmBnd.IsTemplateBinding = true;
                alarmBnd.LockEditBinding = alarm.IsTemplatedLink || innerTemplate;
                alarmBnd.Type = EBindingTypes.BIND;
                alarmBnd.Bind = nodeAlarm.PropertyId.ToString();
                foreach (var n in nh.GetCollectionData())
                {
                    if (n.Properties != null)
                    {
                        foreach (var p in n.Properties)
                        {
                            if (p.TemplateId == alarm.PropertyId)
                            {
                                alarmBnd.Bind = p.TemplateId.ToString();
                                alarmBnd.BindPath = n.Id != owner.Id ? $"{n.DisplayName}.{p.DisplayName}" : p.DisplayName;
                            }
                        }
                    }
                }
            }
            else
            {
                // For example, a default of "80" gives CONSTANT 80. A default that does not parse
                // leaves the enabled threshold as NO_BINDING.
                if (TryGetDoubleDefaultValue(alarm, out var value))
                {
                    alarmBnd.Type = EBindingTypes.CONSTANT;
                    alarmBnd.Const = value;
                }
            }

            return alarmBnd;
        }
    }
}
