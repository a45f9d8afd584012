/*
 * Presentation property kinds numbered from 0; Static is the default value.
 */
namespace MinoVel.Entities.Common
{
    public enum EPresPropType
    {
        Static, //= 0
        DynamicSinglePres,
        DynamicListPres,
        DynamicSingleProp,
        DynamicListProp,
        SinglePresLink,
        ListPresLink
    }
}
