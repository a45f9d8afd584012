/*
 * Adds password-based Rijndael encryption on top of another IDataDecorator. Decorate runs the
 * wrapped decorator first, then encrypts a block of identity bytes, a length and that output.
 * Undecorate reverses this: it decrypts, checks the identity bytes and passes the inner bytes to
 * the wrapped Undecorate. Key, IV and identity all come from the password, so both ends need the
 * same password to read each other's data.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.Decorators
{
    public class CryptDecorator : IDataDecorator
    {
        /// <summary>
        /// Count of derived bytes written before the payload and compared on read.
        /// </summary>
        private const int LenIdentityBlock = 4;
        private const int IterCount = 1000;

        private readonly byte[] _identity;
        private readonly IDataDecorator _base;
        private readonly RijndaelManaged _rijndael;
        private readonly byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

        public CryptDecorator(IDataDecorator baseDecorator, string pswd)
        {
            _base = baseDecorator;
            // IV, Key and identity are taken in this order from one derived byte stream, so
            // reordering these calls changes all three values and data produced with the old order
            // can no longer be read.
            var rdb = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pswd), _salt, IterCount);
            _rijndael = new RijndaelManaged();
            // With the default 128-bit block and 256-bit key, this draws 16 bytes for the IV and
            // then 32 for the Key.
            _rijndael.IV = rdb.GetBytes(_rijndael.BlockSize / 8);
            _rijndael.Key = rdb.GetBytes(_rijndael.KeySize / 8);
            _identity = rdb.GetBytes(LenIdentityBlock);

        }

        public byte[] Decorate(byte[] arr)
        {
            var inner = _base.Decorate(arr);
            using(var ms = new MemoryStream())
            using(var cs = new CryptoStream(ms, _rijndael.CreateEncryptor(), CryptoStreamMode.Write))
            using (var bw = new BinaryWriter(cs))
            {
                
                // Plaintext layout is identity (4 bytes), then an Int32 length, then the inner
                // bytes. For a 10-byte inner array that is 18 bytes, padded to 32 bytes of
                // ciphertext.
                bw.Write(_identity);
                bw.Write(inner.Length);
                bw.Write(inner);
                bw.Flush();
                // FlushFinalBlock writes the padded last block before ms.ToArray is read; without
                // it the tail of the ciphertext would be missing.
                cs.FlushFinalBlock();
                cs.Flush();
                return ms.ToArray();
            }
        }

        public bool EqArrays(byte[] arr1, byte[] arr2)
        {
            if (arr1 == null && arr2 == null) return true;
            if (arr1 == null || arr2 == null) return false;
            if (arr1.Length != arr2.Length) return false;
            for (var i = 0; i < arr1.Length; i++) if (arr1[i] != arr2[i]) return false;
            return true;
        }

        public byte[] Undecorate(byte[] arr)
        {
            try
            {
                using(var ms = new MemoryStream(arr))
                using(var cs = new CryptoStream(ms, _rijndael.CreateDecryptor(), CryptoStreamMode.Read))
                using (var br = new BinaryReader(cs))
                {
                    var identBlock = br.ReadBytes(LenIdentityBlock);
                    // A mismatched identity block means the data came from another password or
                    // another format, so null is returned instead of a payload.
                    if (!EqArrays(identBlock, _identity)) return null;
                    var innerLen = br.ReadInt32();
                    var inner = br.ReadBytes(innerLen);
                    return _base.Undecorate(inner);
                }
            }
            catch(CryptographicException)
            {
                // Decryption failures such as bad padding also yield null, so callers see null
                // rather than an exception in these cases.
                return null;
            }
        }
    }
}
