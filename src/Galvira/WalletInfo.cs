using System;
using System.IO;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira
{
	/*****************************************************************************/
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// How a wallet's local file stands to its cloud copy. SynchronizedNeedsPush: both agree (for a
	/// keychain only its entries may still need a push, which the merge does).
	/// </summary>
	public enum WalletSyncState
	{
		LocalOnly,
		RemoteOnly,
		SynchronizedNeedsPush,
		LocalOutdated,
		RemoteOutdated
	}

	/*****************************************************************************/
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A wallet (.wlt) in the list: its file, its cloud copy, and opening, creating and closing it.
	/// Sorted by WalletName. Its modified time is the one WalletManager.ModifiedTimes records for the
	/// file.
	/// </summary>
	public class WalletInfo : IComparable<WalletInfo>
	{
		// Local and cloud times closer than this count as equal, as in WalletManager's merge.
		private const double SYNCTOLERANCESECONDS = 17;

		internal WalletManager m_aWalletManager;
		private string m_sFilePath;
		private CloudFile m_aCloudFile;
		private DateTime m_dtCreated;
		private SubFile m_aSubFile;
		private WalletSyncState m_nSyncState;

		//------------------------------------------------------------------------------------------------------
		internal WalletInfo(WalletManager aWalletManager, string sFilePath)
			: this(aWalletManager, sFilePath, DateTime.MinValue)
		{
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// dtCreated is the modified time the file gets when Create writes it.
		/// </summary>
		internal WalletInfo(WalletManager aWalletManager, string sFilePath, DateTime dtCreated)
		{
			m_aWalletManager = aWalletManager;
			m_sFilePath = sFilePath;
			m_dtCreated = dtCreated;
			_UpdateSyncState();
		}

		//------------------------------------------------------------------------------------------------------
		public string FilePath
		{
			get { return m_sFilePath; }
			set { m_sFilePath = value; _UpdateSyncState(); }
		}
		public string FileName { get { return Path.GetFileName(m_sFilePath); } }
		public string WalletName { get { return Path.GetFileNameWithoutExtension(m_sFilePath); } }
		public CloudFile CloudFile
		{
			get { return m_aCloudFile; }
			set { m_aCloudFile = value; _UpdateSyncState(); }
		}
		public bool IsAvailable { get { return File.Exists(m_sFilePath); } }
		public virtual bool IsWallet { get { return _HasExtension(".wlt"); } }
		public virtual bool IsEsf { get { return _HasExtension(".esf"); } }
		public virtual bool IsWalletOrKeychain { get { return IsWallet || _HasExtension(".spm"); } }

		//------------------------------------------------------------------------------------------------------
		public DateTime ModifiedTime
		{
			get
			{
				FileModifiedTimes aTimes = m_aWalletManager.ModifiedTimes;
				return aTimes != null ? aTimes[m_sFilePath] : DateTime.MinValue;
			}
			set
			{
				FileModifiedTimes aTimes = m_aWalletManager.ModifiedTimes;
				if (aTimes != null)
					aTimes[m_sFilePath] = value;
				_UpdateSyncState();
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Worked out when the path, the cloud file or the modified time is set, so a wallet whose
		/// local file was just deleted keeps its state (DeleteWallet asks for it afterwards).
		/// </summary>
		public WalletSyncState SyncState { get { return m_nSyncState; } }

		//------------------------------------------------------------------------------------------------------
		public int CompareTo(WalletInfo aOther)
		{
			return WalletName.CompareTo(aOther.WalletName);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes a new wallet file with the default content and keeps it open.
		/// </summary>
		public virtual SubFileResult Create(string sPassword)
		{
			try
			{
				SubFile aSubFile = new SubFile(m_sFilePath);
				SubFileResult nResult = aSubFile.Create(sPassword);
				if (nResult != SubFileResult.OK)
					return nResult;
				Main.CreateModel(aSubFile);
				m_aSubFile = aSubFile;
				ModifiedTime = m_dtCreated;
				return SubFileResult.OK;
			}
			catch (Exception e)
			{
				AppBase.App.Singleton.Logging.Exception(e, "Create wallet");
				return SubFileResult.ErrorUnknownProblem;
			}
		}

		//------------------------------------------------------------------------------------------------------
		public virtual SubFileResult Open(string sPassword, out Exception aException)
		{
			aException = null;
			try
			{
				SubFile aSubFile = new SubFile(m_sFilePath);
				SubFileResult nResult = aSubFile.Open(sPassword);
				if (nResult != SubFileResult.NoError)
					return nResult;
				Main.OpenModel(aSubFile);
				m_aSubFile = aSubFile;
				return SubFileResult.NoError;
			}
			catch (Exception e)
			{
				aException = e;
				return SubFileResult.ErrorUnknownProblem;
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Re-encrypts the open wallet's file with the new password.
		/// </summary>
		public virtual bool ChangePassword(string sPassword)
		{
			if (m_aSubFile == null || string.IsNullOrEmpty(sPassword))
				return false;
			try
			{
				m_aSubFile.ChangePassword(sPassword);
			}
			catch (Exception e)
			{
				AppBase.App.Singleton.Logging.Exception(e, "Change password");
				return false;
			}
			_Saved();
			return true;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Closes the model; a wallet whose folders were written on the way gets a new modified time.
		/// </summary>
		public virtual void Close(bool fExpunge)
		{
			string sContent = m_aSubFile != null ? m_aSubFile.Content : null;
			Main.CloseModel(m_aSubFile, fExpunge);
			if (m_aSubFile != null)
			{
				if (m_aSubFile.Content != sContent)
					_Saved();
				m_aSubFile.Close();
				m_aSubFile = null;
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// ".deleted" marker of a keychain in the documents folder: "x.spm" gives "x.deleted". Returns its
		/// path.
		/// </summary>
		public static string CreateDeletedMarkerFile(string sFileName)
		{
			string sPath = Path.Combine(AppBase.App.Singleton.MyDocumentsPath, GetDeletedMarkerFilename(sFileName));
			File.WriteAllText(sPath, Quatetec.NTPServerRequest.Get().ToString("o"));
			return sPath;
		}

		//------------------------------------------------------------------------------------------------------
		public static string GetDeletedMarkerFilename(string sFileName)
		{
			return Path.GetFileNameWithoutExtension(sFileName) + ".deleted";
		}

		//------------------------------------------------------------------------------------------------------
		private void _Saved()
		{
			ModifiedTime = Quatetec.NTPServerRequest.Get();
			m_aWalletManager.NotifyWalletInfoChanged(this);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A local time newer than the cloud's, or a local save within the tolerance, needs a push.
		/// </summary>
		private void _UpdateSyncState()
		{
			FileModifiedTimes aTimes = m_aWalletManager.ModifiedTimes;
			double dDiff = m_aCloudFile != null ? (m_aCloudFile.Modified - ModifiedTime).TotalSeconds : 0;
			if (m_aCloudFile == null)
				m_nSyncState = WalletSyncState.LocalOnly;
			else if (!IsAvailable)
				m_nSyncState = WalletSyncState.RemoteOnly;
			else if (dDiff > SYNCTOLERANCESECONDS)
				m_nSyncState = WalletSyncState.LocalOutdated;
			else if (dDiff < -SYNCTOLERANCESECONDS || (dDiff < 0 && aTimes != null && aTimes.WasLocalQuickSave(m_sFilePath)))
				m_nSyncState = WalletSyncState.RemoteOutdated;
			else
				m_nSyncState = WalletSyncState.SynchronizedNeedsPush;
		}

		//------------------------------------------------------------------------------------------------------
		private bool _HasExtension(string sExtension)
		{
			return string.Equals(Path.GetExtension(m_sFilePath), sExtension, StringComparison.OrdinalIgnoreCase);
		}
	}
}
