/*
 * Converts strings to and from UTF-8 bytes.
 */
using System;
using System.Text;

namespace Common.Converters
{
    public class StringConverter: IConverter
    {
        public byte[] Serialize(object obj)
        {
            var str = obj as string;
            // Null and every non-string argument are rejected with ArgumentException, since the
            // as-cast yields null for both.
            if (str == null) throw new ArgumentException("param not string");
            return Encoding.UTF8.GetBytes(str);
        }

        public object Deserialize(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
    }
}
