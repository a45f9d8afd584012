using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Main;

namespace MinoVel.ObjectTree.Tasks
{
    internal partial class SaveChangesTask
    {
        /// <summary>
        /// Увеличивает на единицу версию шаблона в атрибуте "$TemplateVersion"; шаблон без версии
        /// получает версию 1.
        /// </summary>
        private static DomainOperation IncreaseVersion(Node template)
        {
            int.TryParse(template.GetAttrValueString("$TemplateVersion"), out var version);
            return TemplateUpdater.SetVersion(template, (version + 1).ToString());
        }
    }
}
