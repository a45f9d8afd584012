/*
 * Plain data carrier pairing a timestamp with a list of node changes.
 */
using MinoVel.Core.Common;
using System;
using System.Collections.Generic;

namespace MinoVel.Service.Services
{
    public class TreeChangesDateSet
    {
        public DateTime Time
        {
            get;
            set;
        }

        public List<NodeChange> Changes
        {
            get;
            set;
        }
    }
}
