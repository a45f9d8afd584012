/*
 * No-op decorator that returns its input array unchanged, usable as the base of a CryptDecorator
 * chain.
 */
namespace Common.Decorators
{
    public class EmptyDecorator : IDataDecorator
    {
        public byte[] Decorate(byte[] arr)
        {
           return arr;
        }

        public byte[] Undecorate(byte[] arr)
        {
            return arr;
        }
    }
}
