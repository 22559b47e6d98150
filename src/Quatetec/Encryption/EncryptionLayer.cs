using System;
using System.Security.Cryptography;

namespace Quatetec.Encryption
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The cipher of the keychain files: AES-256-GCM with the key CPassword derives (ROUNDS times
	/// SHA-256 of password and salt). A cipher text is a 12 byte nonce, the encrypted bytes and the
	/// 16 byte tag; a wrong key fails the tag, so Decrypt returns null.
	/// </summary>
	public static class EncryptionLayer
	{
		public const int ROUNDS = 10000;
		public const int KEY_SIZE_BYTES = 32;
		private const int NONCE_SIZE = 12;
		private const int TAG_SIZE = 16;

		//------------------------------------------------------------------------------------------------------
		public static byte[] Encrypt(byte[] vPlain, CPassword aPassword)
		{
			byte[] vData = new byte[NONCE_SIZE + vPlain.Length + TAG_SIZE];
			RandomNumberGenerator.Fill(vData.AsSpan(0, NONCE_SIZE));
			using (AesGcm aAes = new AesGcm(aPassword.GetDerivedPassword(), TAG_SIZE))
				aAes.Encrypt(vData.AsSpan(0, NONCE_SIZE), vPlain, vData.AsSpan(NONCE_SIZE, vPlain.Length), vData.AsSpan(NONCE_SIZE + vPlain.Length));
			return vData;
		}

		//------------------------------------------------------------------------------------------------------
		public static byte[] Decrypt(byte[] vData, CPassword aPassword)
		{
			if (vData.Length < NONCE_SIZE + TAG_SIZE)
				return null;
			byte[] vPlain = new byte[vData.Length - NONCE_SIZE - TAG_SIZE];
			try
			{
				using (AesGcm aAes = new AesGcm(aPassword.GetDerivedPassword(), TAG_SIZE))
					aAes.Decrypt(vData.AsSpan(0, NONCE_SIZE), vData.AsSpan(NONCE_SIZE, vPlain.Length), vData.AsSpan(NONCE_SIZE + vPlain.Length), vPlain);
			}
			catch (CryptographicException e)
			{
				Log.Add("Decrypt: " + e.Message + "\n");
				return null;
			}
			return vPlain;
		}
	}
}
