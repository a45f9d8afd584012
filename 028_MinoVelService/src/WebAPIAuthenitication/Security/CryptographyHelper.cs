namespace WebAPIAuthenitication.Security
{
    using System;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography;
    using System.Text;
    
    public class CryptographyHelper
    {
        /// <summary>
        /// Get an X509 certificate having the name (subject name) passed in
        /// </summary>
        /// <param name="subjectName"> Subject name of the certificate to retrieve</param>
        /// <returns> Requested certificate </returns>
        /// <exception cref="Exception"> Thrown if certificate can't be found </exception>
        public X509Certificate2 GetX509Certificate(string subjectName)
        {
            // Opens the local machine's personal store, so the certificate must be installed for
            // the machine, not the current user.
            var certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadOnly);

            X509Certificate2 certificate;

            try
            {
                // The match is on the full distinguished name, ignoring case, so a bare common
                // name does not match unless the subject is only that name. The first match wins
                // when several certificates share a subject.
                certificate = (from cert in certStore.Certificates.OfType<X509Certificate2>()
                               where cert.SubjectName.Name.Equals(subjectName, StringComparison.OrdinalIgnoreCase)
                               select cert).FirstOrDefault();
            }
            finally { certStore.Close(); }

            // The store is already closed here; a missing certificate is reported by exception
            // rather than by returning null.
            if (certificate == null)
            {
                throw new Exception(string.Format("Certificate '{0}' not found.", subjectName));
            }

            return certificate;
        }

        /// <summary>
        /// Encrypt a block of plain text using the associated public key
        /// </summary>
        /// <param name="certificate"> Certificate </param>
        /// <param name="plainToken"> Token to be encrypted </param>
        /// <returns> Encrypted token, as a base64 string </returns>
        public string Encrypt(X509Certificate2 certificate, string plainToken)
        {
            // Only the public key is needed, so any party holding the certificate can encrypt. The
            // cast needs a key backed by RSACryptoServiceProvider.
            var publicKey = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            var plainBytes = Encoding.UTF8.GetBytes(plainToken);

            // Encrypt 
            var cipherBytes = publicKey.Encrypt(plainBytes, true);

            // Encryption uses OAEP padding, so with a 2048-bit key the UTF-8 token can be at most
            // 214 bytes; a longer token makes Encrypt throw.
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// Decrypt a block of cipher text using the associated private key
        /// </summary>
        /// <param name="certificate"> Certificate </param>
        /// <param name="encryptedToken"> Token to be decrypted </param>
        /// <returns> Plain text version of the token </returns>
        public string Decrypt(X509Certificate2 certificate, string encryptedToken)
        {
            // Needs the certificate to carry an accessible private key; PrivateKey is null
            // otherwise and the call below fails.
            var privateKey = (RSACryptoServiceProvider)certificate.PrivateKey;
            var cipherBytes = Convert.FromBase64String(encryptedToken);

            // Decrypt
            var plainBytes = privateKey.Decrypt(cipherBytes, true);

            // The padding flag must match the one used in Encrypt, or decryption throws.
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
