/*
 * Edit-form models for function block aliases. A shared base holds the alias fields as strings,
 * plus the data type and direction. A result variant adds IsNew and IsDeleted flags and an owner
 * link. A full variant is built from FbAliasTemplate entities, with factories that copy template
 * fields and can filter a list down to inputs or outputs.
 */
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using System.Collections.Generic;
using System.Linq;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public abstract class FbAliasEditModel
    {
        public string Id { get; set; }
        public string InnerId { get; set; }
        public string DisplayName { get; set; }
        public string NameInternal { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public string InputConnector { get; set; }
        public EDataType DataType { get; set; }
        public bool IsInput { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class FbAliasEditResult : FbAliasEditModel
    {
        public bool IsNew { get; set; }
        public bool IsDeleted { get; set; }

        public FbEditResult Owner { get; set; }
    }

    public class FullFbAliasEditModel : FbAliasEditModel
    {
        public static FullFbAliasEditModel Create(FbAliasTemplate alias, FbTemplate origTemplate)
        {
            // InnerId points at the alias of origTemplate whose Id equals this alias's TemplateId.
            // For example, alias A with TemplateId B, where origTemplate has an alias B, gets
            // InnerId B. With no origTemplate or no match, it falls back to A's own Id.
            var origAlias = origTemplate?.Aliases?.FirstOrDefault(a => a.Id == alias.TemplateId);
            var propModel = new FullFbAliasEditModel
            {
                DisplayName = alias.DisplayName,
                NameInternal = alias.NameInternal,
                Id = alias.Id.ToString(),
                InnerId = origAlias?.Id.ToString() ?? alias.Id.ToString(),
                Description = alias.Description,
                DefaultValue = alias.DefaultValue,
                DataType = alias.DataType,
                IsInput = alias.IsInput,
                InputConnector = alias.ConnectorId?.ToString()
            };
            return propModel;
        }

        public static IEnumerable<FullFbAliasEditModel> Create(IEnumerable<FbAliasTemplate> aliases, bool input, FbTemplate origTemplate)
        {
            if (aliases == null)
                return null;

            // The query is lazy, so each enumeration calls Create again and yields new model
            // objects; aliases whose IsInput differs from input are dropped.
            return from alias in aliases
                   where alias.IsInput == input
                   let result = Create(alias, origTemplate)
                   select result;
        }
    }
}
