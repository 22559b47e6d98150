using Android.Hardware.Fingerprints;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;

namespace Quatetec.BW6
{
	/// <summary>
	/// Builds the CryptoObject that a fingerprint prompt unlocks: an AES cipher on a key in the
	/// AndroidKeyStore, made on first use.
	/// </summary>
	class CryptoObjectHelper
	{
		const string KEY_NAME = "quatetec.fingerprint.key";
		const string KEYSTORE_NAME = "AndroidKeyStore";
		const string TRANSFORMATION = KeyProperties.KeyAlgorithmAes + "/"
			+ KeyProperties.BlockModeCbc + "/" + KeyProperties.EncryptionPaddingPkcs7;

		KeyStore m_aKeyStore;

		public CryptoObjectHelper()
		{
			m_aKeyStore = KeyStore.GetInstance(KEYSTORE_NAME);
			m_aKeyStore.Load(null);
		}

		public FingerprintManager.CryptoObject BuildCryptoObject()
		{
			if (!m_aKeyStore.IsKeyEntry(KEY_NAME))
				_CreateKey();

			Cipher aCipher = Cipher.GetInstance(TRANSFORMATION);
			aCipher.Init(CipherMode.EncryptMode, m_aKeyStore.GetKey(KEY_NAME, null));
			return new FingerprintManager.CryptoObject(aCipher);
		}

		void _CreateKey()
		{
			KeyGenerator aKeyGen = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, KEYSTORE_NAME);
			aKeyGen.Init(new KeyGenParameterSpec.Builder(KEY_NAME,
					KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
				.SetBlockModes(KeyProperties.BlockModeCbc)
				.SetEncryptionPaddings(KeyProperties.EncryptionPaddingPkcs7)
				.SetUserAuthenticationRequired(true)
				.Build());
			aKeyGen.GenerateKey();
		}
	}
}

// QuatetecPasswordStore imports this namespace; nothing of the fingerprint part lives in it.
namespace Quatetec.BotWallet
{
}
