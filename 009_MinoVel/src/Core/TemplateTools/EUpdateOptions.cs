/*
 * Flag set of update options; members combine with bitwise OR.
 */
namespace MinoVel.Core.TemplateTools
{
    [System.Flags]
    public enum EUpdateOptions
    { 
        None            = 0
    ,   IgnoreVersion   = 0x0001
    ,   ForNewBranch    = 0x0002
    }
}
