/*
 * Pair of byte-array transforms in which Undecorate reverses Decorate.
 */
namespace Common.Decorators
{
    public interface IDataDecorator
    {
        byte[] Decorate(byte[] arr);
        byte[] Undecorate(byte[] arr); 
    }
}
