using System;
using System.Security.Cryptography;
using System.Text;

namespace Galvira.Crypto
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Simple text encryption for values kept in settings and the manifest: AES-256-CBC with a key
	/// derived from the password (PBKDF2-SHA256, fixed salt); the result is base64 of IV + cipher text.
	/// </summary>
	public class CrySimpleCrypt
	{
		private static readonly byte[] SALT = Encoding.ASCII.GetBytes("Galvira.CrySimpleCrypt");
		private const int ROUNDS = 10000;

		private byte[] m_aKey;

		//------------------------------------------------------------------------------------------------------
		public void SetPassword(string sPassword)
		{
			m_aKey = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sPassword), SALT, ROUNDS, HashAlgorithmName.SHA256, 32);
		}

		//------------------------------------------------------------------------------------------------------
		public string Encrypt(string sPlain)
		{
			byte[] aIV = RandomNumberGenerator.GetBytes(16);
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = m_aKey;
				byte[] aCipher = aAes.EncryptCbc(Encoding.UTF8.GetBytes(sPlain), aIV);
				byte[] aResult = new byte[16 + aCipher.Length];
				aIV.CopyTo(aResult, 0);
				aCipher.CopyTo(aResult, 16);
				return Convert.ToBase64String(aResult);
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Throws a CryptographicException or FormatException when the text is not base64 or its padding
		/// fails; with another password that is most often, not always, the case.
		/// </summary>
		public string Decrypt(string sBase64)
		{
			byte[] aData = Convert.FromBase64String(sBase64);
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = m_aKey;
				return Encoding.UTF8.GetString(aAes.DecryptCbc(aData.AsSpan(16), aData.AsSpan(0, 16)));
			}
		}
	}
}
