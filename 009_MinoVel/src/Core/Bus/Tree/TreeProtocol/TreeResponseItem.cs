/*
 * One tree response entry: an Id and its domain entities, which may be null.
 */
using System.Collections.Generic;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Core.Bus.Tree.TreeProtocol
{
    public class TreeResponseItem
    {
        public string Id { get; set; }

        public IEnumerable<IDomainEntity> Result { get; set; }
    }
}
