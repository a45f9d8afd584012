/*
 * Builds the domain operations that save one edited presentation template. GetChanges creates a
 * helper and loads the stored template through the tree client. It may swap that template for a
 * fresh one or a copy, applies content and alias edits, then applies name and description edits.
 * All steps add to one shared operation list. A new template is returned whole as add operations;
 * an existing one returns only its collected edits. PrepareModels must run first, because every
 * later step reads OriginalTemplate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beldeno.Tools;
using log4net;
using MinoVel.Core.Bus.Tree;
using MinoVel.Core.Bus.Tree.TreeProtocol;
using MinoVel.Core.Common;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Security;
using MinoVel.Service.Interfaces;
using MinoVel.Service.Models;
using MinoVel.Service.Models.ViewModels.Edit;

namespace MinoVel.Service.Tools.Save
{
	class FindPropResult
	{
		public Guid PropId { get; set; }
		public Guid? NodeId { get; set; }
	}

	class PresSHelper
	{
		private readonly PresTmplEditModelResult _editResult;
		private readonly IUser _user;
		private readonly ITreeClient _treeClient;
		private readonly IWebCache _webCache;
		private readonly INativeTemplateProvider _nativeTemplates;
		/// <summary>
		/// Filled by every update step. The same entity can be added more than once, for example
		/// the template for both a content change and a description change, so GetChanges runs
		/// Distinct over this list.
		/// </summary>
		private readonly List<DomainOperation> _changes = new List<DomainOperation>();
		/// <summary>
		/// Every alias lookup and creation in this helper passes the incoming alias id through this
		/// one store.
		/// </summary>
		private readonly IdStore _idStore = new IdStore();
		private readonly NodeSHelper _nodeHelper;
		private readonly NodeTemplateSHelper _nodeTemplateHelper;

		private readonly ILog _logger = LogManager.GetLogger("SaveHelper");

		public PresSHelper(PresTmplEditModelResult editResult,
						 IUser user,
						 ITreeClient treeClient,
						 IWebCache webCache,
						 INativeTemplateProvider nativeTemplates)
		{
			_user = user;
			_treeClient = treeClient;
			_webCache = webCache;
			_nativeTemplates = nativeTemplates;
			_editResult = editResult;
		}

		private async Task PrepareModels()
		{
			// Cast throws if a returned node is not a PresentationTemplate. Distinct drops equal
			// entries before ToDictionary, which throws on a repeated Id. GetValueOrDefault leaves
			// OriginalTemplate null when the id is not found.
			var existingNodes = (await RequestTempaltes().ConfigureAwait(false)).Cast<PresentationTemplate>().Distinct().ToDictionary(t => t.Id);
			_editResult.OriginalTemplate = existingNodes.GetValueOrDefault(_editResult.Id);

			if (_editResult.CreateNewTemplate)
			{
				// If the folder is not in the cache, the null-conditional leaves ParentId null.
				var parentFolderId = _webCache.FindNode("$TemplatePresFolder")?.Id;
				if (_editResult.OriginalTemplate == null)
				{
					_editResult.OriginalTemplate = new PresentationTemplate()
					{
						Id = Guid.NewGuid(),
						DisplayName = _editResult.NewTemplateName,
						ParentId = parentFolderId
					};

					// The edit model takes the new Id, so later steps and GetChanges address the
					// created template.
					_editResult.Id = _editResult.OriginalTemplate.Id;
				}
				else
				{
					// Копируем и уже основываемся на копии
					_editResult.OriginalTemplate = _editResult.OriginalTemplate.Copy(_editResult.OriginalTemplate.ParentId) as PresentationTemplate;
					// The copy's Id replaces the edited id, and its Version attribute is removed
					// before it is renamed.
					_editResult.Id = _editResult.OriginalTemplate.Id;
					EntityHelper.RemoveAttr(_editResult.OriginalTemplate, "Version");
					_editResult.OriginalTemplate.DisplayName = _editResult.NewTemplateName;
				}
			}
		}

		private async Task<IEnumerable<Node>> RequestTempaltes()
		{
			List<Guid> ids = new List<Guid> { _editResult.Id };
			ids = ids.Distinct().ToList();
			// The request carries only the edited template's id.
			var reqItems = new List<TreeRequestItemBase>
			{
				new PresTmplRqst(ids, null)
			};

			var nodes = await _treeClient.RequestEntities(reqItems).ConfigureAwait(false);

			return nodes.GetNodes();
		}

		private void UpdateMeta()
		{
			// This happens when the id was not found and no new template was requested.
			if (_editResult.OriginalTemplate == null)
				return;

			bool hasChanges = false;

			// A name change on a new template does not set hasChanges, because GetChanges returns
			// the whole template as add operations. An empty NewTemplateName falls back to
			// DisplayName.
			if (_editResult.CreateNewTemplate)
			{
				if (!string.IsNullOrEmpty(_editResult.NewTemplateName))
				{
					_editResult.OriginalTemplate.DisplayName = _editResult.NewTemplateName;
				}
				else
				{
					_editResult.OriginalTemplate.DisplayName = _editResult.DisplayName;
				}
			}
			else
			{
				if (_editResult.OriginalTemplate.DisplayName != _editResult.DisplayName)
				{
					_editResult.OriginalTemplate.DisplayName = _editResult.DisplayName;
					hasChanges = true;
				}
			}

			if (_editResult.OriginalTemplate.Description != _editResult.Description)
			{
				_editResult.OriginalTemplate.Description = _editResult.Description;
				hasChanges = true;
			}

			if (hasChanges)
				_changes.Add(DomainOperation.CreateForEdit(_editResult.OriginalTemplate));

			UpdateAliasMeta();
		}

		private void UpdateAliasMeta()
		{
			// When UpdateTemplate ran first, this collection already holds aliases added by
			// UpdateProps, so their descriptions are checked here too.
			if (_editResult.Properties == null || _editResult.OriginalTemplate.PresentationProperties == null)
				return;

			foreach (var aliasResult in _editResult.Properties)
			{
				if (aliasResult.IsDeleted) continue;

				//откидываем новые алиасы, они сохраняются как и весь отредактированный шаблон
				var original = _editResult.OriginalTemplate.PresentationProperties.FindItem(_idStore.GetId(aliasResult.Id));
				if (original != null)
				{
					bool hasChanges = false;
					if (original.Description != aliasResult.Description)
					{
						original.Description = aliasResult.Description;
						hasChanges = true;
					}

					// New aliases already got add operations in CreateAlias, so no edit is
					// recorded for them.
					if (hasChanges && !aliasResult.IsNew)
						_changes.Add(DomainOperation.CreateForEdit(original));
				}
			}
		}

		private void UpdateTemplate()
		{
			// With UpdateTemplate off, content and the alias list stay untouched; only metadata is
			// applied later.
			if (!_editResult.UpdateTemplate || _editResult.OriginalTemplate == null)
				return;

			UpdateProps();

			if (_editResult.OriginalTemplate.Content != _editResult.Content)
			{
				_editResult.OriginalTemplate.Content = _editResult.Content;
				_changes.Add(DomainOperation.CreateForEdit(_editResult.OriginalTemplate));
			}
		}

		private void UpdateProps()
		{
			// A null collection becomes an empty list, so new aliases can still be added.
			var props = _editResult.OriginalTemplate.PresentationProperties?.ToListIfNot() ?? new List<PresentationPropertyTemplate>();

			foreach (var aliasResult in _editResult.Properties)
			{
				// An alias marked both new and deleted takes this branch and is added.
				if (aliasResult.IsNew)
				{
					props.Add(CreateAlias(aliasResult));
				}
				else
				{
					// Ids that match no existing alias are skipped without any operation.
					var prop = props.FindItem(_idStore.GetId(aliasResult.Id));
					if (prop != null)
					{
						if (aliasResult.IsDeleted)
						{
							props.Remove(prop);
							_changes.Add(DomainOperation.CreateForDelete(prop));
						}
						else
						{
							UpdateAlias(aliasResult, prop);
						}
					}
				}
			}

			// The template is written back with its additions and removals. UpdateAliasMeta
			// searches this list later, and a new template is added from it.
			_editResult.OriginalTemplate.PresentationProperties = props;
		}

		private PresentationPropertyTemplate CreateAlias(PresPropTmplEditModelResult aliasResult)
		{
			var alias = new PresentationPropertyTemplate()
			{
				Id = _idStore.GetId(aliasResult.Id),
				ParentId = _editResult.OriginalTemplate.Id,
				Description = aliasResult.Description,
				Name = aliasResult.Name,
				PropArchType = aliasResult.PropArchType,
				PropType = aliasResult.PropType,
				AliasObjectName = aliasResult.AliasObjectName
			};

			// ParseAdd can yield several operations, hence AddRange.
			_changes.AddRange(DomainOperation.ParseAdd(alias));
			return alias;
		}

		private bool UpdateAlias(PresPropTmplEditModelResult aliasResult, PresentationPropertyTemplate existing)
		{
			bool hasChanges = false;
			if (existing.Name != aliasResult.Name)
			{
				existing.Name = aliasResult.Name;
				hasChanges = true;
			}
			if (existing.PropArchType != aliasResult.PropArchType)
			{
				existing.PropArchType = aliasResult.PropArchType;
				hasChanges = true;
			}
			if (existing.PropType != aliasResult.PropType)
			{
				existing.PropType = aliasResult.PropType;
				hasChanges = true;
			}

			if(existing.AliasObjectName != aliasResult.AliasObjectName)
			{
				existing.AliasObjectName = aliasResult.AliasObjectName;
				hasChanges = true;
			}

			if (hasChanges)
				_changes.Add(DomainOperation.CreateForEdit(existing));

			return hasChanges;
		}

		public static async Task<NodeDomainOperation> GetChanges(PresTmplEditModelResult editResult, IUser user, ITreeClient treeClient, IWebCache webCache, INativeTemplateProvider nativeTemplates)
		{
			var inst = new PresSHelper(editResult, user, treeClient, webCache, nativeTemplates);

			//Грузим все данные разом. Это позволяет потом иметь доступ к коллекциям без загрузки
			await inst.PrepareModels().ConfigureAwait(false);

			// Order matters: UpdateMeta runs after UpdateTemplate, so it sees the alias list
			// rebuilt by UpdateProps.
			inst.UpdateTemplate();
			inst.UpdateMeta();

			if (editResult.CreateNewTemplate)
			{
				// The collected _changes are ignored here. The whole template, with its current
				// aliases, is parsed into add operations.
				return new NodeDomainOperation(DomainOperation.ParseAdd(editResult.OriginalTemplate), editResult.OriginalTemplate.Id);
			}
			else
			{
				// Operations that DomainOperationComparer treats as equal are merged into one.
				if (inst._changes.Any())
					return new NodeDomainOperation(inst._changes.Distinct(new DomainOperationComparer()).ToList(), editResult.OriginalTemplate.Id);
			}

			// An existing template with no detected change yields null.
			return null;
		}
	}
}
