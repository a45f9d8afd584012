/*
 * Brings a function-block instance in line with its template by copying the block's own entity
 * values, then its aliases and inner blocks, and lastly relinking alias connectors. While aliases
 * are copied, UpdateAlias fills two instance fields: a map from template alias id to instance
 * alias, and the ids of aliases that were new or changed. UpdateConnections reads that map to turn
 * template connector ids into instance alias ids. It must therefore run after both collections are
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beldeno.Tools;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinoVel.Core.TemplateTools
{
    class FbUpdater : Updater<FbTemplate, FbTemplateInstance>
    {
        /// <summary>
        /// Copies the block, its aliases and inner blocks, then relinks the alias connections.
        /// </summary>
        protected override bool OnUpdate(FbTemplate template, FbTemplateInstance obj, bool newItem, Guid nodeId, INativeTemplateProvider templateProvider = null)
        {
            bool changed = UpdateEntity(template, obj, newItem, nodeId);
            // The inner-block pass comes after this one, so its aliases also end up in _aliases
            // before the connection pass.
            changed |= UpdateCollection(template.Aliases, obj, t => t.Aliases, newItem, nodeId, true, UpdateAlias);
            changed |= UpdateCollection(template.InnerBlocks, obj, t => t.InnerBlocks, newItem, nodeId, true, UpdateInnerBlock);
            // Its result is not folded into the returned flag; it records its edits as operations
            // of its own.
            UpdateConnections(template, obj, nodeId);
            return changed;
        }

        private bool UpdateInnerBlock(FbTemplateInstance template, FbTemplateInstance obj, bool newItem, Guid nodeId)
        {
            bool changed = UpdateEntity(template, obj, newItem, nodeId);

            // Alias changes inside an inner block are not folded into the returned flag.
            UpdateCollection(template.Aliases, obj, t => t.Aliases, newItem, nodeId, true, UpdateAlias);

            return changed;
        }
        
        private bool UpdateAlias(FbAliasTemplate template, FbAliasTemplate alias, bool newItem, Guid nodeId)
        {
            bool changed = UpdateEntity(template, alias, newItem, nodeId);

            // Dictionary.Add throws if two aliases share a TemplateId, and TemplateId.Value throws
            // if it is null.
            _aliases.Add(alias.TemplateId.Value, alias);
            if (changed || newItem)
                _updatedAliases.Add(alias.Id);

            return changed;
        }

        /// <summary>
        /// Ids of aliases that UpdateAlias saw as new or changed; UpdateFbAliasConnections skips
        /// queuing an edit for these.
        /// </summary>
        private readonly List<Guid> _updatedAliases = new List<Guid>();
        private readonly Dictionary<Guid, FbAliasTemplate> _aliases = new Dictionary<Guid, FbAliasTemplate>();

        private void UpdateConnections(FbTemplate template, FbTemplateInstance obj, Guid nodeId)
        {
            // The outer block links only its output aliases, and each inner block only its input
            // aliases.
            UpdateFbAliasConnections(template, obj, nodeId, true);
            foreach (var inBlock in obj.InnerBlocks)
            {
                // Inner blocks with no matching template block are left unlinked.
                var tmp = template.InnerBlocks.FirstOrDefault(tb => tb.Id == inBlock.TemplateId);
                if (tmp != null)
                    UpdateFbAliasConnections(tmp, inBlock, nodeId, false);
            }

        }

        private void UpdateFbAliasConnections(IFbTemplate template, IFbTemplate obj, Guid nodeId, bool outputs = false)
        {
            foreach (var alias in obj.Aliases)
            {
                if (outputs && alias.IsInput)
                    continue;
                if (!outputs && !alias.IsInput)
                    continue;
                var templ = template.Aliases.FirstOrDefault(ta => ta.Id == alias.TemplateId);
                // An edit is queued only when the connector actually changed and UpdateAlias did
                // not already mark the alias.
                if (templ != null && UpdateConnection(templ, alias, template, obj) &&
                    !_updatedAliases.Contains(alias.Id))
                {
                    _operations.AddOrUpdateCollection(nodeId, DomainOperation.CreateForEdit(alias));
                }
            }
        }


        private bool UpdateConnection(FbAliasTemplate aliasTempl, FbAliasTemplate alias, IFbTemplate template,
            IFbTemplate obj)
        {
            // A template alias without a connector clears any connector on the instance alias.
            if (!aliasTempl.ConnectorId.HasValue)
            {
                if (alias.ConnectorId.HasValue)
                {
                    alias.ConnectorId = null;
                    return true;
                }

                return false;
            }

            // Maps template ids to instance ids: if template alias A points to template alias B,
            // A's instance alias gets the Id of B's instance alias; if B has no instance, nothing
            // changes.
            if (!_aliases.TryGetValue(aliasTempl.ConnectorId.Value, out var connector))
                return false;

            if (alias.ConnectorId == connector.Id)
                return false;

            alias.ConnectorId = connector.Id;
            return true;
        }
    }
}
