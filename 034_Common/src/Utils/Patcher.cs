/*
 * Packs an array of byte arrays into one buffer and unpacks it again. Patch writes an Int32 count,
 * then an Int32 length and the bytes for each part, and Depatch reads that layout back in the same
 * order. Integers go through BitConverter, so both sides must share its byte order.
 */
using System;

namespace Common.Utils
{
    public static class Patcher
    {
        private static Int64 SumLength(byte[][] arr)
        {
            Int64 ret = 0;
            foreach (var t in arr)
                ret += t.Length;
            return ret;
        }

        public static byte[] Patch(byte[][] arr)
        {
            // For {{1, 2}, {}} this is 4 + 2*4 + 2 = 14 bytes: count 2, length 2, bytes 1 and 2,
            // then length 0.
            var ret = new byte[4 + arr.Length*4 + SumLength(arr)];
            int position = 0;
            Array.Copy(BitConverter.GetBytes(arr.Length), 0, ret, position, 4);
            position += 4;
            foreach(var t in arr)
            {
                Array.Copy(BitConverter.GetBytes(t.Length), 0, ret, position, 4);
                position += 4;
                Array.Copy(t, 0, ret, position, t.Length);
                position += t.Length;

            }
            return ret;
        }

        public static byte[][] Depatch(byte[] arr)
        {
            int position = 0;
            // Truncated input makes BitConverter or Array.Copy throw rather than return partial
            // data.
            var quantity = BitConverter.ToInt32(arr, position);
            position += 4;
            var retArr = new byte[quantity][];
            for(int i=0; i<quantity; i++)
            {
                var arrLength = BitConverter.ToInt32(arr, position);
                position += 4;
                retArr[i] = new byte[arrLength];

                Array.Copy(arr, position, retArr[i], 0, arrLength);
                position += arrLength;
            }
            return retArr;
        }
    }
}
