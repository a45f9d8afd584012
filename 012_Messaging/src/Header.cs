/*
 * Writes and reads a small binary header holding a name and a version. The layout is a 32-bit
 * marker, then the name and the version as length-prefixed UTF-8 strings from BinaryWriter, then
 * the same marker again. The marker at both ends lets a reader reject bytes that are not a header.
 */
#region

using System.IO;
using System.Text;
using Common.Interfaces;

#endregion

namespace Messaging
{
    public class Header : IHeader
    {
        private const int UniqueId = 0x20870C4E;

        public string Name { get; private set; }

        public string Version { get; private set; }

        public Header(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public static byte[] Serialize(IHeader h)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(UniqueId);
                bw.Write(h.Name);
                bw.Write(h.Version);
                bw.Write(UniqueId);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns false instead of throwing for null, truncated or malformed input, and when
        /// either marker differs; h stays null in all those cases.
        /// </summary>
        public static bool TryDesirialize(byte[] b, out IHeader h)
        {
            h = null;
            try
            {
                using (var ms = new MemoryStream(b))
                using (var br = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (br.ReadInt32() != UniqueId) return false;

                    var name = br.ReadString();
                    var version = br.ReadString();

                    if (br.ReadInt32() != UniqueId) return false;

                    h = new Header(name, version);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only the leading marker and returns null on any failure, so bytes without the
        /// trailing marker still decode.
        /// </summary>
        public static IHeader Desirialize(byte[] b)
        {
            try
            {
                using (var ms = new MemoryStream(b))
                using (var br = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (br.ReadInt32() != UniqueId) return null;

                    var name = br.ReadString();
                    var version = br.ReadString();

                    return new Header(name, version);
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
