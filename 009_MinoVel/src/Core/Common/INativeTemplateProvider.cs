/*
 * Supplies built-in templates: single node templates for folders, object and channel bases, users
 * and user groups; collections of node and function-block templates; and a few specific
 * function-block tasks.
 */
using System;
using System.Collections.Generic;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;

namespace MinoVel.Core.Common
{
    /// <summary>
    /// Поставщик встроенных шаблонов.
    /// </summary>
    public interface INativeTemplateProvider
    {
        NodeTemplate GetFolderTemplate();

        NodeTemplate GetObjectBaseTemplate();

        NodeTemplate GetChannelBaseTemplate();

        NodeTemplate GetUserTempalte();

        NodeTemplate GetUserGroupTemplate();

        IEnumerable<NodeTemplate> GetPrefTemplates();

        IEnumerable<NodeTemplate> GetObjectTemplates();

        IEnumerable<FbTemplate> GetFbTemplates();

        FbTemplate GetEqTask();

        FbTemplate GetNumAlarmTask();

        FbTemplate GetBoolAlarmTask();

        /// <summary>
        /// Maps a template id to a .NET Type rather than to a template object.
        /// </summary>
        Type GetNativbeFb(Guid templateId);

        IEnumerable<Node> GetAllTemplates();
    }
}
