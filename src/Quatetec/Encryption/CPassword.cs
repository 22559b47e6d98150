/*
 * Derives a key from a password: the UTF-8 text gets the salt appended and is hashed with SHA-256
 * for the configured number of rounds, and the result is kept until read back with
 * GetDerivedPassword. Salt and rounds are public properties, so set them before calling Assign;
 * changing them afterwards does not alter the stored key.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Class holds encrypted password and additional parameters
    /// </summary>
    public class CPassword
    {
        /// <summary>
        /// Salt bytes
        /// </summary>
        public byte[] salt { get; set; }
        /// <summary>
        /// SHA256 rounds
        /// </summary>
        public int rounds { get; set; }

        // local
        protected byte[] m_password;

        /// <summary>
        /// Defaults come from EncryptionLayer.ROUNDS and a fixed 9-byte UTF-8 salt, so two fresh
        /// instances give the same key for the same password.
        /// </summary>
        public CPassword()
        {
            rounds = EncryptionLayer.ROUNDS;
            salt = Encoding.UTF8.GetBytes("_QUATETEC");
        }

        public void Assign(byte[] pwbytes)
        {
            // The bytes are decoded as UTF-8 and re-encoded by the string overload, so invalid
            // UTF-8 sequences become replacement characters before hashing.
            string pwTest = Encoding.UTF8.GetString(pwbytes);

            Assign(pwTest);
        }

        /// <summary>
        /// Assign plain password and apply the algorithm
        /// Note: Passing an empty (but not NULL) password is legal!
        /// </summary>
        /// <param name="password"></param>
        public void Assign(string password)
        {
            // An empty password skips salting and hashing and stores an empty array; a null
            // password throws here on the Length access.
            if (password.Length == 0)
            {
                m_password = Encoding.UTF8.GetBytes("");
                return;
            }

            #region SHA256 in a loop
            // First let us convert password to array of bytes
            byte[] passbuf = Encoding.UTF8.GetBytes(password);

            // Add our salt to it
            passbuf = Combine(passbuf, this.salt);

            // Remember how much bytes we have
            int len = passbuf.Length;

            // default SHA256
            SHA256 SHA256 = SHA256.Create();

            // With rounds at zero the stored value is the raw password-plus-salt bytes; with
            // rounds at 3 it is one hash over all len bytes followed by two rehashes of the
            // previous digest.
            if (this.rounds != 0)
            {
                // Apply the first itearation of SHA256, per specification
                passbuf = SHA256.ComputeHash(passbuf, 0, len);

                // Rehash the digest for the remaining rounds
                for (int n = 1; n < this.rounds; n++)
                {
                    // Only the first KEY_SIZE_BYTES of each 32-byte digest are rehashed, so that
                    // constant must not exceed 32.
                    passbuf = SHA256.ComputeHash(passbuf, 0, EncryptionLayer.KEY_SIZE_BYTES);
                }
            }
            #endregion

            m_password = passbuf;
        }

        public byte[] GetDerivedPassword()
        {
            return m_password;
        }

        //-----------------------------------------
        // helper function - combine two byte array

        public static byte[] Combine(byte[] first, byte[] second)
        {
            // For arrays of 3 and 9 bytes the result has 12 bytes, with the second array starting
            // at index 3.
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
    }
}
