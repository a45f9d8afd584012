/*
 * Holds an export of nodes and templates around a root id, plus an import request that carries a
 * parent id and a set of files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MinoVel.Entities.Main;

namespace MinoVel.Service.Models.ViewModels
{
    public class ExportModel
    {
        public IEnumerable<Node> Nodes { get; set; }
        public Guid RootId { get; set; }
        public IEnumerable<Node> Templates { get; set; }

        /// <summary>
        /// Looks up RootId in Nodes first and then in Templates, and returns the first match's
        /// DisplayName. If both are null or neither holds the id, it returns a fixed fallback text.
        /// </summary>
        public string GetNodeName()
        {
            if (Nodes != null)
            {
                var node = Nodes.FirstOrDefault(n => n.Id == RootId);
                if (node != null)
                {
                    return node.DisplayName;
                }
            }
            if (Templates != null)
            {
                var template = Templates.FirstOrDefault(n => n.Id == RootId);
                if (template != null)
                {
                    return template.DisplayName;
                }
            }
            return "Неизвестная модель";
        }
    }

    public class ImportModelRequest
    {
        public Guid ParentId { get; set; }
        public IEnumerable<string> Files { get; set; }
    }
}
