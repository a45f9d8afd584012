/*
 * Relation kinds; Child is 0, the value PresentationProperty.RelaitiveType falls back to.
 */
namespace MinoVel.Entities.Common
{
    public enum ERelaitiveType
    {
        Child,
        Parent,
        Self
    }
}
