/*
 * Holds the id, display name and description of a template.
 */
using System;

namespace MinoVel.Service.Models.Cache
{
    class TemplCache
    {
        public Guid Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
