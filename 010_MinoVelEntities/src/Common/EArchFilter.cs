/*
 * Archive filter kinds; None is 4, so the default value is DuplicateValue.
 */
namespace MinoVel.Entities.Common
{
    public enum EArchFilter
    {
        DuplicateValue,
        AbsoluteTube, 
        RelativeTube,  
        Jitter,
        None
    }
}
