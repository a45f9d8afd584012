/*
 * Compact template summary holding only id, display name and description; Create copies these
 * three fields from a NodeTemplate.
 */
using MinoVel.Entities;
using MinoVel.Entities.Templates;
using System;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public class ShortTemplateModel
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public static ShortTemplateModel Create(NodeTemplate template)
        {
            return new ShortTemplateModel { Id = template.Id, DisplayName = template.DisplayName, Description = template.Description };
        }
    }
}
