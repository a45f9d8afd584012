/*
 * Abstract base for the fields shared by inner function block edit models and edit results: string
 * id, source template id and name, texts, X and Y coordinates and execution order.
 */
using System;

namespace MinoVel.Service.Models.ViewModels.Edit
{
    public abstract class InnerFbEditModel
    {
        public string Id { get; set; }
        public Guid OriginalTemplateId { get; set; }
        public string TemplateName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public int ExecutionOrder { get; set; }
    }
}
