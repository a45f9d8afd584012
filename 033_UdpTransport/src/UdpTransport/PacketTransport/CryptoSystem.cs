/*
 * Symmetric encryption keyed by a password. The constructor derives an IV, a key and a 4-byte
 * identity block from one PBKDF2 stream. Encode puts a fixed 4-byte marker in front of the data
 * and encrypts both. Decode decrypts, checks the marker and returns the rest of the plaintext. It
 * returns null when the marker does not match or when decryption throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace UdpTransport.PacketTransport
{
    class CryptoSystem : IDisposable
    {
        /// <summary>
        /// Disposed and set to null by Dispose; Encode and Decode must not be called after that.
        /// </summary>
        RijndaelManaged _r;
        readonly byte[] _salt = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; 
        int _iterCount = 1000;

        /// <summary>
        /// Marker written before every payload; Decode compares it byte by byte to detect a wrong
        /// password or data that is not a packet.
        /// </summary>
        readonly byte[] _uniqueID = new byte[] { 0x11, 110-2, 32+12, 100+120 };
        private const int _lenIdentityBlock = 4;

        public CryptoSystem(string pswd)
        {
            // Successive GetBytes calls take the next bytes of the same derived stream, so the
            // order IV, key, identity matters. Changing it changes all three values and breaks
            // compatibility with peers that use the same password.
            var pdb = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pswd), _salt, _iterCount);
            _r = new RijndaelManaged();
            // With the default 128-bit block and 256-bit key, this takes 16 bytes for the IV and
            // then 32 bytes for the key.
            _r.IV = pdb.GetBytes(_r.BlockSize / 8);
            _r.Key = pdb.GetBytes(_r.KeySize / 8);
            _identity = pdb.GetBytes(_lenIdentityBlock);
        }

        public byte[] Encode(byte[] arr)
        {
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, _r.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(_uniqueID, 0, _uniqueID.Length);
            cs.Write(arr, 0, arr.Length);
            cs.FlushFinalBlock();
            return ms.ToArray();
        }

        public byte[] Decode(byte[] arr)
        {
            byte[] result = null;
            try
            {
                MemoryStream ms = new MemoryStream(arr);
                CryptoStream cs = new CryptoStream(ms, _r.CreateDecryptor(), CryptoStreamMode.Read);
                byte[] un = new byte[_uniqueID.Length];
                cs.Read(un, 0, un.Length);
                for (int i = 0; i < un.Length; i++)
                    if (un[i] != _uniqueID[i])
                        return null;
                // The ciphertext is never shorter than the plaintext left after padding, so a
                // buffer of arr.Length is large enough. It is then trimmed to the byte count
                // actually read.
                result = new byte[arr.Length];
                int readed = cs.Read(result, 0, result.Length);
                Array.Resize(ref result, readed);
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        private byte[] _identity;

        public byte[] GetIdentity()
        {
            return _identity;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (_r != null)
            {
                _r.Dispose();
                _r = null;
            }
        }

        #endregion
    }
}
