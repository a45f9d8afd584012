/*
 * Three importance levels; High comes first, so it is the default value.
 */
namespace UdpTransport.Migrate
{
    public enum Importance
    {
        High,
        Medium,
        Low
    }
}
