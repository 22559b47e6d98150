using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Galvira;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Quatetec
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A keychain (.spm) in the wallet list: its header, and beside it in the same folder its entries
	/// (name_guid.spe), attachments (name_guid.bin) and containers (name_timestamp.entries). Opening
	/// first merges these files with the cloud when one is connected.
	/// </summary>
	public class KeychainInfo : WalletInfo
	{
		private KeychainEx m_aKeychain;
		private SynchronizationContext m_aUiContext;

		//------------------------------------------------------------------------------------------------------
		internal KeychainInfo(WalletManager aWalletManager, string sFilePath)
			: this(aWalletManager, sFilePath, DateTime.MinValue)
		{
		}

		//------------------------------------------------------------------------------------------------------
		internal KeychainInfo(WalletManager aWalletManager, string sFilePath, DateTime dtCreated)
			: base(aWalletManager, sFilePath, dtCreated)
		{
			m_aKeychain = new KeychainEx(this);
		}

		//------------------------------------------------------------------------------------------------------
		public KeychainEx Keychain { get { return m_aKeychain; } }

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Guids of the entries with an attachment, as the last attachment merge was given them.
		/// </summary>
		public List<string> AttachmentEntries { get; set; }

		//------------------------------------------------------------------------------------------------------
		public override SubFileResult Create(string sPassword)
		{
			return m_aKeychain.Create(sPassword);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Checks the password. With a cloud, a newer cloud header is pulled first (its DeletedEntries
		/// decide the merge), then the merge queues are filled; Pending means StartActivity runs them and
		/// KeychainEntriesMerged opens the keychain. NoError: nothing to merge, open it now.
		/// </summary>
		public SubFileResult StartOpen(string sPassword, bool fOnline)
		{
			SubFileResult nResult = m_aKeychain.Unlock(sPassword);
			if (nResult != SubFileResult.NoError)
				return nResult;
			m_aUiContext = SynchronizationContext.Current;
			if (!fOnline || !m_aWalletManager.CloudAuthorized || !m_aWalletManager.CloudHaveFileInfos)
				return SubFileResult.NoError;
			if (m_aWalletManager.SyncKeychainHeader(this, true))
			{
				m_aWalletManager.AsyncCompleted += _OnHeaderPulled;
				return SubFileResult.Pending;
			}
			m_aWalletManager.MergeKeychainFiles(this);
			return m_aWalletManager.NeedsCloudSync ? SubFileResult.Pending : SubFileResult.NoError;
		}

		//------------------------------------------------------------------------------------------------------
		private void _OnHeaderPulled(object oSender, AsyncCompletedEventArgs aArgs)
		{
			CloudPullFileAsyncCompletedEventArgs aPullArgs = aArgs as CloudPullFileAsyncCompletedEventArgs;
			if (aPullArgs == null || aPullArgs.FileName != FilePath)
				return;
			m_aWalletManager.AsyncCompleted -= _OnHeaderPulled;
			m_aKeychain.Prefetch();
			m_aWalletManager.MergeKeychainFiles(this);
			// Only the queue reports the end of the merge (KeychainEntriesMerged, which opens the
			// keychain); with nothing left to merge, the header is queued once more.
			if (!m_aWalletManager.NeedsCloudSync)
			{
				ModifiedTime = DateTime.MinValue;
				m_aWalletManager.MergeKeychainFiles(this);
			}
			m_aWalletManager.CloudStartMergeKeychainEntries();
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Opens the keychain as the current wallet (on a worker thread). Its attachments are then merged
		/// on the UI thread, after StartActivity's continuation that was queued before.
		/// </summary>
		public void OpenModel()
		{
			Main.OpenKeychainModel(this);
			WalletManager aManager = m_aWalletManager;
			if (aManager.MergeAttachments && aManager.CloudAuthorized && aManager.CloudHaveFileInfos && m_aUiContext != null)
			{
				List<string> vAttachmentEntries = m_aKeychain.GetAttachmentEntries();
				m_aUiContext.Post(x =>
				{
					aManager.MergeKeychainAttachments(this, null, vAttachmentEntries);
					aManager.CloudStartMergeKeychainEntries();
				}, null);
			}
		}

		//------------------------------------------------------------------------------------------------------
		public override void Close(bool fExpunge)
		{
			base.Close(fExpunge);
			m_aKeychain.Lock();
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Full paths of the keychain's local files of the kinds asked for.
		/// </summary>
		public List<string> GetLocalFiles(bool fEntries, bool fHeader, bool fContainers, bool fAttachments)
		{
			List<string> vFiles = new List<string>();
			string sDirectory = Path.GetDirectoryName(FilePath);
			if (!Directory.Exists(sDirectory))
				return vFiles;
			foreach (string sFile in Directory.GetFiles(sDirectory))
			{
				string sFileName = Path.GetFileName(sFile);
				if ((fHeader && sFileName == FileName) ||
					(fEntries && WalletManager.GetEntryGuidFromFilename(sFileName, WalletName) != "") ||
					(fContainers && KeychainContainerFile.IsContainerFile(sFileName, this)) ||
					(fAttachments && WalletManager.IsKeychainAttachmentFile(sFileName, WalletName)))
					vFiles.Add(sFile);
			}
			return vFiles;
		}

		//------------------------------------------------------------------------------------------------------
		public void DeleteLocalFiles()
		{
			foreach (string sFile in GetLocalFiles(true, true, true, true))
				File.Delete(sFile);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Deletes the local entry and attachment files of the deleted entries.
		/// </summary>
		public void CleanupLocalDeletedEntries()
		{
			List<string> vDeletedEntries = m_aKeychain.DeletedEntries;
			if (vDeletedEntries == null)
				return;
			string sBase = Path.Combine(Path.GetDirectoryName(FilePath), WalletName + "_");
			foreach (string sGuid in vDeletedEntries)
			{
				File.Delete(sBase + sGuid + ".spe");
				File.Delete(sBase + sGuid + ".bin");
			}
		}
	}
}
