/*
 * Pairs a node with the domain operations computed for it, and prints the node and its operation
 * count for logging.
 */
using System.Collections.Generic;
using System.Linq;
using MinoVel.Core.Common;
using MinoVel.Entities.Main;

namespace MinoVel.TemplateUpdaterComponent
{
	internal class ChangeDescription
	{
		public Node Node { get; set; }

		public IEnumerable<DomainOperation> Operations { get; set; }
	
        public override string ToString()
        {
            return Node?.ToString() + ", изменений: " + Operations.Count();
        }
    }
}
