/*
 * Carries the outcome of creating a node from a template: the domain operations, error and message
 * texts, and the resulting node hierarchy.
 */
using System.Collections.Generic;
using MinoVel.Core.Common;

namespace MinoVel.Core.TemplateTools
{
    public class CreateResult
    {
        public IEnumerable<DomainOperation> Operations { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public IEnumerable<string> Messages { get; set; }

        public NodeHierarchy Result { get; set; }
    }
}
