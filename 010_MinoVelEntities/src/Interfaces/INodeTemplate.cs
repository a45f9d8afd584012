/*
 * Contract for a node template: display name, description, native flag and icon content, with
 * sequences of property, task and presentation templates and child instances. It also carries tag
 * and attribute templates, attributes, a template id, cloning and IHierarchable<INodeTemplate>
 * membership.
 */
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Hierarchy;
using System;
using System.Collections.Generic;

namespace MinoVel.Entities.Interfaces
{
    public interface INodeTemplate : IHasTagTemplates, IHasId, IHasAttributesTemplates, IBaseEntity,  ICloneable, IHasTemplateId, IHierarchable<INodeTemplate>, IHasAttributes
        
    {
        string DisplayName { get; set; }
        string Description { get; set; }
        bool NativeTemplate { get; set; }
        string TemplatedIconContent { get; set; }
        IEnumerable<NodePropertyTemplate> PropertyTemplates { get; set; }
        IEnumerable<NodeTaskTemplate> TaskTemplates { get; set; }
        IEnumerable<NodePresentationTemplate> PresentationTemplates { get; set; }
        IEnumerable<NodeTemplateInstance> Children { get; set; }
    }
}
