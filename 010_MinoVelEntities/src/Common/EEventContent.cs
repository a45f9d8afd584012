/*
 * Event content bits; Full = 0xF combines PropertyValues, Nodes, Auth and Ack, and the Only values
 * lie above it.
 */
namespace MinoVel.Entities.Common
{
    public enum EEventContent
    {
        None = 0,
        PropertyValues = 1,
        Nodes = 2,
        Auth = 4,
        Ack = 8,
        Full = 0xF,
        OnlyMessages = 0x10,
        OnlyAlarms = 0x20,
        OnlyMeasures = 0x40,
        OnlyErrors = 0x80
    }
}
