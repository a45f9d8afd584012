/*
 * Carries the outcome of a template update: the domain operations produced, plus error and message
 * texts.
 */
using System.Collections.Generic;
using MinoVel.Core.Common;

namespace MinoVel.Core.TemplateTools
{
    public class UpdateResult
    {
        public IEnumerable<DomainOperation> Operations { get; set; }

        public IEnumerable<string> Errors { get; set; }

        public IEnumerable<string> Messages { get; set; }
    }
}
