/*
 * Template value update modes; TemplatedPropAttribute rejects IfNotOverride with
 * NotSupportedException.
 */
namespace MinoVel.Entities.Common
{
    public enum EUpdateValueMode
    {
        OneTime,
        Allways,
        IfNotOverride
    }
}
