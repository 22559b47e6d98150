// Stand-in of Javax.Crypto, Java.Security and Android.Security.Keystore: real AES keys in a per-device "AndroidKeyStore".
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Android.Security.Keystore;
using Java.Security;
using Java.Security.Spec;

namespace Java.Security
{
	public interface IKey
	{
	}

	public class GeneralSecurityException : Java.Lang.Exception
	{
		public GeneralSecurityException(string sMessage) : base(sMessage) { }
	}

	//-------------------------------------------------------------------------
	//	KeyStore: "AndroidKeyStore" only; keys live in memory per device home
	//-------------------------------------------------------------------------
	public partial class KeyStore : Java.Lang.Object
	{
		public interface ILoadStoreParameter
		{
		}

		/// <summary>
		/// Keys are held only in this static dictionary, so they are lost when the process ends,
		/// while Android's key store persists them across restarts.
		/// </summary>
		static Dictionary<string, byte[]> s_vKeys = new Dictionary<string, byte[]>();

		public static KeyStore GetInstance(string sType)
		{
			if (sType != "AndroidKeyStore")
				throw new GeneralSecurityException(sType + " not found");
			return new KeyStore();
		}

		public virtual void Load(ILoadStoreParameter aParam)
		{
		}

		static string _Entry(string sAlias)
		{
			return Android.StandIn.Device.Current.DataDir + "|" + sAlias;
		}

		public virtual bool IsKeyEntry(string sAlias)
		{
			lock (s_vKeys)
				return s_vKeys.ContainsKey(_Entry(sAlias));
		}

		public virtual IKey GetKey(string sAlias, char[] aPassword)
		{
			lock (s_vKeys)
			{
				byte[] aKey;
				return s_vKeys.TryGetValue(_Entry(sAlias), out aKey) ? new Javax.Crypto.SecretKey(aKey) : null;
			}
		}

		internal static Javax.Crypto.SecretKey _StoreKey(string sAlias, byte[] aKey)
		{
			lock (s_vKeys)
				s_vKeys[_Entry(sAlias)] = aKey;
			return new Javax.Crypto.SecretKey(aKey);
		}
	}
}

namespace Java.Security.Spec
{
	public interface IAlgorithmParameterSpec
	{
	}
}

namespace Android.Security.Keystore
{
	[Flags]
	public enum KeyStorePurpose
	{
		Encrypt = 1,
		Decrypt = 2
	}

	public static partial class KeyProperties
	{
		public const string KeyAlgorithmAes = "AES";
		public const string BlockModeCbc = "CBC";
		public const string EncryptionPaddingPkcs7 = "PKCS7Padding";
	}

	public partial class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
	{
		internal string m_sAlias;

		public partial class Builder : Java.Lang.Object
		{
			KeyGenParameterSpec m_aSpec = new KeyGenParameterSpec();

			public Builder(string sKeystoreAlias, KeyStorePurpose nPurposes)
			{
				m_aSpec.m_sAlias = sKeystoreAlias;
			}

			/// <summary>
			/// Block modes, paddings and the user-authentication requirement are all ignored in
			/// this stub, so the generated key works for any use without authentication, whereas
			/// Android enforces them.
			/// </summary>
			public virtual Builder SetBlockModes(params string[] vBlockModes) { return this; }
			public virtual Builder SetEncryptionPaddings(params string[] vPaddings) { return this; }
			public virtual Builder SetUserAuthenticationRequired(bool fRequired) { return this; }
			public virtual KeyGenParameterSpec Build() { return m_aSpec; }
		}
	}
}

namespace Javax.Crypto
{
	public interface ISecretKey : IKey
	{
	}

	internal class SecretKey : Java.Lang.Object, ISecretKey
	{
		internal byte[] m_aKey;
		internal SecretKey(byte[] aKey) { m_aKey = aKey; }
	}

	public class BadPaddingException : GeneralSecurityException
	{
		public BadPaddingException(string sMessage) : base(sMessage) { }
	}

	public class IllegalBlockSizeException : GeneralSecurityException
	{
		public IllegalBlockSizeException(string sMessage) : base(sMessage) { }
	}

	public enum CipherMode
	{
		EncryptMode = 1
	}

	//-------------------------------------------------------------------------
	//	KeyGenerator: AES keys (256 bit) stored in the AndroidKeyStore
	//-------------------------------------------------------------------------
	public partial class KeyGenerator : Java.Lang.Object
	{
		KeyGenParameterSpec m_aSpec;

		public static KeyGenerator GetInstance(string sAlgorithm, string sProvider)
		{
			if (sAlgorithm != KeyProperties.KeyAlgorithmAes || sProvider != "AndroidKeyStore")
				throw new GeneralSecurityException(sAlgorithm + " from " + sProvider + " not found");
			return new KeyGenerator();
		}

		public void Init(IAlgorithmParameterSpec aParams)
		{
			m_aSpec = (KeyGenParameterSpec)aParams;
		}

		public ISecretKey GenerateKey()
		{
			return KeyStore._StoreKey(m_aSpec.m_sAlias, RandomNumberGenerator.GetBytes(32));
		}
	}

	//-------------------------------------------------------------------------
	//	Cipher: "AES/CBC/PKCS7Padding", real AES, encrypting
	//-------------------------------------------------------------------------
	public partial class Cipher : Java.Lang.Object
	{
		byte[] m_aKey;
		byte[] m_aIV;

		public static Cipher GetInstance(string sTransformation)
		{
			if (sTransformation != "AES/CBC/PKCS7Padding")
				throw new GeneralSecurityException("Cannot find any provider supporting " + sTransformation);
			return new Cipher();
		}

		/// <summary>
		/// The mode is ignored in this stub, and every Init draws a fresh random 16-byte IV, so
		/// DoFinal only ever encrypts.
		/// </summary>
		public void Init(CipherMode nMode, IKey aKey)
		{
			m_aKey = ((SecretKey)aKey).m_aKey;
			m_aIV = RandomNumberGenerator.GetBytes(16);
		}

		public byte[] DoFinal(byte[] aInput)
		{
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = m_aKey;
				return aAes.EncryptCbc(aInput, m_aIV, PaddingMode.PKCS7);
			}
		}
	}
}
