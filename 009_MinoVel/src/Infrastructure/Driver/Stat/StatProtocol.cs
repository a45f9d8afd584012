/*
 * Declares three enums that classify stat values, debug levels and value formats.
 */
namespace MinoVel.Infrastructure.Driver.Stat
{
    public enum ValType
    { 
        TaskHeader
    ,   TaskLog
    ,   TaskResult
    }

    /// <summary>
    /// Members take implicit values 0, 1 and 2 in declared order.
    /// </summary>
    public enum DebugLevels
    {
        HeartBeat
    ,   Stats
    ,   Debug
    }

    public enum FormatType
    {
        text_,
        error,
        hexBuffer,
        number,
        flag
    } 
}
