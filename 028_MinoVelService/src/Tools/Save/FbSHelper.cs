/*
 * Turns an FbEditResult from the editor into domain operations against an Fb template held in the
 * tree. GetChanges builds one instance, loads the edited template and the templates of newly added
 * child blocks, checks the user's rights, then applies structural edits (source code, aliases,
 * inner blocks, connections) before metadata edits (names, descriptions, coordinates). Each step
 * changes the loaded template in place and appends add, edit or delete operations to one shared
 * list. Items flagged IsNew get no edit operation, since their add operation is recorded when they
 * are created. Creating a template returns the whole template as add operations; otherwise the
 * collected operations are deduplicated, and null means nothing changed.
 */
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models.ViewModels.Edit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MinoVel.Service.Tools.Save
{
    class FbSHelper
    {
        /// <summary>
        /// Carries the edit request in and is also written back to: PrepareModels sets
        /// OriginalTemplate and may replace Id, and every later step reads those values.
        /// </summary>
        private readonly FbEditResult _editResult;
        private readonly IUser _user;
        private readonly ITreeClient _treeClient;
        private readonly IWebCache _webCache;
        private readonly INativeTemplateProvider _nativeTemplates;
        /// <summary>
        /// Shared by all update methods; the same object can be added more than once (for example
        /// UpdateTemplate and UpdateMeta both editing the template), which GetChanges removes with
        /// DomainOperationComparer.
        /// </summary>
        private readonly List<DomainOperation> _changes = new List<DomainOperation>();
        private readonly NodeSHelper _nodeHelper;
        private readonly NodeTemplateSHelper _nodeTemplateHelper;
        /// <summary>
        /// Every conversion of an editor id string to a Guid in this class goes through this one
        /// instance, both for lookups and for the Id of newly created aliases.
        /// </summary>
        private readonly IdStore _idStore = new IdStore();
        private readonly ILog _logger = LogManager.GetLogger("SaveHelper");

        public FbSHelper(FbEditResult editResult, IUser user, ITreeClient treeClient, 
            IWebCache webCache, INativeTemplateProvider nativeTemplates)
        {
            _user = user;
            _treeClient = treeClient;
            _webCache = webCache;
            _nativeTemplates = nativeTemplates; 
            _editResult = editResult;
        }

        /// <summary>
        /// Must run first: it sets _editResult.OriginalTemplate and each new child's
        /// OriginalTemplate, which the permission check and all update methods depend on.
        /// </summary>
        private async Task PrepareModels()
        {
            // Tree templates are keyed by Id, then the native templates are added to the same
            // dictionary so either source can satisfy a lookup.
            var templates = (await RequestTempaltes().ConfigureAwait(false)).Cast<FbTemplate>().Distinct().ToDictionary(t => t.Id);

            templates.AddRange(_nativeTemplates.GetFbTemplates().ToDictionary(t => t.Id));
            // Stays null when the id matches neither source; later steps then either build a fresh
            // template (create mode) or do nothing.
            _editResult.OriginalTemplate = templates.GetValueOrDefault(_editResult.Id);

            if (_editResult.CreateNewTemplate)
            {
                // Parent folder for a brand-new template; if this node is not found, ParentId is
                // null and the permission check throws.
                var folder = _webCache.FindNode("$TemplateFbFolder")?.Id;

                // No existing template to base the new one on, so an empty template with a fresh
                // Guid is made and the edit's Id is pointed at it.
                if (_editResult.OriginalTemplate == null)
                {
                    _editResult.OriginalTemplate = new FbTemplate
                    {
                        Id = Guid.NewGuid(),
                        DisplayName = _editResult.NewTemplateName,
                        ParentId = folder
                    };
                    _editResult.Id = _editResult.OriginalTemplate.Id;
                }
                else
                {
                    // Creating from an existing template works on a copy under the same parent, so
                    // the original is not touched and all later operations target the copy's new
                    // Id.
                    _editResult.OriginalTemplate = _editResult.OriginalTemplate.Copy(_editResult.OriginalTemplate.ParentId) as FbTemplate;
                    _editResult.Id = _editResult.OriginalTemplate.Id;
                    _editResult.OriginalTemplate.RemoveAttr("Version");
                    _editResult.OriginalTemplate.DisplayName = _editResult.NewTemplateName;
                }
            }

            if (_editResult.ChildBlocks == null)
                return;

            foreach (var child in _editResult.ChildBlocks)
            {
                // Only new child blocks need their source template, because CreateInnerBlock
                // builds the instance from it; existing children already live inside the loaded
                // template.
                if (child.IsNew)
                    child.OriginalTemplate = templates.GetValueOrDefault(child.OriginalTemplateId);
            }
        }

        /// <summary>
        /// Sends a single request for the edited template plus the template of every new child
        /// block.
        /// </summary>
        private async Task<IEnumerable<Node>> RequestTempaltes()
        {
            var templateIds = new List<Guid> { _editResult.Id };

            if (_editResult.ChildBlocks != null)
            {
                templateIds.AddRange(_editResult.ChildBlocks.Where(i => i.IsNew).Select(i => i.OriginalTemplateId));
            }
            // Several new children can share one template, and a child can use the edited
            // template's own id, so duplicates are dropped before the request.
            templateIds = templateIds.Distinct().ToList();

            TreeRequestItemBase[] getByIdRequest = { new FbTmplRqst(templateIds) };

            var treeResponse = await _treeClient.RequestEntities(getByIdRequest).ConfigureAwait(false);

            return treeResponse.GetNodes();
        }

        /// <summary>
        /// Runs after UpdateTemplate, so aliases and inner blocks added there can already be found
        /// by id here.
        /// </summary>
        private void UpdateMeta()
        {
            if (_editResult.OriginalTemplate == null)
                return;

            var isChanged = false;
            // In create mode the name falls back to DisplayName when NewTemplateName is empty, and
            // no edit operation is recorded because the whole template is returned as an add.
            if (_editResult.CreateNewTemplate)
            {
                if (!string.IsNullOrEmpty(_editResult.NewTemplateName))
                    _editResult.OriginalTemplate.DisplayName = _editResult.NewTemplateName;
                else
                    _editResult.OriginalTemplate.DisplayName = _editResult.DisplayName;
            }
            else
            {
                if (_editResult.OriginalTemplate.DisplayName != _editResult.DisplayName)
                {
                    _editResult.OriginalTemplate.DisplayName = _editResult.DisplayName;
                    isChanged = true;
                }
            }

            // Example: a description changed from "a" to "b" on an existing template adds one edit
            // operation for the template, even if its name is unchanged.
            if (_editResult.OriginalTemplate.Description != _editResult.Description)
            {
                _editResult.OriginalTemplate.Description = _editResult.Description;
                isChanged = true;
            }

            if (isChanged)
                _changes.Add(DomainOperation.CreateForEdit(_editResult.OriginalTemplate));

            UpdateInnerFbMeta();
            UpdateAliasMeta(_editResult.GetAllAlises(), _editResult.OriginalTemplate.Aliases);
        }

        private void UpdateInnerFbMeta()
        {
            if (_editResult.ChildBlocks == null)
                return;

            foreach (var childResult in _editResult.ChildBlocks)
            {
                if (childResult.IsDeleted)
                    continue;

                // Children not found by id (for example new ones when UpdateTemplate skipped
                // UpdateStruct) are skipped rather than created here.
                var child = _editResult.OriginalTemplate.InnerBlocks.FindItem(_idStore.GetId(childResult.Id));
                if (child == null)
                    continue;

                var isChanged = false;

                if (child.DisplayName != childResult.DisplayName)
                {
                    child.DisplayName = childResult.DisplayName;
                    isChanged = true;
                }

                if (child.Description != childResult.Description)
                {
                    child.Description = childResult.Description;
                    isChanged = true;
                }

                if (child.CoordX != childResult.X)
                {
                    child.CoordX = childResult.X;
                    isChanged = true;
                }

                if (child.CoordY != childResult.Y)
                {
                    child.CoordY = childResult.Y;
                    isChanged = true;
                }

                // A new child already got its add operation in CreateInnerBlock, so changing its
                // fields only alters the object and records nothing extra.
                if (isChanged)
                {
                    if (!childResult.IsNew)
                        _changes.Add(DomainOperation.CreateForEdit(child));
                }

                UpdateAliasMeta(childResult.GetAllAlises(), child.Aliases);
            }
        }

        /// <summary>
        /// Only descriptions are synced here; deleted or unknown aliases are skipped, and either
        /// list being null makes this a no-op.
        /// </summary>
        private void UpdateAliasMeta(IEnumerable<FbAliasEditResult> aliasResults, IEnumerable<FbAliasTemplate> aliases)
        {
            if (aliasResults == null || aliases == null)
                return;

            foreach (var aliasResult in aliasResults)
            {
                if (aliasResult.IsDeleted)
                    continue;

                var alias = aliases.FindItem(_idStore.GetId(aliasResult.Id));
                if (alias == null)
                    continue;

                var isChanged = false;

                if (alias.Description != aliasResult.Description)
                {
                    alias.Description = aliasResult.Description;
                    isChanged = true;
                }

                if (isChanged)
                {
                    if (!aliasResult.IsNew)
                        _changes.Add(DomainOperation.CreateForEdit(alias));
                }
            }
        }

        /// <summary>
        /// Structural changes are applied only when the request asks to update or create a template
        /// and a template was resolved.
        /// </summary>
        private void UpdateTemplate()
        {
            if ((!_editResult.UpdateTemplate && !_editResult.CreateNewTemplate) || _editResult.OriginalTemplate == null)
                return;

            if (_editResult.OriginalTemplate.SourceCode != _editResult.SourceCode)
            {
                _editResult.OriginalTemplate.SourceCode = _editResult.SourceCode;
                _changes.Add(DomainOperation.CreateForEdit(_editResult.OriginalTemplate));
            }

            // Legs and blocks are rebuilt before connections so that UpdateConnections can find
            // newly added aliases and children by id.
            UpdateLegs();
            UpdateStruct();
            UpdateConnections();
        }

        private void UpdateLegs()
        {
            // Works on a list of the current aliases and assigns it back at the end, so additions
            // and removals show up together on the template.
            var newLegs = _editResult.OriginalTemplate.Aliases?.ToListIfNot()
                ?? new List<FbAliasTemplate>();

            foreach (var alias in _editResult.GetAllAlises())
            {
                // New aliases are created directly and never checked for deletion, so an alias
                // flagged both new and deleted is still added.
                if (alias.IsNew)
                {
                    newLegs.Add(CreateAlias(alias));
                    continue;
                }

                var existing = newLegs.FindItem(_idStore.GetId(alias.Id));
                if (existing == null)
                    continue;

                // An existing alias flagged deleted is removed from the list and recorded as a
                // delete; otherwise its fields are compared and updated.
                if (alias.IsDeleted)
                {
                    newLegs.Remove(existing);
                    _changes.Add(DomainOperation.CreateForDelete(existing));
                    continue;
                }

                UpdateAlias(alias, existing);
            }

            _editResult.OriginalTemplate.Aliases = newLegs;
        }

        /// <summary>
        /// Builds an alias under the current template (the copy in create mode) and records its add
        /// operations right away.
        /// </summary>
        private FbAliasTemplate CreateAlias(FbAliasEditResult aliasResult)
        {
            var alias = new FbAliasTemplate
            {
                Id = _idStore.GetId(aliasResult.Id),
                ParentId = _editResult.OriginalTemplate.Id,
                DataType = aliasResult.DataType,
                DefaultValue = aliasResult.DefaultValue,
                Description = aliasResult.Description,
                DisplayName = aliasResult.DisplayName,
                IsInput = aliasResult.IsInput
            };

            // An empty NameInternal from the editor is replaced by a generated one; a supplied one
            // is kept as is.
            alias.NameInternal = string.IsNullOrEmpty(aliasResult.NameInternal) ? CreateAliasNameInternal(alias) : aliasResult.NameInternal;

            _changes.AddRange(DomainOperation.ParseAdd(alias));

            return alias;
        }

        /// <summary>
        /// Compares field by field and records at most one edit operation; the returned flag tells
        /// whether anything differed.
        /// </summary>
        private bool UpdateAlias(FbAliasEditResult aliasResult, FbAliasTemplate existing)
        {
            var isChanged = false;

            if (existing.DisplayName != aliasResult.DisplayName)
            {
                existing.DisplayName = aliasResult.DisplayName;
                isChanged = true;
            }

            // An empty NameInternal in the request means keep the current one, not clear it.
            if (!string.IsNullOrEmpty(aliasResult.NameInternal) && existing.NameInternal != aliasResult.NameInternal)
            {
                existing.NameInternal = aliasResult.NameInternal;
                isChanged = true;
            }

            if (existing.DataType != aliasResult.DataType)
            {
                existing.DataType = aliasResult.DataType;
                isChanged = true;
            }

            if (existing.IsInput != aliasResult.IsInput)
            {
                existing.IsInput = aliasResult.IsInput;
                isChanged = true;
            }

            if (existing.DefaultValue != aliasResult.DefaultValue)
            {
                existing.DefaultValue = aliasResult.DefaultValue;
                isChanged = true;
            }

            if (isChanged)
                _changes.Add(DomainOperation.CreateForEdit(existing));

            return isChanged;
        }

        private string CreateAliasNameInternal(FbAliasTemplate alias)
        {
            // The "N" format gives 32 hex digits without dashes; for an input alias whose Id
            // starts 3f2504e0-4f89 this yields "in_3f2504e".
            return (alias.IsInput ? "in_" : "out_") + alias.Id.ToString("N").Substring(0, 7);
        }

        /// <summary>
        /// Returns early when the request lists no child blocks, leaving InnerBlocks as they were.
        /// </summary>
        private void UpdateStruct()
        {
            if (_editResult.ChildBlocks == null)
                return;

            var newChildrenBlocks = _editResult.OriginalTemplate.InnerBlocks?.ToListIfNot()
                ?? new List<FbTemplateInstance>();

            foreach (var child in _editResult.ChildBlocks)
            {
                if (child.IsNew)
                {
                    newChildrenBlocks.Add(CreateInnerBlock(child));
                    continue;
                }

                var existing = newChildrenBlocks.FindItem(_idStore.GetId(child.Id));
                if (existing == null)
                    continue;

                // Deleting a child removes the whole instance with one delete operation; its
                // aliases are not handled separately.
                if (child.IsDeleted)
                {
                    newChildrenBlocks.Remove(existing);
                    _changes.Add(DomainOperation.CreateForDelete(existing));
                    continue;
                }

                // Existing children get their name and execution order, then their aliases'
                // default values, synced.
                UpdateChild(child, existing);
                UpdateChildBlockLegs(child, existing);
            }

            _editResult.OriginalTemplate.InnerBlocks = newChildrenBlocks;
        }

        /// <summary>
        /// Instantiates the child's source template, resolved in PrepareModels, inside the edited
        /// template.
        /// </summary>
        private FbTemplateInstance CreateInnerBlock(InnerFbEditResult childResult)
        {
            var child = TemplateUpdater.CreateFbInstance(childResult.OriginalTemplate, _editResult.OriginalTemplate.Id);
            child.Description = childResult.Description;

            // Fields are set before ParseAdd is called, and addToChanges is false so no separate
            // edit operation is added for this new child.
            UpdateChild(childResult, child, false);

            _changes.AddRange(DomainOperation.ParseAdd(child));
            return child;
        }

        private void UpdateChild(InnerFbEditResult childResult, FbTemplateInstance existing, bool addToChanges = true)
        {
            var isChanged = false;

            if (existing.DisplayName != childResult.DisplayName)
            {
                existing.DisplayName = childResult.DisplayName;
                isChanged = true;
            }

            if (existing.ExecuteOrder != childResult.ExecutionOrder)
            {
                existing.ExecuteOrder = childResult.ExecutionOrder;
                isChanged = true;
            }

            if (isChanged && addToChanges)
                _changes.Add(DomainOperation.CreateForEdit(existing));
        }

        /// <summary>
        /// Only aliases already on the child are touched, and only their default values; child
        /// aliases are never added or removed here.
        /// </summary>
        private void UpdateChildBlockLegs(InnerFbEditResult childResult, FbTemplateInstance existing)
        {
            var existingLegs = existing.Aliases?.ToListIfNot() ?? new List<FbAliasTemplate>();
            foreach (var alias in childResult.GetAllAlises())
            {
                var existingAlias = existingLegs.FindItem(_idStore.GetId(alias.Id));
                if (existingAlias == null)
                    continue;

                UpdateChildBlockAlias(alias, existingAlias);
            }
        }

        private void UpdateChildBlockAlias(FbAliasEditResult aliasResult, FbAliasTemplate existing)
        {
            var isChanged = false;

            if (existing.DefaultValue != aliasResult.DefaultValue)
            {
                existing.DefaultValue = aliasResult.DefaultValue;
                isChanged = true;
            }

            if (isChanged)
                _changes.Add(DomainOperation.CreateForEdit(existing));
        }

		/// <summary>
		/// Syncs wiring for the template's own output aliases and for the input aliases of its
		/// child blocks; deleted or unknown aliases and children are skipped.
		/// </summary>
		private void UpdateConnections()
        {
            if(_editResult.OutputAliases != null)
            {
				foreach (var outputAlias in _editResult.OutputAliases)
				{
					if (outputAlias.IsDeleted)
						continue;

					// Aliases are looked up after UpdateLegs has replaced the list, so aliases
					// added in this request are found too.
					var alias = _editResult.OriginalTemplate.Aliases.FindItem(_idStore.GetId(outputAlias.Id));
					if (alias == null)
						continue;

					UpdateConnection(outputAlias, alias);
                }
            }
            
            if(_editResult.ChildBlocks != null)
            {
				foreach (var childResult in _editResult.ChildBlocks)
				{
					if (childResult.InputAliases == null)
						continue;

					// Inner blocks are looked up after UpdateStruct, so newly added children can
					// be wired in the same save.
					var child = _editResult.OriginalTemplate.InnerBlocks.FindItem(_idStore.GetId(childResult.Id));
					if (child == null)
						continue;

					foreach (var inputAlias in childResult.InputAliases)
					{
						var alias = child.Aliases.FindItem(_idStore.GetId(inputAlias.Id));
						if (alias == null)
							continue;

						UpdateConnection(inputAlias, alias);
					}
				}
			}
        }

		private void UpdateConnection(FbAliasEditResult alias, FbAliasTemplate existing)
        {
			// An empty InputConnector means the alias is disconnected, so ConnectorId becomes
			// null; otherwise the connector string goes through the same id store as other ids.
			Guid? connectorObjId = string.IsNullOrEmpty(alias.InputConnector) ? null : (Guid?)_idStore.GetId(alias.InputConnector);

			if (existing.ConnectorId != connectorObjId)
			{
				existing.ConnectorId = connectorObjId;

				// The connector is always written to the object, but an operation is recorded only
				// for aliases that already existed.
				if (!alias.IsNew)
					_changes.Add(DomainOperation.CreateForEdit(existing));
			}
		}

        /// <summary>
        /// Creating needs AddChild on the parent folder, updating needs Edit on the template
        /// itself; when neither flag is set nothing is checked here and GetChanges checks later.
        /// </summary>
        static void ChedkForTmplPermission(FbEditResult editResult, IUser user, IWebCache webCache)
        {
            if (editResult.CreateNewTemplate)
            {
                if (editResult.OriginalTemplate == null || editResult.OriginalTemplate.ParentId == null)
                    throw new Exception("Не найден шаблон");

                // The node is looked up only to read the permission flags for this user's access
                // keys.
                webCache.FindNode(editResult.OriginalTemplate.ParentId.Value, user.AccessKeys, out var permission);
                if (!permission.HasFlag(EPermissionType.AddChild))
                    throw new Exception("Нет прав на создание нового шаблона");
            }
            else if (editResult.UpdateTemplate)
            {
                if (editResult.OriginalTemplate == null)
                    throw new Exception("Не найден шаблон");

                webCache.FindNode(editResult.OriginalTemplate.Id, user.AccessKeys, out var permission);
                if (!permission.HasFlag(EPermissionType.Edit))
                    throw new Exception("Нет прав на редактирование шаблона " + editResult.OriginalTemplate.DisplayName);
            }
        }

        /// <summary>
        /// Entry point; builds a fresh helper for each call, so _changes and _idStore are never
        /// shared between requests.
        /// </summary>
        public static async Task<NodeDomainOperation> GetChanges(FbEditResult editResult, IUser user, ITreeClient treeClient, 
                                                                    IWebCache webCache, INativeTemplateProvider nativeTemplates)
        {
            var inst = new FbSHelper(editResult, user, treeClient, webCache, nativeTemplates);

            await inst.PrepareModels().ConfigureAwait(false);

            // Runs after PrepareModels because the check needs OriginalTemplate and, in create
            // mode, its ParentId.
            ChedkForTmplPermission(editResult, user, webCache);

            // UpdateTemplate must come before UpdateMeta so that metadata can be applied to
            // aliases and blocks added structurally.
            inst.UpdateTemplate();
            inst.UpdateMeta();

            // A new template is saved whole: every part is produced by ParseAdd and the collected
            // edit operations are not used.
            if(editResult.CreateNewTemplate)
            {
                return new NodeDomainOperation(DomainOperation.ParseAdd(editResult.OriginalTemplate), editResult.OriginalTemplate.Id);
            }
            else if(inst._changes.Any())
            {
                // A metadata-only edit skipped the earlier check, so Edit rights are verified
                // here, only when something actually changed.
                if (!editResult.UpdateTemplate)
                {
                    webCache.FindNode(editResult.OriginalTemplate.Id, user.AccessKeys, out var permission);
                    if (!permission.HasFlag(EPermissionType.Edit))
                        throw new Exception("Нет прав на редактирование шаблона " + editResult.OriginalTemplate.DisplayName);
                }

                // Removes repeated operations on the same object, such as two edits of the
                // template from UpdateTemplate and UpdateMeta.
                return new NodeDomainOperation(inst._changes.Distinct(new DomainOperationComparer()).ToList(), editResult.OriginalTemplate.Id);
            }

            // Returned when nothing changed, including when the template was not found outside
            // create mode, since then no step records anything.
            return null;
		}
	}
}
