using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Beldeno.Tools
{
    /// <summary>
    /// BitConverter extensions
    /// </summary>
    public static class BitconverterExt
    {
        /// <summary>
        /// Decimal.GetBits gives four ints, and each becomes 4 bytes in machine byte order, so the
        /// result is always 16 bytes.
        /// </summary>
        public static byte[] GetBytes(decimal dec)
        {
            Int32[] bits = decimal.GetBits(dec);
            var bytes = new List<byte>();
            foreach (int i in bits)
            {
                bytes.AddRange(BitConverter.GetBytes(i));
            }

            return bytes.ToArray();
        }

        public static decimal ToDecimal(byte[] bytes)
        {
            if (bytes.Length != 16)
                throw new Exception("A decimal must be created from exactly 16 bytes");

            var bits = new Int32[4];
            // Reads at offsets 0, 4, 8 and 12, rebuilding the four ints in the same order GetBits
            // produced them.
            for (var i = 0; i <= 15; i += 4)
            {
                bits[i / 4] = BitConverter.ToInt32(bytes, i);
            }

            var dec = new Decimal(bits);
            return dec;
        }

        public static byte[] GetBytes(DateTime val)
        {
            // ToBinary keeps the Kind, and for local times the offset as well, so FromBinary
            // restores the same kind of value.
            return BitConverter.GetBytes(val.ToBinary());
        }

        public static DateTime ToDateTime(byte[] bytes)
        {
            return DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
        }

        public static byte[] GetBytes(this string val)
        {
            // Null and "" both map to null, and ToString turns null or empty bytes back into null,
            // so an empty string does not survive a round trip.
            if (string.IsNullOrEmpty(val))
                return null;

            return Encoding.UTF8.GetBytes(val);
        }

        public static string ToString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// Converts the array of objects of type {T} to array of bytes.
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="array">The array of objects</param>
        /// <param name="bytesConverter">The delegate function converting object to the byte array</param>
        /// <returns>The byte array resulting</returns>
        public static byte[] GetBytes<T>(this T[] array, Func<T, byte[]> bytesConverter)
        {
            // Results are joined with no separators, so every element must produce bytes of the
            // same length for ToArray to split them again.
            return array.SelectMany(bytesConverter).ToArray();
        }

        public static T[] ToArray<T>(this byte[] bytes, Func<byte[], T> bytesConverter, int valueLength)
        {
            // Integer division leaves no room for a trailing partial block. If the length is not a
            // multiple of valueLength, the copy fails on the last chunk.
            var blocks = new T[(bytes.Length / valueLength)];

            var i = 0;
            var indx = 0;

            while (i < bytes.Length)
            {
                byte[] data = new byte[valueLength];
                Array.Copy(bytes, i, data, 0, valueLength);
                blocks[indx] = bytesConverter(data);

                i += valueLength;
                indx++;
            }

            return blocks;
        }

        /// <summary>
        /// Converts the array of bytes to the array of objects of type {T}.
        /// </summary>
        /// <typeparam name="T">Type of objects</typeparam>
        /// <param name="bytes">The byte array</param>
        /// <param name="bytesConverter">The delegate function converting byte array to the array of objects</param>
        /// <param name="valueLength">Length of single object of type {T} content</param>
        /// <returns>The array of objects</returns>
        public static T[] ToArray<T>(this byte[] bytes, Func<byte[], int, T> bytesConverter, int valueLength)
        {
            // The converter gets the whole array plus an offset, which fits BitConverter.ToInt32
            // and similar methods, and avoids copying each block.
            var blocks = new T[(bytes.Length / valueLength)];

            var i = 0;
            var indx = 0;

            while (i < bytes.Length)
            {
                blocks[indx] = bytesConverter(bytes, i);

                i += valueLength;
                indx++;
            }

            return blocks;
        }

        /// <summary>
        /// Разбор логического значения: целое число больше нуля - true,
        /// иначе - стандартный разбор "true" / "false"
        /// </summary>
        public static bool ParseBool(this string s)
        {
            int b;
            if(int.TryParse(s, out b))
            {
                // Any integer is accepted: "2" gives true, while "0" and "-1" give false.
                return b > 0;
            }

            return bool.Parse(s);
        }

        public static bool TryParseBool(this string s, out bool b)
        {
            int temp;
            if (int.TryParse(s, out temp))
            {
                b =  temp > 0;
                return true;
            }

            // If the text is not an integer, this falls back to "true"/"false" in any letter case.
            return bool.TryParse(s, out b);
        }
    }
}
