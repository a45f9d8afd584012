/*
 * Describes the edit outcome for one node: its id and template id as strings, its new, edited and
 * deleted flags, and nested results for its properties, tasks and presentations, all marked
 * [DataMember].
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public interface INodeEditResult
    {
        [DataMember]
        string Id { get; set; }

        [DataMember]
        string TemplateId { get; set; }
        [DataMember]
        bool IsNew { get; set; }
        [DataMember]
        bool IsEdited { get; set; }
        [DataMember]
        bool IsDeleted { get; set; }

        [DataMember]
        IEnumerable<PropEditResult> Properties { get; set; }

        [DataMember]
        IEnumerable<TaskEditResult> Tasks { get; set; }

        [DataMember]
        IEnumerable<PresEditResult> Presentations { get; set; }
    }
}
