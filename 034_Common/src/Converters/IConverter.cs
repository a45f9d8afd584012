/*
 * Two-way contract between objects and byte arrays, implemented by every converter here.
 */
namespace Common.Converters
{
    public interface IConverter
    {
        byte[] Serialize(object obj);
        object Deserialize(byte[] data);
    }
}
