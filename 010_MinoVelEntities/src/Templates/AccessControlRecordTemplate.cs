using System;
using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;

namespace MinoVel.Entities.Templates
{
    /// <summary>
    /// Класс, представляющий собой описание прав доступа для роли
    /// </summary>
    public class AccessControlRecordTemplate : BaseEntity, ITemplateElement
    {

        /// <summary>
        /// Идентификатор элемента дерева, к которому применяется данное ACL-правило
        /// </summary>
        [ParentLink]
        public Guid SourceId { get; set; }
        /// <summary>
        /// Список прав, которые разрешено выполнять
        /// </summary>
        [TemplatedProp]
        public EPermissionType Allowed { get; set; }
        /// <summary>
        /// Список прав, которые запрещено выполнять
        /// </summary>
        [TemplatedProp]
        public EPermissionType Denied { get; set; }
        /// <summary>
        /// Группа безопасности
        /// </summary>
        [TemplatedProp]
        public Guid GroupId { get; set; }

        /// <summary>
        /// ID шаблона, в котором добавлена запись
        /// </summary>
        public Guid? TemplateId { get; set; }
    }
}
