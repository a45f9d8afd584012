/*
 * Bundles what an editing wizard screen needs: node edit models keyed by string, and template
 * lists for presentations, tasks, functions and objects. It also holds groups, user and system tag
 * vocabularies for objects and properties, users, and flags saying which template kinds may be
 * added.
 */
using System.Collections.Generic;

namespace MinoVel.Service.Models.ViewModels.Edit {
  public class WizardEditModel {
    public Dictionary<string, FullNodeEditModel> Models { get; set; }

    public IEnumerable<object> PresentsTemplates { get; set; }

    public IEnumerable<object> TaskTemplates { get; set; }

    public IEnumerable<object> FunctionTemplates { get; set; }

    public IEnumerable<object> ObjTemplates { get; set; }

    public IEnumerable<object> AllGroups { get; set; }

    public IEnumerable<string> ObjectTags { get; set; }

    public IEnumerable<string> ObjectSystemTags { get; set; }

    public IEnumerable<string> PropertyTags { get; set; }

    public IEnumerable<string> PropertySystemTags { get; set; }

    public IEnumerable<object> Users { get; set; }

    public IEnumerable<object> Groups { get; set; }

    public bool CanAddObjectTemplate { get; set; }

    public bool CanAddTaskTemplate { get; set; }

    public bool CanAddPresTemplate { get; set; }
  }
}
