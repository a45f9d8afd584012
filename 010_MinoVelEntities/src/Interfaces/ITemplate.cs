/*
 * Common template contract: display text, a native flag, and three flags marking a node, block or
 * presentation template.
 */
namespace MinoVel.Entities.Interfaces
{
    public interface ITemplate: IHasId
    {
        string DisplayName { get; set; }
        string Description { get; set; }
        bool NativeTemplate { get; set; }
        bool IsNodeTemplate { get; set; }
        bool IsFbTemplate { get; set; }
        bool IsPresTemplate { get; set; }
    }
}
