using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvira.SubFileSystem
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The encrypted wallet file (.wlt). It holds one text, the wallet's content, encrypted with a key
	/// derived from the password: "GSF1", 16 bytes salt, 16 bytes IV, the AES-256-CBC cipher text, and an
	/// HMAC-SHA256 over everything before it. PBKDF2-SHA256 (100000 rounds) of the password and the salt
	/// gives 64 bytes: the AES key, then the HMAC key. A wrong password fails the HMAC check.
	/// </summary>
	public class SubFile
	{
		private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("GSF1");
		private const int ROUNDS = 100000;
		private const int SALTSIZE = 16;
		private const int IVSIZE = 16;
		private const int MACSIZE = HMACSHA256.HashSizeInBytes;

		private string m_sFilename;
		private string m_sPassword;
		private string m_sContent;

		//------------------------------------------------------------------------------------------------------
		public SubFile(string sFilename)
		{
			m_sFilename = sFilename;
		}

		//------------------------------------------------------------------------------------------------------
		public string Filename { get { return m_sFilename; } }

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The decrypted content; Save writes it.
		/// </summary>
		public string Content
		{
			get { return m_sContent; }
			set { m_sContent = value; }
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes a new file with empty content; an existing file is never overwritten.
		/// </summary>
		public SubFileResult Create(string sPassword)
		{
			if (string.IsNullOrEmpty(sPassword) || File.Exists(m_sFilename))
				return SubFileResult.ErrorArgument;
			m_sPassword = sPassword;
			m_sContent = "";
			Save();
			return SubFileResult.NoError;
		}

		//------------------------------------------------------------------------------------------------------
		public SubFileResult Open(string sPassword)
		{
			if (string.IsNullOrEmpty(sPassword))
				return SubFileResult.ErrorArgument;
			byte[] aData = File.ReadAllBytes(m_sFilename);
			int nHeader = MAGIC.Length + SALTSIZE + IVSIZE;
			if (aData.Length < nHeader + MACSIZE || !aData.AsSpan(0, MAGIC.Length).SequenceEqual(MAGIC))
				return SubFileResult.ErrorFileFormat;
			byte[] aKeys = _DeriveKeys(sPassword, aData.AsSpan(MAGIC.Length, SALTSIZE).ToArray());
			int nMac = aData.Length - MACSIZE;
			byte[] aMac = HMACSHA256.HashData(aKeys.AsSpan(32, 32), aData.AsSpan(0, nMac));
			if (!CryptographicOperations.FixedTimeEquals(aMac, aData.AsSpan(nMac)))
				return SubFileResult.ErrorWrongPassword;
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = aKeys.AsSpan(0, 32).ToArray();
				byte[] aPlain = aAes.DecryptCbc(aData.AsSpan(nHeader, nMac - nHeader), aData.AsSpan(MAGIC.Length + SALTSIZE, IVSIZE));
				m_sContent = Encoding.UTF8.GetString(aPlain);
			}
			m_sPassword = sPassword;
			return SubFileResult.NoError;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Encrypts the content with a fresh salt and IV and replaces the file through a temp file.
		/// </summary>
		public void Save()
		{
			byte[] aSalt = RandomNumberGenerator.GetBytes(SALTSIZE);
			byte[] aIV = RandomNumberGenerator.GetBytes(IVSIZE);
			byte[] aKeys = _DeriveKeys(m_sPassword, aSalt);
			byte[] aCipher;
			using (Aes aAes = Aes.Create())
			{
				aAes.Key = aKeys.AsSpan(0, 32).ToArray();
				aCipher = aAes.EncryptCbc(Encoding.UTF8.GetBytes(m_sContent ?? ""), aIV);
			}
			MemoryStream aStream = new MemoryStream();
			aStream.Write(MAGIC);
			aStream.Write(aSalt);
			aStream.Write(aIV);
			aStream.Write(aCipher);
			aStream.Write(HMACSHA256.HashData(aKeys.AsSpan(32, 32), aStream.ToArray()));
			string sTempFile = m_sFilename + ".tmp";
			File.WriteAllBytes(sTempFile, aStream.ToArray());
			File.Move(sTempFile, m_sFilename, true);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Re-encrypts the open file with a new password.
		/// </summary>
		public void ChangePassword(string sPassword)
		{
			if (string.IsNullOrEmpty(sPassword) || m_sPassword == null)
				throw new ArgumentException("No password or file not open");
			m_sPassword = sPassword;
			Save();
		}

		//------------------------------------------------------------------------------------------------------
		public void Close()
		{
			m_sPassword = null;
			m_sContent = null;
		}

		//------------------------------------------------------------------------------------------------------
		private static byte[] _DeriveKeys(string sPassword, byte[] aSalt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sPassword), aSalt, ROUNDS, HashAlgorithmName.SHA256, 64);
		}
	}
}
