/*
 * Declares a static lookup that takes a template id and a node hierarchy and returns a nullable
 * property id; it returns null for every input.
 */
using System;
using MinoVel.Entities.Templates;
using MinoVel.Core.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Interfaces;
using MinoVel.Entities.Common;

namespace MinoVel.Core.TemplateTools
{
    public static class CommonTools
    {
        public static Guid? FindPropertyByTemplateId(Guid? templateId, NodeHierarchy node)
        {
            return null;
        }
    }
}
