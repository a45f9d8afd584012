/*
 * Contract for a functional-block template: display name, description, a native flag, source code,
 * alias templates and inner block instances, plus attributes, an Id and IHierarchable<IFbTemplate>
 * membership.
 */
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Hierarchy;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface IFbTemplate : IHasAttributes, IHasId, IHierarchable<IFbTemplate>
    {
        string DisplayName { get; set; }
        string Description { get; set; }
        bool NativeTemplate { get; set; }
        string SourceCode { get; set; }
        IEnumerable<FbAliasTemplate> Aliases { get; set; }
        IEnumerable<FbTemplateInstance> InnerBlocks { get; set; }
    }

}
