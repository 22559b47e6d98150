using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galvira;
using Galvira.SubFileSystem;
using Newtonsoft.Json;
using Quatetec.Encryption;

namespace Quatetec
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The content of a keychain. Its header (the .spm file) is plain JSON: Version, TwoFactor, Salt,
	/// Check (a known text encrypted with the key, to tell a wrong password) and DeletedEntries (guids).
	/// Each entry "name_guid.spe" is the JSON {Category, Title, Attachment} encrypted through
	/// EncryptionLayer; an entry with Attachment has its encrypted bytes in "name_guid.bin".
	/// </summary>
	public class KeychainEx
	{
		internal const int VERSION = 1;
		private const string CHECKTEXT = "Keychain";

		private class Header
		{
			public int Version;
			public bool TwoFactor;
			public string Salt;
			public string Check;
			public List<string> DeletedEntries = new List<string>();
		}

		private class Entry
		{
			public string Category;
			public string Title;
			public bool Attachment;
		}

		private KeychainInfo m_aInfo;
		private Header m_aHeader;
		private CPassword m_aPassword;

		//------------------------------------------------------------------------------------------------------
		internal KeychainEx(KeychainInfo aInfo)
		{
			m_aInfo = aInfo;
		}

		//------------------------------------------------------------------------------------------------------
		internal string Name { get { return m_aInfo.WalletName; } }

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Reads the header; it stays null when the file is missing or no header.
		/// </summary>
		public void Prefetch()
		{
			m_aHeader = null;
			try
			{
				m_aHeader = JsonConvert.DeserializeObject<Header>(File.ReadAllText(m_aInfo.FilePath));
			}
			catch (Exception)
			{
			}
		}

		//------------------------------------------------------------------------------------------------------
		public bool Is2FA()
		{
			return m_aHeader != null && m_aHeader.TwoFactor;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Guids of the entries deleted on any device; setting them saves the header.
		/// </summary>
		public List<string> DeletedEntries
		{
			get { return m_aHeader != null ? m_aHeader.DeletedEntries : null; }
			set
			{
				m_aHeader.DeletedEntries = value ?? new List<string>();
				_SaveHeader();
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Reads the header and derives the key from the password and the header's salt.
		/// </summary>
		internal SubFileResult Unlock(string sPassword)
		{
			Prefetch();
			if (m_aHeader == null || m_aHeader.Salt == null || m_aHeader.Check == null)
				return SubFileResult.ErrorFileFormat;
			if (m_aHeader.Version != VERSION)
				return SubFileResult.ErrorUnsupportedKeychain;
			CPassword aPassword = _DerivePassword(sPassword);
			byte[] vCheck = EncryptionLayer.Decrypt(Convert.FromBase64String(m_aHeader.Check), aPassword);
			if (vCheck == null || Encoding.UTF8.GetString(vCheck) != CHECKTEXT)
				return SubFileResult.ErrorWrongPassword;
			m_aPassword = aPassword;
			return SubFileResult.NoError;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the header of a new keychain; the keychain stays unlocked.
		/// </summary>
		internal SubFileResult Create(string sPassword)
		{
			if (string.IsNullOrEmpty(sPassword) || File.Exists(m_aInfo.FilePath))
				return SubFileResult.ErrorArgument;
			m_aHeader = new Header { Version = VERSION, Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)) };
			m_aPassword = _DerivePassword(sPassword);
			m_aHeader.Check = Convert.ToBase64String(EncryptionLayer.Encrypt(Encoding.UTF8.GetBytes(CHECKTEXT), m_aPassword));
			_SaveHeader();
			return SubFileResult.NoError;
		}

		//------------------------------------------------------------------------------------------------------
		internal void Lock()
		{
			m_aPassword = null;
		}

		//------------------------------------------------------------------------------------------------------
		public List<string> GetCategories()
		{
			SortedSet<string> vCategories = new SortedSet<string>(StringComparer.Ordinal);
			foreach (Entry aEntry in _ReadEntries().Values)
			{
				if (!string.IsNullOrEmpty(aEntry.Category))
					vCategories.Add(aEntry.Category);
			}
			return new List<string>(vCategories);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Guids of the entries that have an attachment.
		/// </summary>
		internal List<string> GetAttachmentEntries()
		{
			List<string> vGuids = new List<string>();
			foreach (KeyValuePair<string, Entry> aPair in _ReadEntries())
			{
				if (aPair.Value.Attachment)
					vGuids.Add(aPair.Key);
			}
			return vGuids;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The local entries that the key opens, by guid.
		/// </summary>
		private Dictionary<string, Entry> _ReadEntries()
		{
			Dictionary<string, Entry> vEntries = new Dictionary<string, Entry>();
			if (m_aPassword == null)
				return vEntries;
			foreach (string sFile in m_aInfo.GetLocalFiles(true, false, false, false))
			{
				byte[] vPlain = EncryptionLayer.Decrypt(File.ReadAllBytes(sFile), m_aPassword);
				if (vPlain != null)
					vEntries[WalletManager.GetEntryGuidFromFilename(Path.GetFileName(sFile), Name)] = JsonConvert.DeserializeObject<Entry>(Encoding.UTF8.GetString(vPlain));
			}
			return vEntries;
		}

		//------------------------------------------------------------------------------------------------------
		private CPassword _DerivePassword(string sPassword)
		{
			CPassword aPassword = new CPassword();
			aPassword.salt = Convert.FromBase64String(m_aHeader.Salt);
			aPassword.Assign(sPassword);
			return aPassword;
		}

		//------------------------------------------------------------------------------------------------------
		private void _SaveHeader()
		{
			_Write(m_aInfo.FilePath, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(m_aHeader)));
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes a file of the keychain and records its save time, so that the merge pushes it.
		/// </summary>
		private void _Write(string sFilePath, byte[] vData)
		{
			File.WriteAllBytes(sFilePath, vData);
			m_aInfo.m_aWalletManager.OnKeychainEntrySaved(sFilePath);
		}
	}
}
