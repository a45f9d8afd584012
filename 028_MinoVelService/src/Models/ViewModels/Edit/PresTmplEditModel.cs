/*
 * Abstract base for presentation template edit models with id, texts, no-inherit flag and content;
 * ToString gives the display name, which may be null.
 */
using System;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public abstract class PresTmplEditModel
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool NoInherit { get; set; }
        public string Content { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
