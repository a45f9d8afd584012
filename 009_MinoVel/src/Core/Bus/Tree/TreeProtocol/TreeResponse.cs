/*
 * Answer to a tree request: a list of items whose results hold domain entities.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Main;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class TreeResponse
    {
        public TreeResponse(IEnumerable<TreeResponseItem> items)
        {
            // A null sequence becomes an empty list, so the queries below need no null check.
            Items = items ?? new List<TreeResponseItem>();
        }

        public IEnumerable<TreeResponseItem> Items { get; private set; }

        public IEnumerable<Node> GetNodes()
        {
            // Skips items with a null Result and keeps only the Node entities among the rest.
            return Items.Where(s => s.Result != null).SelectMany(s => s.Result.OfType<Node>());
        }

        /// <summary>
        /// Проверяет, вернул ли сервер Node с заполненными Id по переданному NodeRequestItem.
        /// </summary>
        public bool IsEmpty
        {
            // True when no item has a non-null, non-empty Result. Entities of any type count here,
            // not just Node.
            get { return !Items.Any(i => i.Result != null && i.Result.Any()); }
        }
    }
}
