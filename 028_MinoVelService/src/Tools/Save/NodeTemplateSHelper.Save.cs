/*
 * Turns an edited node template into domain operations: GetChanges applies a NodeEditResult to
 * model.OriginalTemplate in place and returns what is needed to persist it. The steps run in a
 * fixed order (attributes, properties, child nodes, presentations, tasks, then tags), and each
 * step appends to the shared _changes list, which GetChanges collapses to one operation per
 * entity. The property step also synthesizes edit results: link tasks from the GetEqTask template,
 * bool or numeric alarm tasks and their alarm-state properties. These are appended to model.Tasks
 * and model.Properties so that later loop iterations and the task step turn them into templates.
 * Child nodes are handled recursively; below the first level only tags, property values,
 * presentation links, existing alarm tasks and task aliases are edited, and string ids are
 * resolved through the shared IdStore, which the child steps also update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Value;
using MinoVel.Infrastructure.Tools;
using MinoVel.Infrastructure.Common;
using MinoVel.Entities.Main;
using MinoVel.Core.Common;
using MinoVel.Service.Models.ViewModels.Edit;
using MinoVel.Service.ViewModels.Edit;
using MinoVel.Service.Tools.Save;
using Beldeno.Tools;
using log4net;

namespace MinoVel.Service.Tools.Save
{
  /// <summary>
  /// Operations from every GetChanges call accumulate in the same _changes list, so one instance
  /// serves one save.
  /// </summary>
  internal class NodeTemplateSHelper
  {
    /// <summary>
    /// Resolves the string ids carried by edit results into Guids; the child-node steps also record
    /// the ids they match through AddOrUpdate.
    /// </summary>
    private readonly IdStore _idStore;
    private readonly ILog _logger;
    /// <summary>
    /// Only passed on to TemplateUpdater.CreateTaskInstance when new tasks are built.
    /// </summary>
    private readonly INativeTemplateProvider _templateProvider;
    /// <summary>
    /// Loaded once in the constructor; its Id marks which existing tasks are property links, and
    /// its PropIn and PropOut aliases are read when a link task is created.
    /// </summary>
    private readonly FbTemplate _rwTask;
    /// <summary>
    /// The Ids of the numeric and bool alarm templates tell the two kinds of existing alarm task
    /// apart, and their aliases supply the ids used when new alarm tasks are built.
    /// </summary>
    private readonly FbTemplate _alarmNumTask;
    private readonly FbTemplate _alarmBoolTask;
    /// <summary>
    /// Every update and create step appends here; GetChanges drops null entries before grouping, so
    /// steps add SetTmplAttrValue results without checking them.
    /// </summary>
    private readonly List<DomainOperation> _changes = new List<DomainOperation>();
    /// <summary>
    /// Reads the three task templates from the provider once; later methods use them both as
    /// factories for new tasks and to recognise existing linked tasks by OriginalTemplateId.
    /// </summary>
    public NodeTemplateSHelper(IdStore idStore, ILog logger, INativeTemplateProvider templateProvider)
    {
      _idStore = idStore;
      _logger = logger;
      _templateProvider = templateProvider;
      _rwTask = templateProvider.GetEqTask();
      _alarmBoolTask = templateProvider.GetBoolAlarmTask();
      _alarmNumTask = templateProvider.GetNumAlarmTask();
    }
    /// <summary>
    /// Copies name, description and icon from the edit result onto model.OriginalTemplate and
    /// queues a single edit operation if any of them differed.
    /// </summary>
    private void UpdateAttributes(NodeEditResult model)
    {
      var temp = model.OriginalTemplate;
      var changed = false;
      // When a new template is being created the display name is not copied here; GetChanges then
      // emits the whole template as an add.
      if (temp.DisplayName != model.TemplateDisplayName && !model.CreateNewTemplate)
      {
        temp.DisplayName = model.TemplateDisplayName;
        changed = true;
      }
      if (temp.Description != model.TemplateDescription)
      {
        temp.Description = model.TemplateDescription;
        changed = true;
      }
      if (temp.TemplatedIconContent != model.TemplatedIconContent && model.TemplatedIconContent != "icon://node")
      {
        temp.TemplatedIconContent = model.TemplatedIconContent;
        changed = true;
      }
      if (changed)
        _changes.Add(DomainOperation.CreateForEdit(temp));
    }
    /// <summary>
    /// Applies property adds, edits and deletes to a working list and assigns it back to the
    /// template at the end. model.Properties is replaced by the list being iterated, so entries
    /// queued into it by the helper methods stay visible on the model afterwards.
    /// </summary>
    private void UpdatePropCollection(NodeEditResult model)
    {
      // With no property edits nothing is done, so neither link tasks nor alarm tasks are
      // generated in this save.
      if (model.Properties == null || !model.Properties.Any())
        return;
      var propCol = model.OriginalTemplate.PropertyTemplates?.ToListIfNot()
        ?? new List<NodePropertyTemplate>();
      var propResCol = model.Properties.ToListIfNot();
      model.Properties = propResCol;
      // Count is re-read on every pass: DeleteLinkedPropsAndTasks, UpdateAlarmTask and
      // GetOrCreateAlarmProp append entries to propResCol, and those entries are handled later in
      // this same loop. Example: deleting a property that an alarm-state property links to appends
      // a delete entry for it, which a later iteration removes and cascades from in turn.
      for (var i = 0; i < propResCol.Count; i++)
      {
        var propEditResult = propResCol[i];
        // Lookup and creation both use the Guid resolved here, so a new property gets exactly this
        // id.
        var templateId = _idStore.GetId(propEditResult.TemplateId);
        var existed = propCol.FindItem(templateId);
        if (propEditResult.IsDeleted)
        {
          // A delete for a property that does not exist is ignored, which also absorbs duplicate
          // delete entries queued by the cascades.
          if (existed == null)
            continue;
          // The delete is queued before cascading, and the remaining per-property steps are
          // skipped for deleted entries.
          _changes.Add(DomainOperation.CreateForDelete(existed));
          propCol.Remove(existed);
          DeleteLinkedPropsAndTasks(existed, model, model.OriginalTemplate, propResCol);
          continue;
        }
        if (propEditResult.IsNew)
        {
          // An add whose id already exists is dropped rather than applied as an edit.
          if (existed != null)
            continue;
          existed = CreateProp(propEditResult, templateId, model.OriginalTemplate.Id);
          propCol.Add(existed);
        }
        else
        {
          // Edits for ids that are not in the template are ignored.
          if (existed == null)
            continue;
          UpdateProp(propEditResult, existed);
        }
        // These four steps run for both created and edited properties; the link and alarm steps
        // read the property's Id to fill PropertyLink attributes and alias bindings.
        UpdatePropAttrs(propEditResult, existed);
        UpdateTags(existed, propEditResult.TemplatedTags);
        UpdateLinkedTask(propEditResult, existed, model, model.OriginalTemplate);
        UpdateAlarmTask(propEditResult, existed, model, model.OriginalTemplate, propResCol);
      }
      // From here on the template holds the working list, which UpdateStaticPropBind later
      // searches.
      model.OriginalTemplate.PropertyTemplates = propCol;
    }
    /// <summary>
    /// Cascades a property delete: every task and every property of the template whose PropertyLink
    /// attribute equals the deleted property's id is queued as a delete edit result, into
    /// model.Tasks and propList respectively. Nothing is removed here; UpdateTaskCollection and the
    /// remaining iterations of UpdatePropCollection do the removal.
    /// </summary>
    private void DeleteLinkedPropsAndTasks(
      NodePropertyTemplate existed,
      NodeEditResult nodeResult,
      NodeTemplate nodeTemplate,
      List<PropEditResult> propList)
    {
      // model.Tasks is replaced by the list being extended, so the queued deletes reach
      // UpdateTaskCollection.
      var taskCol = nodeResult.Tasks.ToListIfNot();
      nodeResult.Tasks = taskCol;
      // The link attribute holds the id as text, so matching is against the Guid's default string
      // form.
      var tid = existed.Id.ToString();
      if (nodeTemplate.TaskTemplates != null)
      {
        taskCol.AddRange(
          nodeTemplate.TaskTemplates
            .Where(t => t.GetTmplAttrValueString("PropertyLink", null) == tid)
            .Select(t => new TaskEditResult
            {
              TemplateId = t.Id.ToString(),
              IsDeleted = true
            })
          );
      }
      if (nodeTemplate.PropertyTemplates != null)
      {
        propList.AddRange(
          nodeTemplate.PropertyTemplates
            .Where(p => p.GetTmplAttrValueString("PropertyLink", null) == tid)
            .Select(p => new PropEditResult
            {
              TemplateId = p.Id.ToString(),
              IsDeleted = true
            })
          );
      }
    }
    /// <summary>
    /// Builds a new property template under parentId and queues its add. The value is parsed from
    /// the templated text for the declared type; when Parse yields null a type default is used
    /// instead. The value time and the creation time are both set to the current UTC time.
    /// </summary>
    private NodePropertyTemplate CreateProp(PropEditResult propEditResult, Guid propId, Guid parentId)
    {
      var nodeProp = new NodePropertyTemplate
      {
        DisplayName = propEditResult.DisplayName,
        Description = propEditResult.Description,
        PropertyDataType = propEditResult.DataType,
        IsArchive = propEditResult.IsArchive,
        ValueContainer =
          ValueContainer.Parse(propEditResult.TemplatedValue, propEditResult.DataType, false)
          ?? ValueContainer.CreateDefault(propEditResult.DataType, false),
        UpdateValueMode = propEditResult.UpdateValueMode,
        UpdateValueTime = DateTime.UtcNow,
        CreationTime = DateTime.UtcNow,
        Id = propId,
        ParentId = parentId
      };
      _changes.Add(DomainOperation.CreateForAdd(nodeProp));
      return nodeProp;
    }
    /// <summary>
    /// Writes eleven fixed attributes from the edit result on every call, then applies the
    /// per-attribute edits. Each SetTmplAttrValue or RemoveTmplAttr result is queued as returned;
    /// null results are dropped in GetChanges.
    /// </summary>
    private void UpdatePropAttrs(PropEditResult propEditResult, NodePropertyTemplate existed)
    {
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "ReadOnly", propEditResult.ReadOnly));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "Color", propEditResult.Color));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "ScaleLower", propEditResult.ScaleLower));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "ScaleUpper", propEditResult.ScaleUpper));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "Format", propEditResult.Format));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "MeasUnit", propEditResult.MeasUnit));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "IsDefault", propEditResult.DefProp));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "ArchFilterType", propEditResult.ArchFilterType));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "TubeLimit", propEditResult.TubeLimit));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "JitterDuration", propEditResult.JitterDuration));
      _changes.Add(EntityHelper.SetTmplAttrValue(existed, "ArchPeriod", propEditResult.ArchPeriod));
      if (propEditResult.Attributes != null)
      {
        foreach (var attrEditResult in propEditResult.Attributes)
        {
          // An attribute flagged new or edited as well as deleted is set, not removed, because the
          // set branch is tested first.
          if (attrEditResult.IsNew || attrEditResult.IsEdited)
            _changes.Add(EntityHelper.SetTmplAttrValue(existed, attrEditResult.Name, attrEditResult.Value));
          else if (attrEditResult.IsDeleted)
            _changes.Add(EntityHelper.RemoveTmplAttr(existed, attrEditResult.Name));
        }
      }
    }
    /// <summary>
    /// Copies changed scalar fields onto an existing property and queues one edit if anything
    /// differed. UpdateValueTime is refreshed whenever the stored value or its update mode changes.
    /// </summary>
    private void UpdateProp(PropEditResult propEditResult, NodePropertyTemplate existed)
    {
      var changed = false;
      if (existed.DisplayName != propEditResult.DisplayName)
      {
        existed.DisplayName = propEditResult.DisplayName;
        changed = true;
      }
      if (existed.Description != propEditResult.Description)
      {
        existed.Description = propEditResult.Description;
        changed = true;
      }
      if (existed.IsArchive != propEditResult.IsArchive)
      {
        existed.IsArchive = propEditResult.IsArchive;
        changed = true;
      }
      // The type is stored before the value step below, so a value sent in the same edit is parsed
      // with the new type. If there is no value or TryChangeType fails, the old container stays in
      // place while the type is already switched.
      if (existed.PropertyDataType != propEditResult.DataType)
      {
        existed.PropertyDataType = propEditResult.DataType;
        if (existed.ValueContainer != null
          && ValueContainer.TryChangeType(
            existed.ValueContainer, existed.PropertyDataType, true, out var newValue))
        {
          existed.ValueContainer = newValue;
          existed.UpdateValueTime = DateTime.UtcNow;
        }
        changed = true;
      }
      if (existed.UpdateValueMode != propEditResult.UpdateValueMode)
      {
        existed.UpdateValueMode = propEditResult.UpdateValueMode;
        existed.UpdateValueTime = DateTime.UtcNow;
        changed = true;
      }
      // An explicit value change overrides any conversion done above; empty or null text resets
      // the value to the default of the current type. Example: type changed to Boolean with text
      // "" gives CreateDefault for Boolean.
      if (propEditResult.TemplatedValueChanged)
      {
        existed.ValueContainer = !String.IsNullOrEmpty(propEditResult.TemplatedValue)
          ? ValueContainer.Parse(propEditResult.TemplatedValue, existed.PropertyDataType, false)
          : ValueContainer.CreateDefault(existed.PropertyDataType, false);
        existed.UpdateValueTime = DateTime.UtcNow;
        changed = true;
      }
      if (changed)
        _changes.Add(DomainOperation.CreateForEdit(existed));
    }
    /// <summary>
    /// Keeps one GetEqTask-based task per property while LinkRequared is set. The existing task is
    /// found by OriginalTemplateId and its PropertyLink attribute. If the link is no longer wanted
    /// a delete is queued; if it is wanted but missing, a new task edit result is queued whose
    /// PropIn input and PropOut output are both bound to the property.
    /// </summary>
    private void UpdateLinkedTask(
      PropEditResult propEditResult, NodePropertyTemplate existed,
      NodeEditResult nodeResult, NodeTemplate nodeTemplate)
    {
      var taskCol = nodeResult.Tasks.ToListIfNot();
      nodeResult.Tasks = taskCol;
      // A template without tasks is treated as having none, so no link is found.
      var taskTempCol = nodeTemplate.TaskTemplates ?? new List<NodeTaskTemplate>();
      var tid = existed.Id.ToString();
      var linkedTask = taskTempCol.FirstOrDefault(
        t => t.OriginalTemplateId == _rwTask.Id && t.GetTmplAttrValueString("PropertyLink", null) == tid);
      if (!propEditResult.LinkRequared || propEditResult.IsDeleted)
      {
        // A new property cannot own a task yet, so a delete is queued only for an existing
        // property.
        if (!propEditResult.IsNew && linkedTask != null)
        {
          taskCol.Add(new TaskEditResult
          {
            TemplateId = linkedTask.Id.ToString(),
            IsDeleted = true
          });
        }
        return;
      }
      if (linkedTask != null) // линк нужен и существует.
        return;
      // First throws InvalidOperationException if the task template lacks either alias.
      var aliasPropIn = _rwTask.Aliases.First(a => a.NameInternal == "PropIn");
      var aliasPropOut = _rwTask.Aliases.First(a => a.NameInternal == "PropOut");
      // The PropertyLink attribute set here is what later lookups match on; UpdateTaskAttrs copies
      // it onto the created task. Id and TemplateId are fresh Guids.
      var taskRes = new TaskEditResult
      {
        Id = Guid.NewGuid().ToString(),
        Attributes = new Dictionary<string, string>() { { "PropertyLink", existed.Id.ToString() } },
        DisplayName = propEditResult.DisplayName,
        IsNew = true,
        OriginalTemplate = _rwTask,
        OriginalTemplateId = _rwTask.Id,
        TemplateId = Guid.NewGuid().ToString(),
        InputAliases = new[]
        {
          new TaskAliasEditResult
          {
            // IsTemplateBinding together with a PropertyBindId makes UpdateAliasBind set the alias
            // PropertyId to this property.
            TemplateId = aliasPropIn.Id.ToString(),
            BindChanged = true,
            IsTemplateBinding = true,
            PropertyBindId = existed.Id.ToString()
          }
        },
        OutputAliases = new[]
        {
          new TaskAliasEditResult
          {
            TemplateId = aliasPropOut.Id.ToString(),
            BindChanged = true,
            IsTemplateBinding = true,
            PropertyBindId = existed.Id.ToString()
          }
        }
      };
      taskCol.Add(taskRes);
    }
    /// <summary>
    /// Reconciles the alarm task linked to one property with the edit result. An existing task is
    /// found among bool and numeric alarm tasks by PropertyLink. It is dropped when no longer
    /// wanted or of the wrong kind, then either updated in place or created fresh, and an
    /// alarm-state property is ensured for it. Properties of other types get IsAlarm reset to
    /// false.
    /// </summary>
    private void UpdateAlarmTask(
      PropEditResult propEditResult,
      NodePropertyTemplate existed,
      NodeEditResult nodeResult,
      NodeTemplate nodeTemplate,
      List<PropEditResult> propResCol)
    {
      var taskCol = nodeResult.Tasks.ToListIfNot();
      nodeResult.Tasks = taskCol;
      var taskTempCol = nodeTemplate.TaskTemplates ?? new List<NodeTaskTemplate>();
      var tid = existed.Id.ToString();
      var linkedAlarmTask = taskTempCol.FirstOrDefault(
        t => (t.OriginalTemplateId == _alarmBoolTask.Id || t.OriginalTemplateId == _alarmNumTask.Id)
          && t.GetTmplAttrValueString("PropertyLink", null) == tid);
      // True only for an existing property that already has a linked alarm task, and then when the
      // property is no longer an alarm or is deleted, or when its type no longer fits the task:
      // String, Boolean with a numeric task, or a non-Boolean, non-String type with a bool task.
      // Example: an alarm property changed from Double to Boolean that has a numeric task gives
      // true.
      var deleteAlarm = (!propEditResult.IsNew && linkedAlarmTask != null)
        ? (
          (propEditResult.IsAlarm && !propEditResult.IsDeleted)
          ? (
            (propEditResult.IsAlarm && propEditResult.DataType == EDataType.String)
            || (propEditResult.IsAlarm && propEditResult.DataType == EDataType.Boolean && linkedAlarmTask.OriginalTemplateId != _alarmBoolTask.Id)
            || (propEditResult.IsAlarm && propEditResult.DataType != EDataType.Boolean && propEditResult.DataType != EDataType.String && linkedAlarmTask.OriginalTemplateId == _alarmBoolTask.Id)
            )
          : true)
        : false;
      if (deleteAlarm)
      {
        taskCol.Add(new TaskEditResult()
        {
          TemplateId = linkedAlarmTask.Id.ToString(),
          IsDeleted = true
        });
        // The alarm-state property linked to the watched property is deleted along with the task,
        // unless the alarm is recreated below. It is queued through propResCol so the outer loop
        // processes it.
        var recreate = propEditResult.IsAlarm && !propEditResult.IsDeleted
          && (propEditResult.DataType == EDataType.Boolean || propEditResult.DataType.IsNumType());
        var alarmProp = GetAlarmProp(existed, nodeTemplate);
        if (alarmProp != null && !recreate)
          propResCol.Add(new PropEditResult()
          {
            TemplateId = alarmProp.Id.ToString(),
            IsDeleted = true
          });
        // After a delete, a replacement task is created in this pass only if the property can
        // still carry an alarm.
        if (!recreate)
          return;
        // Clearing it makes the code below build a new task of the right kind and mark it new.
        // Example continued: Double to Boolean gives a new bool alarm task, while the alarm-state
        // property is kept.
        linkedAlarmTask = null;
      }
      if (!propEditResult.IsAlarm)
        return;
      FbTemplate alarmTaskTemplate;
      // The task kind follows the current data type; a type that is neither Boolean nor numeric
      // cannot carry an alarm, so the edit result's flag is cleared and nothing is created.
      if (propEditResult.DataType == EDataType.Boolean)
      {
        alarmTaskTemplate = _alarmBoolTask;
      }
      else if (propEditResult.DataType.IsNumType())
      {
        alarmTaskTemplate = _alarmNumTask;
      }
      else
      {
        propEditResult.IsAlarm = false;
        return;
      }
      // Called before choosing between update and create, so an alarm-state property exists in
      // both cases; a new one is queued into propResCol and created later in the same loop.
      var alarmPropId = GetOrCreateAlarmProp(nodeResult, existed, nodeTemplate, propResCol);
      // For an existing task of the matching kind, the Update*AlarmTask helpers queue only the
      // differences into taskCol.
      if (linkedAlarmTask != null && linkedAlarmTask.OriginalTemplateId == alarmTaskTemplate.Id)
      {
        if (propEditResult.DataType == EDataType.Boolean)
          UpdateBoolAlarmTask(taskCol, propEditResult, linkedAlarmTask);
        else if (propEditResult.DataType != EDataType.String)
          UpdateNumAlarmTask(taskCol, propEditResult, linkedAlarmTask);
        return;
      }
      TaskEditResult newTask = null;
      if (propEditResult.DataType == EDataType.Boolean)
        newTask = CreateBoolAlarm(propEditResult, existed.Id, alarmPropId);
      else if (propEditResult.DataType != EDataType.String)
        newTask = CreateNumAlarm(propEditResult, existed.Id, alarmPropId);
      if (newTask == null)
        return;
      // Overrides the IsNew set by the Create* helpers; after the delete branch linkedAlarmTask is
      // null, so the replacement counts as new.
      newTask.IsNew = linkedAlarmTask == null;
      taskCol.Add(newTask);
    }
    /// <summary>
    /// Builds alias edits for the four legs of an existing numeric alarm task (upper and lower
    /// alarm, upper and lower warning) and skips legs the edit result leaves null. The edits are
    /// merged into the task's entry in taskCol, reusing an entry the client sent or adding a
    /// minimal one, so UpdateTaskCollection applies them through UpdateAliases.
    /// </summary>
    private void UpdateNumAlarmTask(
      List<TaskEditResult> taskCol,
      PropEditResult propEditResult,
      NodeTaskTemplate existedTask)
    {
      var legColEditResults = new List<TaskAliasEditResult>();
      if (propEditResult.UpperAlarm != null)
      {
        // Each leg needs its four aliases by NameInternal; First throws if the stored task lacks
        // one.
        legColEditResults.AddRange(
          GetEditedNumAlarmTaskAliases(
            propEditResult.UpperAlarm,
            existedTask.Aliases.First(a => a.NameInternal == "MaxAlarm"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxAlarmEnable"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxAlarmMessage"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxAlarmNeedAck"),
            $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю аварийную уставку"));
      }
      if (propEditResult.LowerAlarm != null)
      {
        legColEditResults.AddRange(
          GetEditedNumAlarmTaskAliases(
            propEditResult.LowerAlarm,
            existedTask.Aliases.First(a => a.NameInternal == "MinAlarm"),
            existedTask.Aliases.First(a => a.NameInternal == "MinAlarmEnable"),
            existedTask.Aliases.First(a => a.NameInternal == "MinAlarmMessage"),
            existedTask.Aliases.First(a => a.NameInternal == "MinAlarmNeedAck"),
            $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю аварийную уставку"));
      }
      if (propEditResult.UpperWarn != null)
      {
        legColEditResults.AddRange(
          GetEditedNumAlarmTaskAliases(
            propEditResult.UpperWarn,
            existedTask.Aliases.First(a => a.NameInternal == "MaxWarning"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxWarningEnable"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxWarningMessage"),
            existedTask.Aliases.First(a => a.NameInternal == "MaxWarningNeedAck"),
            $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю предупредительную уставку"));
      }
      if (propEditResult.LowerWarn != null)
      {
        legColEditResults.AddRange(
          GetEditedNumAlarmTaskAliases(
            propEditResult.LowerWarn,
            existedTask.Aliases.First(a => a.NameInternal == "MinWarning"),
            existedTask.Aliases.First(a => a.NameInternal == "MinWarningEnable"),
            existedTask.Aliases.First(a => a.NameInternal == "MinWarningMessage"),
            existedTask.Aliases.First(a => a.NameInternal == "MinWarningNeedAck"),
            $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю предупредительную уставку"));
      }
      // When nothing differs, no task entry is added.
      if (legColEditResults.Count == 0)
        return;
      // Matching is by the task id as text; a found entry keeps its own fields and only gains
      // aliases.
      var taskEditResult = taskCol.FirstOrDefault(te => te.TemplateId == existedTask.Id.ToString());
      if (taskEditResult == null)
      {
        // The copied name, description and run flags equal the stored task's, so UpdateTask sees
        // no change for this synthetic entry.
        taskEditResult = new TaskEditResult
        {
          TemplateId = existedTask.Id.ToString(),
          OriginalTemplateId = _alarmNumTask.Id,
          DisplayName = existedTask.DisplayName,
          Description = existedTask.Description,
          RunAtEdit = existedTask.RunAtEdit,
          AlwaysRun = existedTask.AlwaysRun
        };
        taskCol.Add(taskEditResult);
      }
      // The new alias edits are appended after any the client already sent for this task.
      var aliasColEditResults = (taskEditResult.InputAliases != null)
        ? taskEditResult.InputAliases.ToList() : new List<TaskAliasEditResult>();
      aliasColEditResults.AddRange(legColEditResults);
      taskEditResult.InputAliases = aliasColEditResults;
    }
    /// <summary>
    /// Compares one leg of the edit result with the stored aliases and returns edits only for what
    /// differs: the value (a property binding or a constant), the enable flag, the message and the
    /// acknowledgement mode.
    /// </summary>
    private List<TaskAliasEditResult> GetEditedNumAlarmTaskAliases(
      AlarmBinding<double> alarmEditResult,
      NodeTaskAliasTemplate alarm,
      NodeTaskAliasTemplate alarmEnable,
      NodeTaskAliasTemplate alarmMessage,
      NodeTaskAliasTemplate alarmNeedAck,
      string defaultMessage)
    {
      var legColEditResult = new List<TaskAliasEditResult>();
      if (alarmEditResult.Type == EBindingTypes.BIND)
      {
        // Bindings are compared as text: the string form of the alias PropertyId against Bind.
        if (alarm.PropertyId.ToString() != alarmEditResult.Bind)
        {
          legColEditResult.Add(new TaskAliasEditResult
          {
            TemplateId = alarm.Id.ToString(),
            PropertyBindId = alarmEditResult.Bind,
            DefaultValue = null,
            IsTemplateBinding = true,
            BindChanged = true
          });
        }
      }
      if (alarmEditResult.Type == EBindingTypes.CONSTANT)
      {
        // The constant is compared in its text form; the new DefaultValue together with a null
        // PropertyBindId makes UpdateAliasBind clear any property binding.
        if (alarm.DefaultValue != alarmEditResult.Const.ToString())
        {
          legColEditResult.Add(new TaskAliasEditResult
          {
            TemplateId = alarm.Id.ToString(),
            PropertyBindId = null,
            DefaultValue = alarmEditResult.Const.ToString(),
            IsTemplateBinding = true,
            BindChanged = true
          });
        }
      }
      // Removing the binding only disables the leg by writing "0" to its enable alias; the stored
      // value is left as it is.
      if (alarmEditResult.Type == EBindingTypes.NO_BINDING && alarmEnable.DefaultValue == "1")
      {
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmEnable.Id.ToString(),
          DefaultValue = "0",
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      // A BIND or CONSTANT leg makes sure the enable alias holds "1"; testing against "1" first
      // avoids redundant writes.
      if (alarmEditResult.Type != EBindingTypes.NO_BINDING && alarmEnable.DefaultValue != "1")
      {
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmEnable.Id.ToString(),
          DefaultValue = "1",
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      // The message is rewritten when it differs or when the stored one is empty, and an empty
      // incoming message is replaced by the leg's default text. Example: incoming null with stored
      // "" writes the default; incoming null with stored "x" also writes the default.
      if (alarmEditResult.Message != alarmMessage.DefaultValue || String.IsNullOrEmpty(alarmMessage.DefaultValue))
      {
        var defaultMessageValue = alarmEditResult.Message;
        if (String.IsNullOrEmpty(defaultMessageValue))
          defaultMessageValue = defaultMessage;
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmMessage.Id.ToString(),
          DefaultValue = defaultMessageValue,
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      // The stored mode is parsed back with ParseEAckType and the new one is written as its
      // numeric byte value, which Enum.TryParse accepts, so a written value compares equal on the
      // next save.
      if (alarmEditResult.NeedAck != ParseEAckType(alarmNeedAck.DefaultValue))
      {
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmNeedAck.Id.ToString(),
          DefaultValue = ((byte)alarmEditResult.NeedAck).ToString(),
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      return legColEditResult;
    }
    /// <summary>
    /// Bool counterpart of UpdateNumAlarmTask, with a single binding and the AlarmValue,
    /// AlarmMessage, NeedAck and Enable aliases. Nothing is queued when the edit result has no
    /// BoolAlarm.
    /// </summary>
    private void UpdateBoolAlarmTask(
      List<TaskEditResult> taskCol,
      PropEditResult propEditResult,
      NodeTaskTemplate existedTask)
    {
      var alarmBinding = propEditResult.BoolAlarm;
      if (alarmBinding == null)
        return;
      var aliasColEditResults = new List<TaskAliasEditResult>();
      var aliasAlarm = existedTask.Aliases.First(a => a.NameInternal == "AlarmValue");
      var aliasAlarmMessage = existedTask.Aliases.First(a => a.NameInternal == "AlarmMessage");
      var aliasNeedAck = existedTask.Aliases.First(a => a.NameInternal == "NeedAck");
      var aliasEnable = existedTask.Aliases.First(a => a.NameInternal == "Enable");
      if (alarmBinding.Type == EBindingTypes.BIND)
      {
        // As for numeric legs, the binding is compared by the text of PropertyId against Bind.
        if (aliasAlarm.PropertyId.ToString() != alarmBinding.Bind)
        {
          aliasColEditResults.Add(new TaskAliasEditResult
          {
            TemplateId = aliasAlarm.Id.ToString(),
            BindChanged = true,
            DefaultValue = null,
            IsTemplateBinding = true,
            PropertyBindId = alarmBinding.Bind
          });
        }
      }
      if (alarmBinding.Type == EBindingTypes.CONSTANT)
      {
        // A constant is stored as "1" or "0". Convert.ToInt32 on the bool gives 1 or 0, so a
        // stored "1" with Const true is no change, while an empty stored value is always
        // rewritten.
        if (alarmBinding.Const != null)
        {
          if (aliasAlarm.DefaultValue != Convert.ToInt32(alarmBinding.Const.Value).ToString()
            || String.IsNullOrEmpty(aliasAlarm.DefaultValue))
          {
            aliasColEditResults.Add(new TaskAliasEditResult
            {
              TemplateId = aliasAlarm.Id.ToString(),
              BindChanged = true,
              DefaultValue = (alarmBinding.Const.GetValueOrDefault() == true) ? "1" : "0",
              IsTemplateBinding = true,
              PropertyBindId = null
            });
          }
        }
      }
      // NO_BINDING only disables the task through Enable; AlarmValue is left as it is.
      if (alarmBinding.Type == EBindingTypes.NO_BINDING && aliasEnable.DefaultValue == "1")
      {
        aliasColEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasEnable.Id.ToString(),
          BindChanged = true,
          DefaultValue = "0",
          IsTemplateBinding = true
        });
      }
      if (alarmBinding.Type != EBindingTypes.NO_BINDING && aliasEnable.DefaultValue != "1")
      {
        aliasColEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasEnable.Id.ToString(),
          BindChanged = true,
          DefaultValue = "1",
          IsTemplateBinding = true
        });
      }
      // Same message rule as the numeric legs, with the bool default text.
      if (alarmBinding.Message != aliasAlarmMessage.DefaultValue || String.IsNullOrEmpty(aliasAlarmMessage.DefaultValue))
      {
        var message = alarmBinding.Message;
        if (String.IsNullOrEmpty(message))
          message = $"Параметр '{propEditResult.DisplayName}' принял аварийное значение";
        aliasColEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasAlarmMessage.Id.ToString(),
          DefaultValue = message,
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      if (alarmBinding.NeedAck != ParseEAckType(aliasNeedAck.DefaultValue))
      {
        aliasColEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasNeedAck.Id.ToString(),
          DefaultValue = ((byte)alarmBinding.NeedAck).ToString(),
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      if (aliasColEditResults.Count == 0)
        return;
      // Merged into the task's entry in taskCol exactly as in UpdateNumAlarmTask.
      var taskEditResult = taskCol.FirstOrDefault(te => te.TemplateId == existedTask.Id.ToString());
      if (taskEditResult == null)
      {
        taskEditResult = new TaskEditResult
        {
          TemplateId = existedTask.Id.ToString(),
          OriginalTemplateId = _alarmBoolTask.Id,
          DisplayName = existedTask.DisplayName,
          Description = existedTask.Description,
          RunAtEdit = existedTask.RunAtEdit,
          AlwaysRun = existedTask.AlwaysRun
        };
        taskCol.Add(taskEditResult);
      }
      var aliasEditResults = taskEditResult.InputAliases?.ToList() ?? new List<TaskAliasEditResult>();
      aliasEditResults.AddRange(aliasColEditResults);
      taskEditResult.InputAliases = aliasEditResults;
    }
    /// <summary>
    /// The alarm-state property of a watched property is the one carrying the $AlarmInstance tag
    /// and a PropertyLink attribute equal to the watched property's id; the result is null when the
    /// template has no properties or none matches.
    /// </summary>
    private NodePropertyTemplate GetAlarmProp(NodePropertyTemplate existed, NodeTemplate nodeTemplate)
    {
      var eid = existed.Id.ToString();
      if (nodeTemplate.PropertyTemplates == null)
        return null;
      var nodeProps = nodeTemplate.PropertyTemplates.FirstOrDefault(
        p => p.HasTagTemplate("$AlarmInstance") && p.GetTmplAttrValueString("PropertyLink", null) == eid);
      if (nodeProps != null)
        return nodeProps;
      return null;
    }
    /// <summary>
    /// Returns the id of the existing alarm-state property, or queues a new one into propResList
    /// and returns the Guid chosen for it. The queued entry carries the PropertyLink attribute and
    /// $AlarmInstance tag that GetAlarmProp looks for, the watched property's display name plus
    /// ".Тревога", type Alarm and archiving on.
    /// </summary>
    private Guid GetOrCreateAlarmProp(NodeEditResult nodeResult, NodePropertyTemplate existed, NodeTemplate nodeTemplate, List<PropEditResult> propResList)
    {
      var alarmProp = GetAlarmProp(existed, nodeTemplate);
      if (alarmProp != null)
        return alarmProp.Id;
      var eid = existed.Id.ToString();
      // This Guid is returned and also used as TemplateId, which UpdatePropCollection resolves
      // through _idStore when it creates the property; the entry's Id is a separate fresh Guid.
      var id = Guid.NewGuid();
      propResList.Add(new PropEditResult
      {
        Id = Guid.NewGuid().ToString(),
        Attributes = new List<AttrEditResult> { new AttrEditResult { IsNew = true, Name = "PropertyLink", Value = eid } },
        TemplatedTags = new List<TagEditResult> { new TagEditResult { IsNew = true, Name = "$AlarmInstance" } },
        DisplayName = existed.DisplayName + ".Тревога",
        TemplateId = id.ToString(),
        DataType = EDataType.Alarm,
        IsArchive = true,
        IsNew = true
      });
      return id;
    }
    /// <summary>
    /// Builds a new bool alarm task edit result from _alarmBoolTask. The AlarmState input and the
    /// Alarm output are bound to the alarm-state property and ControlProp to the watched property.
    /// The threshold, acknowledgement and message aliases are added only when a BoolAlarm binding
    /// other than NO_BINDING is present.
    /// </summary>
    private TaskEditResult CreateBoolAlarm(PropEditResult propEditResult, Guid propId, Guid alarmPropId)
    {
      var aliasAlarm = _alarmBoolTask.Aliases.First(a => a.NameInternal == "AlarmState");
      var aliasProp = _alarmBoolTask.Aliases.First(a => a.NameInternal == "ControlProp");
      var aliasTreshold = _alarmBoolTask.Aliases.First(a => a.NameInternal == "AlarmValue");
      var aliasMessage = _alarmBoolTask.Aliases.First(a => a.NameInternal == "AlarmMessage");
      var aliasNeedAck = _alarmBoolTask.Aliases.First(a => a.NameInternal == "NeedAck");
      var aliasAlarmOutlet = _alarmBoolTask.Aliases.First(a => a.NameInternal == "Alarm");
      var taskAliasEditResults = new List<TaskAliasEditResult>();
      taskAliasEditResults.Add(new TaskAliasEditResult
      {
        TemplateId = aliasAlarm.Id.ToString(),
        BindChanged = true,
        IsTemplateBinding = true,
        PropertyBindId = alarmPropId.ToString()
      });
      taskAliasEditResults.Add(new TaskAliasEditResult
      {
        TemplateId = aliasProp.Id.ToString(),
        BindChanged = true,
        IsTemplateBinding = true,
        PropertyBindId = propId.ToString()
      });
      if (propEditResult.BoolAlarm != null && propEditResult.BoolAlarm.Type != EBindingTypes.NO_BINDING)
      {
        // Both PropertyBindId and a default are set; UpdateAliasBind keeps a property binding only
        // when Bind is non-empty, so for a constant the default applies, and a null Const gives
        // "0".
        taskAliasEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasTreshold.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          PropertyBindId = propEditResult.BoolAlarm.Bind,
          DefaultValue = (propEditResult.BoolAlarm.Const.GetValueOrDefault() == true) ? "1" : "0",
        });
        taskAliasEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasNeedAck.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          DefaultValue = ((byte)propEditResult.BoolAlarm.NeedAck).ToString(),
        });
        taskAliasEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasMessage.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          DefaultValue = string.IsNullOrEmpty(propEditResult.BoolAlarm.Message)
            ? $"Параметр '{propEditResult.DisplayName}' принял аварийное значение"
            : propEditResult.BoolAlarm.Message
        });
      }
      // The PropertyLink attribute ties the task to the watched property for the lookups in
      // UpdateAlarmTask, UpdateInnerAlarmTask and DeleteLinkedPropsAndTasks.
      var taskEditResult = new TaskEditResult()
      {
        Id = Guid.NewGuid().ToString(),
        Attributes = new Dictionary<string, string>() { { "PropertyLink", propId.ToString() } },
        DisplayName = propEditResult.DisplayName + ".Тревога",
        IsNew = true,
        OriginalTemplate = _alarmBoolTask,
        OriginalTemplateId = _alarmBoolTask.Id,
        TemplateId = Guid.NewGuid().ToString(),
        InputAliases = taskAliasEditResults,
        OutputAliases = new[]
        {
          new TaskAliasEditResult
          {
            TemplateId = aliasAlarmOutlet.Id.ToString(),
            BindChanged = true,
            IsTemplateBinding = true,
            PropertyBindId = alarmPropId.ToString()
          }
        }
      };
      return taskEditResult;
    }
    /// <summary>
    /// Numeric counterpart of CreateBoolAlarm: looks up nineteen aliases by NameInternal, binds
    /// state, control and output the same way, and lets CreateNumAlarmTaskLegs fill the four legs,
    /// each with its own default message.
    /// </summary>
    private TaskEditResult CreateNumAlarm(PropEditResult propEditResult, Guid propId, Guid alarmPropId)
    {
      var aliasAlarm = _alarmNumTask.Aliases.First(a => a.NameInternal == "AlarmState");
      var aliasProp = _alarmNumTask.Aliases.First(a => a.NameInternal == "ControlProp");
      var aliasMaxAlarm = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxAlarm");
      var aliasMaxAlarmEnable = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxAlarmEnable");
      var aliasMaxAlarmMessage = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxAlarmMessage");
      var aliasMaxAlarmNeedAck = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxAlarmNeedAck");
      var aliasMinAlarm = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinAlarm");
      var aliasMinAlarmEnable = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinAlarmEnable");
      var aliasMinAlarmMessage = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinAlarmMessage");
      var aliasMinAlarmNeedAck = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinAlarmNeedAck");
      var aliasMaxWarn = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxWarning");
      var aliasMaxWarnEnable = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxWarningEnable");
      var aliasMaxWarnMessage = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxWarningMessage");
      var aliasMaxWarnNeedAck = _alarmNumTask.Aliases.First(a => a.NameInternal == "MaxWarningNeedAck");
      var aliasMinWarn = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinWarning");
      var aliasMinWarnEnable = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinWarningEnable");
      var aliasMinWarnMessage = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinWarningMessage");
      var aliasMinWarnNeedAck = _alarmNumTask.Aliases.First(a => a.NameInternal == "MinWarningNeedAck");
      var aliasAlarmOutlet = _alarmNumTask.Aliases.First(a => a.NameInternal == "Alarm");
      var taskAliasEditResults = new List<TaskAliasEditResult>();
      taskAliasEditResults.Add(new TaskAliasEditResult
      {
        TemplateId = aliasAlarm.Id.ToString(),
        BindChanged = true,
        IsTemplateBinding = true,
        PropertyBindId = alarmPropId.ToString()
      });
      taskAliasEditResults.Add(new TaskAliasEditResult
      {
        TemplateId = aliasProp.Id.ToString(),
        BindChanged = true,
        IsTemplateBinding = true,
        PropertyBindId = propId.ToString()
      });
      // Every leg adds something: an active leg adds its value, enable, acknowledgement and
      // message aliases, and an absent one adds only a disabled enable alias.
      CreateNumAlarmTaskLegs(propEditResult.UpperAlarm, taskAliasEditResults, aliasMaxAlarm, aliasMaxAlarmEnable, aliasMaxAlarmMessage, aliasMaxAlarmNeedAck,
          $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю аварийную уставку");
      CreateNumAlarmTaskLegs(propEditResult.LowerAlarm, taskAliasEditResults, aliasMinAlarm, aliasMinAlarmEnable, aliasMinAlarmMessage, aliasMinAlarmNeedAck,
          $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю аварийную уставку");
      CreateNumAlarmTaskLegs(propEditResult.UpperWarn, taskAliasEditResults, aliasMaxWarn, aliasMaxWarnEnable, aliasMaxWarnMessage, aliasMaxWarnNeedAck,
          $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю предупредительную уставку");
      CreateNumAlarmTaskLegs(propEditResult.LowerWarn, taskAliasEditResults, aliasMinWarn, aliasMinWarnEnable, aliasMinWarnMessage, aliasMinWarnNeedAck,
        $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю предупредительную уставку");
      var taskEditResult = new TaskEditResult()
      {
        Id = Guid.NewGuid().ToString(),
        Attributes = new Dictionary<string, string>() { { "PropertyLink", propId.ToString() } },
        DisplayName = propEditResult.DisplayName + ".Тревога",
        IsNew = true,
        OriginalTemplate = _alarmNumTask,
        OriginalTemplateId = _alarmNumTask.Id,
        TemplateId = Guid.NewGuid().ToString(),
        InputAliases = taskAliasEditResults,
        OutputAliases = new[]
        {
          new TaskAliasEditResult
          {
            TemplateId = aliasAlarmOutlet.Id.ToString(),
            BindChanged = true,
            IsTemplateBinding = true,
            PropertyBindId = alarmPropId.ToString()
          }
        }
      };
      return taskEditResult;
    }
    /// <summary>
    /// Appends the aliases for one leg of a new numeric alarm task to legs.
    /// </summary>
    private void CreateNumAlarmTaskLegs(
      AlarmBinding<double> alarmEditResult,
      List<TaskAliasEditResult> legs,
      FbAliasTemplate alarm,
      FbAliasTemplate alarmEnable,
      FbAliasTemplate alarmMessage,
      FbAliasTemplate alarmNeedAck,
      string defaultMessage)
    {
      if (alarmEditResult != null && alarmEditResult.Type != EBindingTypes.NO_BINDING)
      {
        // IsTemplateBinding is forced for constants; for a BIND leg it comes from the edit result,
        // and when it is false UpdateAliasBind clears the property binding instead of setting it.
        // Example: CONSTANT 80 yields DefaultValue "80" and no PropertyBindId.
        legs.Add(new TaskAliasEditResult
        {
          TemplateId = alarm.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = alarmEditResult.Type == EBindingTypes.CONSTANT || alarmEditResult.IsTemplateBinding,
          PropertyBindId = (alarmEditResult.Type == EBindingTypes.BIND) ? alarmEditResult.Bind : null,
          DefaultValue = (alarmEditResult.Type == EBindingTypes.CONSTANT) ? alarmEditResult.Const.ToString() : null
        });
        legs.Add(new TaskAliasEditResult
        {
          TemplateId = alarmEnable.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          PropertyBindId = null,
          DefaultValue = "1"
        });
        legs.Add(new TaskAliasEditResult
        {
          TemplateId = alarmNeedAck.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          DefaultValue = ((byte)alarmEditResult.NeedAck).ToString()
        });
        var message = alarmEditResult.Message;
        if (String.IsNullOrEmpty(message))
          message = defaultMessage;
        legs.Add(new TaskAliasEditResult
        {
          TemplateId = alarmMessage.Id.ToString(),
          BindChanged = true,
          IsTemplateBinding = true,
          DefaultValue = message
        });
        return;
      }
      // A null leg or NO_BINDING writes only the enable alias, set to "0", and leaves the other
      // three aliases untouched.
      legs.Add(new TaskAliasEditResult
      {
        TemplateId = alarmEnable.Id.ToString(),
        BindChanged = true,
        IsTemplateBinding = true,
        PropertyBindId = null,
        DefaultValue = "0"
      });
    }
    /// <summary>
    /// Applies presentation adds, edits and deletes in a first pass and their property bindings in
    /// a second. Running the bindings after the first pass means every presentation added in this
    /// save already exists in presCol when its bindings are looked up; deleted ones are no longer
    /// found and are skipped.
    /// </summary>
    private void UpdatePresCollection(NodeEditResult model)
    {
      if (model.Presentations == null || !model.Presentations.Any())
        return;
      var presCol = model.OriginalTemplate.PresentationTemplates?.ToListIfNot()
        ?? new List<NodePresentationTemplate>();
      foreach (var presEditResult in model.Presentations)
      {
        var templateId = _idStore.GetId(presEditResult.TemplateId);
        var existed = presCol.FindItem(templateId);
        if (presEditResult.IsDeleted)
        {
          // Deletes for ids that are not in the template are ignored.
          if (existed != null)
          {
            _changes.Add(DomainOperation.CreateForDelete(existed));
            presCol.Remove(existed);
          }
          continue;
        }
        if (presEditResult.IsNew)
        {
          if (existed != null)
            continue;
          existed = CreatePres(presEditResult, templateId, model.OriginalTemplate.Id);
          presCol.Add(existed);
        }
        else
        {
          if (existed == null)
            continue;
          UpdatePres(presEditResult, existed);
        }
        // Tags are updated for new and edited presentations alike.
        UpdateTags(existed, presEditResult.TemplatedTags);
      }
      foreach (var presEditResult in model.Presentations)
      {
        var templateId = _idStore.GetId(presEditResult.TemplateId);
        var existedPres = presCol.FindItem(templateId);
        if (existedPres != null)
          UpdatePresBindings(presEditResult, existedPres, model);
      }
      model.OriginalTemplate.PresentationTemplates = presCol;
    }
    /// <summary>
    /// Copies changed fields onto an existing presentation and queues one edit if any of the five
    /// differed.
    /// </summary>
    private void UpdatePres(PresEditResult presEditResult, NodePresentationTemplate existed)
    {
      var changed = false;
      if (existed.DisplayName != presEditResult.DisplayName)
      {
        existed.DisplayName = presEditResult.DisplayName;
        changed = true;
      }
      if (existed.Description != presEditResult.Description)
      {
        existed.Description = presEditResult.Description;
        changed = true;
      }
      if (existed.PresOrder != presEditResult.PresOrder)
      {
        existed.PresOrder = presEditResult.PresOrder;
        changed = true;
      }
      if (existed.IsHidden != presEditResult.IsHidden)
      {
        existed.IsHidden = presEditResult.IsHidden;
        changed = true;
      }
      if (existed.IsDefault != presEditResult.IsDefault)
      {
        existed.IsDefault = presEditResult.IsDefault;
        changed = true;
      }
      if (changed)
        _changes.Add(DomainOperation.CreateForEdit(existed));
    }
    /// <summary>
    /// Instantiates the presentation from its original template through TemplateUpdater, overrides
    /// the user-facing fields and queues every add operation that ParseAdd returns for it.
    /// </summary>
    private NodePresentationTemplate CreatePres(PresEditResult presEditResult, Guid presId, Guid parentId)
    {
      var pres = TemplateUpdater.CreatePresInstance(
        presEditResult.OriginalTemplate, parentId, presId);
      pres.DisplayName = presEditResult.DisplayName;
      pres.Description = presEditResult.Description;
      pres.PresOrder = presEditResult.PresOrder;
      pres.IsHidden = presEditResult.IsHidden;
      pres.IsDefault = presEditResult.IsDefault;
      _changes.AddRange(DomainOperation.ParseAdd(pres));
      return pres;
    }
    /// <summary>
    /// Only presentation properties flagged BindChanged are touched, and they are matched on the
    /// property's TemplateId rather than its Id. Each binding kind has its own updater, and an edit
    /// operation for the property is queued when that updater reports a change.
    /// </summary>
    private void UpdatePresBindings(
      PresEditResult presEditResult,
      NodePresentationTemplate existed,
      NodeEditResult model)
    {
      if (presEditResult.Properties == null || existed.PresentationProperties == null)
        return;
      foreach (var ppResEdit in presEditResult.Properties)
      {
        if (ppResEdit.BindChanged)
        {
          var templateid = _idStore.GetId(ppResEdit.TemplateId);
          var linkedPropTemp = existed.PresentationProperties.FirstOrDefault(pp => pp.TemplateId == templateid);
          if (linkedPropTemp != null)
          {
            var changed = false;
            if (ppResEdit.PropertyType == EPresPropType.Static)
            {
              changed = UpdateStaticPropBind(ppResEdit, linkedPropTemp, model);
            }
            else if (ppResEdit.PropertyType == EPresPropType.DynamicSinglePres)
            {
              changed = UpdateDynamicSinglePresBind(ppResEdit, linkedPropTemp, model);
            }
            else if (ppResEdit.PropertyType == EPresPropType.DynamicListPres)
            {
              // The list kinds write NodeSource and PresentationSource as attributes and queue
              // those operations themselves, so changed stays false for them.
              UpdateDinamicListPresBind(ppResEdit, linkedPropTemp);
            }
            else if (ppResEdit.PropertyType == EPresPropType.SinglePresLink)
            {
              changed = UpdateSinglePresLinkBind(ppResEdit, linkedPropTemp, model);
            }
            else if (ppResEdit.PropertyType == EPresPropType.ListPresLink)
            {
              UpdateDinamicListPresBind(ppResEdit, linkedPropTemp);
            }
            if (changed)
              _changes.Add(DomainOperation.CreateForEdit(linkedPropTemp));
          }
        }
      }
    }
    /// <summary>
    /// Binds a static presentation property to a property of the edited template. An empty
    /// PropertyId clears the binding. Otherwise the id is resolved through _idStore and looked up
    /// in model.OriginalTemplate.PropertyTemplates, which after property edits holds the list
    /// UpdatePropCollection produced; an id that is not found leaves the binding unchanged. Returns
    /// whether NodePropertyId changed.
    /// </summary>
    private bool UpdateStaticPropBind(
      PresPropEditResult ppModel,
      NodePresentationPropertyTemplate tmplProp,
      NodeEditResult model)
    {
      if (String.IsNullOrEmpty(ppModel.PropertyId))
      {
        if (tmplProp.NodePropertyId == null)
          return false;
        tmplProp.NodePropertyId = null;
        return true;
      }
      var pid = _idStore.GetId(ppModel.PropertyId);
      var tempProp =
        model.OriginalTemplate.PropertyTemplates.FirstOrDefault(p => p.Id == pid);
      if (tempProp != null && tempProp.Id != null)
      {
        if ((tmplProp.NodePropertyId == null) ||
            (tmplProp.NodePropertyId != tempProp.Id))
        {
          tmplProp.NodePropertyId = tempProp.Id;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// True only when FindNodeTemplateInHier finds nodeId from template and that node has a
    /// presentation with presId; used to reject links to presentations that cannot be found.
    /// </summary>
    private bool HasPresInTree(NodeTemplate template, Guid nodeId, Guid presId)
    {
      var linkedNode = template.FindNodeTemplateInHier(nodeId);
      if (linkedNode == null)
        return false;
      return linkedNode.PresentationTemplates.FindItem(presId) != null;
    }
    /// <summary>
    /// Keeps the linked node and presentation as a pair that is set together or cleared together,
    /// and returns whether the pair changed.
    /// </summary>
    private bool UpdateDynamicSinglePresBind(
      PresPropEditResult ppModel,
      NodePresentationPropertyTemplate tmplProp,
      NodeEditResult model)
    {
      // Nothing happens when either half is absent on both sides. Example: stored presentation
      // null and incoming PresentationId empty returns false even if the node id differs.
      if ((tmplProp.NodePresentationId == null && String.IsNullOrEmpty(ppModel.PresentationId))
        || (tmplProp.LinkedNodeId == null && String.IsNullOrEmpty(ppModel.NodeId)))
      {
        return false;
      }
      // Skipped when both stored ids are set and equal, as text, to the incoming ones.
      if ((tmplProp.NodePresentationId != null
        && ppModel.PresentationId == tmplProp.NodePresentationId.ToString()
        && tmplProp.LinkedNodeId != null
        && ppModel.NodeId == tmplProp.LinkedNodeId.ToString()) == false)
      {
        // Clearing either incoming id clears both stored ids.
        if (String.IsNullOrEmpty(ppModel.PresentationId) || String.IsNullOrEmpty(ppModel.NodeId))
        {
          tmplProp.NodePresentationId = null;
          tmplProp.LinkedNodeId = null;
          return true;
        }
        var presId = _idStore.GetId(ppModel.PresentationId);
        var nodeId = _idStore.GetId(ppModel.NodeId);
        // A target not found in the hierarchy leaves the stored pair unchanged and reports no
        // change.
        if (HasPresInTree(model.OriginalTemplate, nodeId, presId))
        {
          tmplProp.NodePresentationId = presId;
          tmplProp.LinkedNodeId = nodeId;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Writes the list source settings as attributes when the property's current values differ,
    /// queuing the SetTmplAttrValue results directly.
    /// </summary>
    private void UpdateDinamicListPresBind(
      PresPropEditResult ppModel,
      NodePresentationPropertyTemplate tmplProp)
    {
      if (tmplProp.NodeSource != ppModel.NodeSource)
        _changes.Add(EntityHelper.SetTmplAttrValue(tmplProp, "NodeSource", ppModel.NodeSource));
      if (tmplProp.PresentationSource != ppModel.PresentationSource)
        _changes.Add(EntityHelper.SetTmplAttrValue(tmplProp, "PresentationSource", ppModel.PresentationSource));
    }
    /// <summary>
    /// Same rules as UpdateDynamicSinglePresBind; UpdateInnerPreses also uses it for child-node
    /// presentations.
    /// </summary>
    private bool UpdateSinglePresLinkBind(
      PresPropEditResult ppModel,
      NodePresentationPropertyTemplate tmplProp,
      NodeEditResult model)
    {
      if ((tmplProp.NodePresentationId == null && String.IsNullOrEmpty(ppModel.PresentationId))
        || (tmplProp.LinkedNodeId == null && String.IsNullOrEmpty(ppModel.NodeId)))
      {
        return false;
      }
      if ((tmplProp.NodePresentationId != null
        && ppModel.PresentationId == tmplProp.NodePresentationId.ToString()
        && tmplProp.LinkedNodeId != null
        && ppModel.NodeId == tmplProp.LinkedNodeId.ToString()) == false)
      {
        if (String.IsNullOrEmpty(ppModel.PresentationId) || String.IsNullOrEmpty(ppModel.NodeId))
        {
          tmplProp.NodePresentationId = null;
          tmplProp.LinkedNodeId = null;
          return true;
        }
        var presId = _idStore.GetId(ppModel.PresentationId);
        var nodeId = _idStore.GetId(ppModel.NodeId);
        if (HasPresInTree(model.OriginalTemplate, nodeId, presId))
        {
          tmplProp.NodePresentationId = presId;
          tmplProp.LinkedNodeId = nodeId;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Applies task adds, edits and deletes from model.Tasks, which by now also holds the link and
    /// alarm task entries queued by UpdatePropCollection. GetChanges runs it after the property
    /// step so those entries are included and alias bindings can name properties created there.
    /// </summary>
    private void UpdateTaskCollection(NodeEditResult model)
    {
      if (model.Tasks == null || !model.Tasks.Any())
        return;
      var taskCol = model.OriginalTemplate.TaskTemplates?.ToListIfNot()
        ?? new List<NodeTaskTemplate>();
      foreach (var taskEditResult in model.Tasks)
      {
        var templateId = _idStore.GetId(taskEditResult.TemplateId);
        var existed = taskCol.FindItem(templateId);
        // Deletes for ids that are not in the template are ignored, which absorbs duplicate
        // deletes from the cascades.
        if (taskEditResult.IsDeleted)
        {
          if (existed != null)
          {
            _changes.Add(DomainOperation.CreateForDelete(existed));
            taskCol.Remove(existed);
          }
          continue;
        }
        if (taskEditResult.IsNew)
        {
          if (existed != null)
            continue;
          existed = CreateTask(taskEditResult, templateId, model.OriginalTemplate.Id);
          taskCol.Add(existed);
        }
        else
        {
          if (existed == null)
            continue;
        }
        // For a just-created task UpdateTask finds the fields CreateTask already copied; any edit
        // operations on an entity that also has an Add operation collapse to that Add in
        // GetChanges.
        UpdateTask(taskEditResult, existed);
        UpdateTaskAttrs(taskEditResult, existed);
        UpdateAliases(taskEditResult, existed, model);
      }
      model.OriginalTemplate.TaskTemplates = taskCol;
    }
    /// <summary>
    /// Instantiates the task from its original template through TemplateUpdater with the provider,
    /// overrides name, description and run flags, and queues every add operation that ParseAdd
    /// returns.
    /// </summary>
    private NodeTaskTemplate CreateTask(TaskEditResult taskEditResult, Guid taskId, Guid parentId)
    {
      var task = TemplateUpdater.CreateTaskInstance(
        taskEditResult.OriginalTemplate, parentId, _templateProvider, taskId);
      task.DisplayName = taskEditResult.DisplayName;
      task.Description = taskEditResult.Description;
      task.AlwaysRun = taskEditResult.AlwaysRun;
      task.RunAtEdit = taskEditResult.RunAtEdit;
      _changes.AddRange(DomainOperation.ParseAdd(task));
      return task;
    }
    /// <summary>
    /// Copies changed fields onto a task and queues one edit if any of the four differed.
    /// </summary>
    private void UpdateTask(TaskEditResult taskEditResult, NodeTaskTemplate existed)
    {
      var changed = false;
      if (existed.DisplayName != taskEditResult.DisplayName)
      {
        existed.DisplayName = taskEditResult.DisplayName;
        changed = true;
      }
      if (existed.Description != taskEditResult.Description)
      {
        existed.Description = taskEditResult.Description;
        changed = true;
      }
      if (existed.AlwaysRun != taskEditResult.AlwaysRun)
      {
        existed.AlwaysRun = taskEditResult.AlwaysRun;
        changed = true;
      }
      if (existed.RunAtEdit != taskEditResult.RunAtEdit)
      {
        existed.RunAtEdit = taskEditResult.RunAtEdit;
        changed = true;
      }
      if (changed)
        _changes.Add(DomainOperation.CreateForEdit(existed));
    }
    /// <summary>
    /// Sets each attribute of the edit result; this is how the PropertyLink attribute of generated
    /// link and alarm tasks reaches the task template.
    /// </summary>
    private void UpdateTaskAttrs(TaskEditResult taskEditResult, NodeTaskTemplate existed)
    {
      if (taskEditResult.Attributes == null)
        return;
      foreach (var a in taskEditResult.Attributes)
      {
        _changes.Add(EntityHelper.SetTmplAttrValue(existed, a.Key, a.Value));
      }
    }
    /// <summary>
    /// Applies alias edits to a task. An edit is matched, after resolving through _idStore, by
    /// either the alias's own Id or its TemplateId: the Update*AlarmTask helpers use the stored
    /// alias ids, while CreateBoolAlarm, CreateNumAlarm and UpdateLinkedTask use alias ids of the
    /// provider's task templates.
    /// </summary>
    private void UpdateAliases(TaskEditResult taskEditResult, NodeTaskTemplate existed, NodeEditResult model)
    {
      var aliasesRes = taskEditResult.GetAllAlises();
      // A task without aliases gets no alias edits.
      if (existed.Aliases == null)
        return;
      foreach (var aliasModel in aliasesRes)
      {
        var templateid = _idStore.GetId(aliasModel.TemplateId);
        var linkedPropTemp = existed.Aliases.FirstOrDefault(pp => pp.Id == templateid || pp.TemplateId == templateid);
        if (linkedPropTemp != null)
        {
          // The edit result's TemplateId is rewritten to the matched alias's own id.
          aliasModel.TemplateId = linkedPropTemp.Id.ToString();
          var changed = false;
          if (linkedPropTemp.DefaultValue != aliasModel.DefaultValue)
          {
            linkedPropTemp.DefaultValue = aliasModel.DefaultValue;
            changed = true;
          }
          if (linkedPropTemp.NetVarNames != aliasModel.NetVarNames)
          {
            linkedPropTemp.NetVarNames = aliasModel.NetVarNames;
            changed = true;
          }
          // The |= operator always evaluates UpdateAliasBind, so the binding is updated even when
          // a value already changed.
          changed |= UpdateAliasBind(linkedPropTemp, aliasModel);
          if (changed)
            _changes.Add(DomainOperation.CreateForEdit(linkedPropTemp));
        }
      }
    }
    /// <summary>
    /// Applies a binding edit to one alias and returns whether PropertyId changed. A template
    /// binding with a property id sets PropertyId to the resolved id; every other flagged edit,
    /// constants included, clears it.
    /// </summary>
    private bool UpdateAliasBind(NodeTaskAliasTemplate tmplProp, TaskAliasEditResult aliasModel)
    {
      // не трогать линк
      if (!aliasModel.BindChanged || tmplProp.IsTemplatedLink)
        return false;
      if (aliasModel.IsTemplateBinding && !String.IsNullOrEmpty(aliasModel.PropertyBindId))
      {
        var pid = _idStore.GetId(aliasModel.PropertyBindId);
        if (tmplProp.PropertyId != pid)
        {
          tmplProp.PropertyId = pid;
          return true;
        }
      }
      else
      {
        if (tmplProp.PropertyId != null)
        {
          tmplProp.PropertyId = null;
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Applies edits to the direct child node instances of the edited template: deletes, new
    /// instances from their original templates, then per child its name, tags, properties,
    /// presentations, deeper levels and task aliases. The working list replaces Children at the
    /// end.
    /// </summary>
    private void UpdateStruct(NodeEditResult model)
    {
      if (model.Items == null)
        return;
      var items = model.OriginalTemplate.Children.ToListIfNot();
      foreach (var item in model.Items)
      {
        // Lookups go against the template's current Children, not the working list.
        var templateInstance = model.OriginalTemplate.Children.FindItem(_idStore.GetId(item.TemplateId));
        // Unknown ids are skipped unless the item is new and not deleted; this also guarantees
        // templateInstance is not null when a delete is applied.
        if (templateInstance == null && (!item.IsNew || item.IsDeleted))
          continue;
        if (item.IsDeleted)
        {
          items.Remove(templateInstance);
          _changes.Add(DomainOperation.CreateForDelete(templateInstance));
          continue;
        }
        if (item.IsNew)
        {
          // A new child needs an original template, must not exist yet, and may not be an instance
          // of the template being edited.
          if (item.OriginalTemplate == null || templateInstance != null ||
            item.OriginalTemplate.Id == model.OriginalTemplate.Id)
            continue;
          templateInstance = TemplateUpdater.CreateNodeInstance(
            item.OriginalTemplate, model.OriginalTemplate.Id, _idStore.GetId(item.Id));
          _changes.AddRange(DomainOperation.ParseAdd(templateInstance));
          items.Add(templateInstance);
        }
        UpdateInnerAttrs(templateInstance, item);
        UpdateTags(templateInstance, item.Tags);
        UpdateInnerProps(templateInstance, item);
        UpdateInnerPreses(templateInstance, item, model);
        // UpdateTaskLinks runs after UpdateInnerProps and UpdateDeepLevelItems so it also applies
        // the alarm alias edits those steps added to the items' Tasks.
        UpdateDeepLevelItems(templateInstance, item, model);
        UpdateTaskLinks(templateInstance, item);
      }
      model.OriginalTemplate.Children = items;
    }
    /// <summary>
    /// Recursively applies alias edits to the tasks of a child node and its descendants: default
    /// value, NetVarNames and binding. Aliases are matched by Id only.
    /// </summary>
    private void UpdateTaskLinks(NodeTemplateInstance exist, InnerNodeEditResult model)
    {
      if (model.Tasks != null && exist.TaskTemplates != null)
      {
        foreach (var t in model.Tasks)
        {
          var ttid = _idStore.GetId(t.TemplateId);
          var nodeTask = exist.TaskTemplates.FirstOrDefault(tt => tt.Id == ttid);
          if (nodeTask != null && nodeTask.Aliases != null)
          {
            foreach (var taliasRes in t.GetAllAlises())
            {
              var changed = false;
              var atid = _idStore.GetId(taliasRes.TemplateId);
              var taliasTemp = nodeTask.Aliases.FirstOrDefault(a => a.Id == atid);
              if (taliasTemp != null)
              {
                if (taliasTemp.DefaultValue != taliasRes.DefaultValue)
                {
                  taliasTemp.DefaultValue = taliasRes.DefaultValue;
                  changed = true;
                }
                if (taliasTemp.NetVarNames != taliasRes.NetVarNames)
                {
                  taliasTemp.NetVarNames = taliasRes.NetVarNames;
                  changed = true;
                }
                // A binding change for an alias flagged IsNew is still applied to the alias but
                // does not by itself queue an edit operation.
                changed |= UpdateAliasBind(taliasTemp, taliasRes) && !taliasRes.IsNew;
                if (changed)
                  _changes.Add(DomainOperation.CreateForEdit(taliasTemp));
              }
            }
          }
        }
      }
      if (model.Items != null)
      {
        foreach (var item in model.Items)
        {
          var itid = _idStore.GetId(item.TemplateId);
          var childTemplate = exist.Children.FirstOrDefault(c => c.Id == itid);
          if (childTemplate != null)
          {
            // Descends into the matching grandchild with its own edit result.
            UpdateTaskLinks(childTemplate, item);
          }
        }
      }
    }
    /// <summary>
    /// For child-node presentations, records the matched id in _idStore, updates tags and
    /// re-applies SinglePresLink bindings. Other binding kinds, and properties linked through the
    /// template (IsTemplatedLink), are left alone.
    /// </summary>
    private void UpdateInnerPreses(
      NodeTemplateInstance exist, InnerNodeEditResult item, NodeEditResult model)
    {
      if (item.Presentations != null && exist.PresentationTemplates != null)
      {
        foreach (var presentation in item.Presentations)
        {
          var pid = _idStore.GetId(presentation.TemplateId);
          var nodePres = exist.PresentationTemplates.FirstOrDefault(p => p.Id == pid);
          if (nodePres != null)
          {
            // Registering the id lets later GetId calls with this TemplateId resolve to the
            // instance presentation.
            _idStore.AddOrUpdate(presentation.TemplateId, nodePres.Id);
            UpdateTags(nodePres, presentation.TemplatedTags);
            if (presentation.Properties != null
              && nodePres.PresentationProperties != null)
            {
              foreach (var ppropertyEdited in presentation.Properties)
              {
                if (ppropertyEdited.BindChanged)
                {
                  var ppid = _idStore.GetId(ppropertyEdited.TemplateId);
                  var ppTemp = nodePres.PresentationProperties.FirstOrDefault(
                    pp => pp.TemplateId == ppid);
                  if (ppTemp != null)
                  {
                    if (ppTemp.IsTemplatedLink)
                      continue;
                    if (ppropertyEdited.PropertyType == EPresPropType.SinglePresLink)
                    {
                      if (UpdateSinglePresLinkBind(ppropertyEdited, ppTemp, model))
                      {
                        _changes.Add(DomainOperation.CreateForEdit(ppTemp));
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Updates values, update mode, tags and existing alarm tasks of child-node properties.
    /// Properties are matched by comparing the text of their Id with TemplateId directly, and the
    /// match is then recorded in _idStore.
    /// </summary>
    private void UpdateInnerProps(NodeTemplateInstance exist, InnerNodeEditResult item)
    {
      if (item.Properties != null && exist.PropertyTemplates != null)
      {
        foreach (var propModel in item.Properties)
        {
          var nodeProp = exist.PropertyTemplates.FirstOrDefault(p => p.Id.ToString() == propModel.TemplateId);
          if (nodeProp != null)
          {
            _idStore.AddOrUpdate(propModel.TemplateId, nodeProp.Id);
            var changed = false;
            // A null TemplatedValue means no change; otherwise the value is reparsed only when it
            // differs from the container's string form.
            if (propModel.TemplatedValue != null)
            {
              if (nodeProp.ValueContainer == null ||
                  nodeProp.ValueContainer.GetString() != propModel.TemplatedValue)
              {
                nodeProp.UpdateValueTime = DateTime.UtcNow;
                nodeProp.ValueContainer = ValueContainer.Parse(
                  propModel.TemplatedValue, nodeProp.PropertyDataType, false);
                changed = true;
              }
            }
            if (nodeProp.UpdateValueMode != propModel.UpdateValueMode)
            {
              nodeProp.UpdateValueMode = propModel.UpdateValueMode;
              changed = true;
            }
            // A new child was already queued whole through ParseAdd, so only an existing child
            // gets an edit operation.
            if (changed && !item.IsNew)
              _changes.Add(DomainOperation.CreateForEdit(nodeProp));
            UpdateTags(nodeProp, propModel.TemplatedTags);
            UpdateInnerAlarmTask(propModel, nodeProp, item, exist);
          }
        }
      }
    }
    /// <summary>
    /// Only updates an alarm task that a child property already has; nothing is created or deleted
    /// for child nodes. The kind of update follows the property's data type.
    /// </summary>
    private void UpdateInnerAlarmTask(
      PropEditResult propEditResult,
      NodePropertyTemplate existed,
      InnerNodeEditResult nodeResult,
      NodeTemplateInstance nodeTemplate)
    {
      if (!propEditResult.IsAlarm)
        return;
      // nodeResult.Tasks is replaced by the list the helpers append to, so UpdateTaskLinks sees
      // their edits.
      var taskCol = nodeResult.Tasks.ToListIfNot();
      nodeResult.Tasks = taskCol;
      var taskTempCol = nodeTemplate.TaskTemplates;
      if (taskTempCol == null)
        return;
      var tid = existed.Id.ToString();
      var linkedAlarmTask = taskTempCol.FirstOrDefault(
        t => (t.OriginalTemplateId == _alarmBoolTask.Id || t.OriginalTemplateId == _alarmNumTask.Id)
          && t.GetTmplAttrValueString("PropertyLink", null) == tid);
      if (linkedAlarmTask == null)
        return;
      if (propEditResult.DataType == EDataType.Boolean)
      {
        UpdateInnerBoolAlarmTask(taskCol, propEditResult, linkedAlarmTask);
      }
      else if (propEditResult.DataType != EDataType.String)
      {
        UpdateInnerNumAlarmTask(taskCol, propEditResult, linkedAlarmTask);
      }
    }
    /// <summary>
    /// Child-node version of UpdateBoolAlarmTask: it ignores bindings and the Enable alias, and
    /// writes the constant only when AlarmValue is not bound to a property.
    /// </summary>
    private void UpdateInnerBoolAlarmTask(
      List<TaskEditResult> taskColl,
      PropEditResult propEditResult,
      NodeTaskTemplate taskTemplate)
    {
      var alarmBinding = propEditResult.BoolAlarm;
      if (alarmBinding == null)
        return;
      var aliasCollEditResults = new List<TaskAliasEditResult>();
      var aliasAlarm = taskTemplate.Aliases.First(a => a.NameInternal == "AlarmValue");
      var aliasMessage = taskTemplate.Aliases.First(a => a.NameInternal == "AlarmMessage");
      var aliasNeedAck = taskTemplate.Aliases.First(a => a.NameInternal == "NeedAck");
      if (alarmBinding.Type == EBindingTypes.CONSTANT)
      {
        if (aliasAlarm.PropertyId == null)
        {
          if (alarmBinding.Const != null)
          {
            if (aliasAlarm.DefaultValue != Convert.ToInt32(alarmBinding.Const.Value).ToString() || String.IsNullOrEmpty(aliasAlarm.DefaultValue))
            {
              aliasCollEditResults.Add(new TaskAliasEditResult
              {
                TemplateId = aliasAlarm.Id.ToString(),
                BindChanged = true,
                DefaultValue = (alarmBinding.Const.GetValueOrDefault() == true) ? "1" : "0",
                IsTemplateBinding = true,
                PropertyBindId = null
              });
            }
          }
        }
      }
      if (alarmBinding.Message != aliasMessage.DefaultValue || String.IsNullOrEmpty(aliasMessage.DefaultValue))
      {
        var message = alarmBinding.Message;
        if (String.IsNullOrEmpty(message))
          message = $"Параметр '{propEditResult.DisplayName}' принял аварийное значение";
        aliasCollEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasMessage.Id.ToString(),
          DefaultValue = message,
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      if (alarmBinding.NeedAck != ParseEAckType(aliasNeedAck.DefaultValue))
      {
        aliasCollEditResults.Add(new TaskAliasEditResult
        {
          TemplateId = aliasNeedAck.Id.ToString(),
          DefaultValue = ((byte)alarmBinding.NeedAck).ToString(),
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      if (aliasCollEditResults.Count == 0)
        return;
      var taskEditResult = taskColl.FirstOrDefault(te => te.TemplateId == taskTemplate.Id.ToString());
      if (taskEditResult == null)
      {
        taskEditResult = new TaskEditResult
        {
          TemplateId = taskTemplate.Id.ToString(),
          OriginalTemplateId = _alarmBoolTask.Id,
          DisplayName = taskTemplate.DisplayName,
          Description = taskTemplate.Description,
          RunAtEdit = taskTemplate.RunAtEdit,
          AlwaysRun = taskTemplate.AlwaysRun
        };
        taskColl.Add(taskEditResult);
      }
      var aliasEditResults = (taskEditResult.InputAliases != null)
        ? taskEditResult.InputAliases.ToList() : new List<TaskAliasEditResult>();
      aliasEditResults.AddRange(aliasCollEditResults);
      taskEditResult.InputAliases = aliasEditResults;
    }
    /// <summary>
    /// Child-node version of UpdateNumAlarmTask without enable aliases; the leg edits come from
    /// GetInnerEditedNumAlarmTaskAliases.
    /// </summary>
    private void UpdateInnerNumAlarmTask(
      List<TaskEditResult> taskColl,
      PropEditResult propEditResult,
      NodeTaskTemplate taskTemplate)
    {
      var legColCreateResults = new List<TaskAliasEditResult>();
      if (propEditResult.UpperAlarm != null)
      {
        legColCreateResults.AddRange(
          GetInnerEditedNumAlarmTaskAliases(
            propEditResult.UpperAlarm,
            taskTemplate.Aliases.First(a => a.NameInternal == "MaxAlarm"),
            taskTemplate.Aliases.First(a => a.NameInternal == "MaxAlarmMessage"),
            taskTemplate.Aliases.First(a => a.NameInternal == "MaxAlarmNeedAck"),
            $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю аварийную уставку"
            ));
      }
      if (propEditResult.LowerAlarm != null)
      {
        legColCreateResults.AddRange(
         GetInnerEditedNumAlarmTaskAliases(
           propEditResult.LowerAlarm,
           taskTemplate.Aliases.First(a => a.NameInternal == "MinAlarm"),
           taskTemplate.Aliases.First(a => a.NameInternal == "MinAlarmMessage"),
           taskTemplate.Aliases.First(a => a.NameInternal == "MinAlarmNeedAck"),
           $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю аварийную уставку"
           ));
      }
      if (propEditResult.UpperWarn != null)
      {
        legColCreateResults.AddRange(
           GetInnerEditedNumAlarmTaskAliases(
             propEditResult.UpperWarn,
             taskTemplate.Aliases.First(a => a.NameInternal == "MaxWarning"),
             taskTemplate.Aliases.First(a => a.NameInternal == "MaxWarningMessage"),
             taskTemplate.Aliases.First(a => a.NameInternal == "MaxWarningNeedAck"),
             $"Параметр '{propEditResult.DisplayName}' вышел за верхнюю предупредительную уставку"
             ));
      }
      if (propEditResult.LowerWarn != null)
      {
        legColCreateResults.AddRange(
           GetInnerEditedNumAlarmTaskAliases(
             propEditResult.LowerWarn,
             taskTemplate.Aliases.First(a => a.NameInternal == "MinWarning"),
             taskTemplate.Aliases.First(a => a.NameInternal == "MinWarningMessage"),
             taskTemplate.Aliases.First(a => a.NameInternal == "MinWarningNeedAck"),
             $"Параметр '{propEditResult.DisplayName}' вышел за нижнюю предупредительную уставку"
             ));
      }
      if (legColCreateResults.Count == 0)
        return;
      var taskEditResult = taskColl.FirstOrDefault(te => te.TemplateId == taskTemplate.Id.ToString());
      if (taskEditResult == null)
      {
        taskEditResult = new TaskEditResult
        {
          TemplateId = taskTemplate.Id.ToString(),
          OriginalTemplateId = _alarmNumTask.Id,
          DisplayName = taskTemplate.DisplayName,
          Description = taskTemplate.Description,
          RunAtEdit = taskTemplate.RunAtEdit,
          AlwaysRun = taskTemplate.AlwaysRun
        };
        taskColl.Add(taskEditResult);
      }
      var aliasEditResults = (taskEditResult.InputAliases != null)
        ? taskEditResult.InputAliases.ToList() : new List<TaskAliasEditResult>();
      aliasEditResults.AddRange(legColCreateResults);
      taskEditResult.InputAliases = aliasEditResults;
    }
    /// <summary>
    /// Returns edits for a constant value on an alias not bound to a property, for the message and
    /// for the acknowledgement mode; for BIND and NO_BINDING only the message and acknowledgement
    /// can change.
    /// </summary>
    private List<TaskAliasEditResult> GetInnerEditedNumAlarmTaskAliases(
      AlarmBinding<double> alarmEditResult,
      NodeTaskAliasTemplate alarm,
      NodeTaskAliasTemplate alarmMessage,
      NodeTaskAliasTemplate alarmNeedAck,
      string defaultMessage)
    {
      var legColEditResult = new List<TaskAliasEditResult>();
      if (alarmEditResult.Type == EBindingTypes.CONSTANT)
      {
        if (alarm.PropertyId == null)
        {
          if (alarm.DefaultValue != alarmEditResult.Const.ToString())
          {
            legColEditResult.Add(new TaskAliasEditResult
            {
              TemplateId = alarm.Id.ToString(),
              PropertyBindId = null,
              DefaultValue = alarmEditResult.Const.ToString(),
              IsTemplateBinding = true,
              BindChanged = true
            });
          }
        }
      }
      if (alarmEditResult.Message != alarmMessage.DefaultValue || String.IsNullOrEmpty(alarmMessage.DefaultValue))
      {
        var message = alarmEditResult.Message;
        if (String.IsNullOrEmpty(message))
          message = defaultMessage;
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmMessage.Id.ToString(),
          DefaultValue = message,
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      if (alarmEditResult.NeedAck != ParseEAckType(alarmNeedAck.DefaultValue))
      {
        legColEditResult.Add(new TaskAliasEditResult
        {
          TemplateId = alarmNeedAck.Id.ToString(),
          DefaultValue = ((byte)alarmEditResult.NeedAck).ToString(),
          IsTemplateBinding = true,
          BindChanged = true
        });
      }
      return legColEditResult;
    }
    /// <summary>
    /// Copies name and description onto a child instance; only an existing child gets an edit
    /// operation, since a new one was added whole.
    /// </summary>
    private void UpdateInnerAttrs(NodeTemplateInstance templateInstance,
      InnerNodeEditResult item)
    {
      var changed = false;
      if (templateInstance.DisplayName != item.DisplayName)
      {
        templateInstance.DisplayName = item.DisplayName;
        changed = true;
      }
      if (templateInstance.Description != item.Description)
      {
        templateInstance.Description = item.Description;
        changed = true;
      }
      if (changed && !item.IsNew)
        _changes.Add(DomainOperation.CreateForEdit(templateInstance));
    }
    /// <summary>
    /// Walks grandchildren and deeper levels: tags, properties and presentations of the matching
    /// children, recursively. At these levels children are neither created, deleted nor renamed.
    /// </summary>
    private void UpdateDeepLevelItems(INodeTemplate temp, InnerNodeEditResult model, NodeEditResult result)
    {
      if (model.Items != null)
      {
        foreach (var item in model.Items)
        {
          var tid = _idStore.GetId(item.TemplateId);
          var childTemplate = temp.Children.FirstOrDefault(c => c.Id == tid);
          if (childTemplate != null)
          {
            UpdateTags(childTemplate, item.Tags);
            UpdateInnerProps(childTemplate, item);
            UpdateInnerPreses(childTemplate, item, result);
            UpdateDeepLevelItems(childTemplate, item, result);
          }
        }
      }
    }
    /// <summary>
    /// Queues whatever UpdateTmplTags returns for the tag edits.
    /// </summary>
    private void UpdateTags(IHasTagTemplates hasTagTemplates,
      IEnumerable<TagEditResult> tagModels)
    {
      _changes.AddRange(hasTagTemplates.UpdateTmplTags(tagModels));
    }
    /// <summary>
    /// Entry point: applies the whole edit to model.OriginalTemplate in place and returns at most
    /// one NodeDomainOperation for it.
    /// </summary>
    public IEnumerable<NodeDomainOperation> GetChanges(NodeEditResult model)
    {
      // Without template edits and without creation, the template is not touched.
      if (!model.IsTmplEdited && !model.CreateNewTemplate)
        return new List<NodeDomainOperation>();
      // Order matters: the property step queues link and alarm tasks into model.Tasks before
      // UpdateTaskCollection reads them, and static presentation bindings look up properties in
      // the list the property step assigned.
      UpdateAttributes(model);
      UpdatePropCollection(model);
      UpdateStruct(model);
      UpdatePresCollection(model);
      UpdateTaskCollection(model);
      UpdateTags(model.OriginalTemplate, model.TemplatedTags);
      // For a new template the collected operations are discarded and the edited template is added
      // as a whole.
      if (model.CreateNewTemplate)
      {
        return new List<NodeDomainOperation>()
        {
          new NodeDomainOperation(
            DomainOperation.ParseAdd(model.OriginalTemplate), model.OriginalTemplate.Id)
        };
      }
      if (_changes.Any())
      {
        // Operations are grouped per DomainEntity and collapsed to one each: the first Add in a
        // group wins, otherwise the last operation is kept. Example: Edit, Add, Edit gives the
        // Add; Edit, Edit, Delete gives the Delete.
        var simplifyResult = _changes
          .WhereNotNull()
          .GroupBy(c => c.DomainEntity)
          .Select(c =>
            {
              DomainOperation result = null;
              foreach (var item in c)
              {
                if (item.OperationType == EChangeType.Add)
                  return item;
                result = item;
              }
              return result;
            }
          )
          .ToList();
        return new List<NodeDomainOperation>()
        {
          new NodeDomainOperation(simplifyResult, model.OriginalTemplate.Id)
        };
      }
      return new List<NodeDomainOperation>();
    }
    /// <summary>
    /// Null, empty or unparseable text gives NoAck; numeric text such as "1" is accepted by
    /// Enum.TryParse, which matches how acknowledgement modes are written.
    /// </summary>
    private static EAckType ParseEAckType(string value)
    {
      if (!Enum.TryParse<EAckType>(value, out var needAck))
        needAck = EAckType.NoAck;
      return needAck;
    }
  }
}
