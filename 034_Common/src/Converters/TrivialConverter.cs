/*
 * Passes byte arrays through unchanged in both directions, returning the same array instance
 * without copying. Any other input to Serialize throws ArgumentException.
 */
using System;

namespace Common.Converters
{
    public class TrivialConverter: IConverter
    {
        public byte[] Serialize(object obj)
        {
            if (!(obj is byte[])) throw new ArgumentException("obj должен быть byte[]");
            return (byte[])obj;
        }

        public object Deserialize(byte[] data)
        {
            return data;
        }
    }
}
