/*
 * Keeps the in-memory list of wallet and keychain files and keeps those files in step with a cloud
 * storage service. RefreshWalletList builds the list from the local documents folder plus the last
 * cloud listing and exposes it through a read-only IList view. Keychain sync works as a queue.
 * MergeKeychainFiles or MergeKeychainAttachments compares local and cloud timestamps to fill the
 * pull, push and delete queues. CloudStartMergeKeychainEntries then starts one cloud operation,
 * and each completion handler removes the finished head item and starts the next until the queues
 * are empty. Single-wallet transfers share the same completion handlers and are told apart by
 * m_aCloudWalletInfo being set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Galvira.AppBase;
using Galvira.SubFileSystem;
using Galvira.Util;

namespace Galvira
{
	/*****************************************************************************/
	//------------------------------------------------------------------------------------------------------
	internal class WalletManager : IList<WalletInfo>
	{
    /// <summary>
    /// Callback that runs an action on the caller's chosen thread; every cloud event handler passes
    /// its work through it before touching any shared state.
    /// </summary>
    public delegate void InvokeAction(System.Action fnAction);
    /// <summary>
    /// Full local paths waiting to be pulled. Only index 0 is in flight at a time, and the pull
    /// completion handler removes it.
    /// </summary>
    private List<string> m_vFilesToPull = new List<string>();
    /// <summary>
    /// Full local paths (or a deletion marker name) waiting to be pushed; the push completion
    /// handler consumes them from the front.
    /// </summary>
    private List<string> m_vFilesToPush = new List<string>();
    /// <summary>
    /// Cloud file names waiting to be deleted; the delete completion handler removes the head once
    /// the cloud reports back.
    /// </summary>
    private List<string> m_vFilesToDelete = new List<string>();

    /// <summary>
    /// Raised after every cloud completion, whether it succeeded, failed or was cancelled.
    /// </summary>
    public event EventHandler<AsyncCompletedEventArgs> AsyncCompleted;
    public event EventHandler WalletListChanged;
    public event EventHandler KeychainEntriesMerged;
    public event EventHandler CloudAuthorizedChanged;

    /// <summary>
    /// Set once by the constructor and used by all cloud event handlers.
    /// </summary>
    protected InvokeAction m_fnInvoker;

    /// <summary>
    /// Kept sorted so BinarySearch in _Insert and CreateWallet can find an existing entry or its
    /// insertion point.
    /// </summary>
    private List<WalletInfo> m_vWalletList;
    private string m_sWalletListFilePath;
    /// <summary>
    /// Null until the first RefreshWalletList call creates it, so methods that save or index it
    /// depend on that call having happened.
    /// </summary>
    private FileModifiedTimes m_aModifiedTimes;

    private ICloudService m_aCloud;
    /// <summary>
    /// Last cloud listing keyed by file name. Null means no listing has arrived yet, and the merge
    /// and refresh code treats that as "cloud unknown" rather than "cloud empty".
    /// </summary>
    private Dictionary<string, CloudFile> m_vCloudFiles;
    /// <summary>
    /// Non-null only while a single-wallet pull, push or delete is running; completion handlers
    /// read and clear it to choose the single-wallet path over the keychain queue path.
    /// </summary>
    private WalletInfo m_aCloudWalletInfo;
    /// <summary>
    /// Container of the keychain currently being merged; the pull completion handler extracts and
    /// re-creates it.
    /// </summary>
    private KeychainContainerFile m_containerfile;
    /// <summary>
    /// Keychain of the current merge, reused when MergeKeychainFiles or MergeKeychainAttachments is
    /// called without one.
    /// </summary>
    private Quatetec.KeychainInfo m_aCloudMergeKeychainInfo;
    private bool m_fIsOnline;
    private bool m_bMergeAttachments = true;
    /// <summary>
    /// Starts at MinValue so the first IsOnline call always does a real check instead of returning
    /// the cached flag.
    /// </summary>
    private DateTime m_dtLastOnlineCheck = DateTime.MinValue;

    /// <summary>
    /// Registers itself as the global manager and restores the cloud service whose name was saved
    /// by ConnectCloud. The stored value "NONE", a missing setting, or no service coming back from
    /// the factory leaves the manager without a cloud.
    /// </summary>
    public WalletManager(InvokeAction fnInvoker)
		{
      Main.WalletManager = this;
      m_fnInvoker = fnInvoker;
      m_vWalletList = new List<WalletInfo>();
      // Path of the manager's JSON file in the application data folder.
      m_sWalletListFilePath = Path.Combine(App.Singleton.AppDataPath, "WalletManager.json");

      ICloudService aCloud = null;
      string sCloudName = App.Singleton.Settings.GetValue("WalletManager_CloudService");
      if (sCloudName != null && sCloudName != "NONE")
        aCloud = CloudFactory.Create(sCloudName);
      if (aCloud != null)
      {
        m_aCloud = aCloud;
        m_aCloud.StateChanged += Cloud_StateChanged;
        m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
        m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
        m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
        m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
      }

      // Left null on purpose; RefreshWalletList creates the modified-times store on first use.
      m_aModifiedTimes = null;

    }

    //------------------------------------------------------------------------------------------------------
    public WalletInfo FindWallet(string sFileName)
    {
      // Linear scan with ordinal, case-insensitive comparison; returns the first matching entry or
      // null.
      foreach (WalletInfo aInfo in m_vWalletList)
      {
        if (string.Compare(sFileName, aInfo.FileName, StringComparison.OrdinalIgnoreCase) == 0)
          return aInfo;
      }
      return null;
    }

    //------------------------------------------------------------------------------------------------------
    public void RenameWallet(WalletInfo aWalletInfo, string sNewFileName)
    {
      try
      {
        // Keychains are never renamed here; the call returns silently because a keychain spans
        // several files.
        if (aWalletInfo is Quatetec.KeychainInfo)
          return;
        string sNewFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sNewFileName);
        File.Move(aWalletInfo.FilePath, sNewFilePath);
        aWalletInfo.FilePath = sNewFilePath;
        // Resetting the time to MinValue makes the renamed file look unsynchronised, so later sync
        // compares it fresh against the cloud.
        aWalletInfo.ModifiedTime = DateTime.MinValue;
        RefreshWalletList();
      }
      catch (Exception e)
      {
        App.Singleton.Logging.Exception(e, "Rename wallet");
      }
    }

    //------------------------------------------------------------------------------------------------------
    public bool CanDeleteWalletFromCloud(WalletInfo aWalletInfo)
    {
      // True only when the cloud is authorized, supports deletion, and the wallet is in one of
      // four sync states; CloudAuthorized checks for a null service first, so reading
      // SupportsDeleteFile cannot be reached without one.
      bool fResult = false;
      if (CloudAuthorized && m_aCloud.SupportsDeleteFile)
      {
        WalletSyncState aSyncState = aWalletInfo.SyncState;
        if (aSyncState == WalletSyncState.SynchronizedNeedsPush ||
            aSyncState == WalletSyncState.LocalOutdated ||
            aSyncState == WalletSyncState.RemoteOutdated ||
            aSyncState == WalletSyncState.LocalOnly)
        {
          fResult = true;
        }
      }
      return fResult;
    }

    //------------------------------------------------------------------------------------------------------
    public void DeleteWallet(WalletInfo aWalletInfo, bool fDeleteAlsoFromCloud)
    {
      // Path is read before the try so the non-keychain branch can still use it after the local
      // keychain files are removed.
      string sFilePath = aWalletInfo.FilePath;
		  try
		  {
        // Keychains remove all their local files. When the cloud copy is also being deleted, a
        // local deletion marker is written so later refreshes treat the chain as removed.
        if (aWalletInfo is Quatetec.KeychainInfo)
        {
          (aWalletInfo as Quatetec.KeychainInfo).DeleteLocalFiles();
          if (fDeleteAlsoFromCloud)
            WalletInfo.CreateDeletedMarkerFile(aWalletInfo.FileName);
        }
        else
        {
          if (File.Exists(sFilePath))
            File.Delete(sFilePath);
        }
        // Cloud
        if (fDeleteAlsoFromCloud && CanDeleteWalletFromCloud(aWalletInfo))
        {
          // Keychain cloud deletion is queued file by file and then driven by the merge loop. A
          // single wallet is deleted directly, with m_aCloudWalletInfo set so the delete
          // completion handler takes the single-wallet path.
          if (aWalletInfo is Quatetec.KeychainInfo)
          {
            DeleteKeychainFromCloud(aWalletInfo as Quatetec.KeychainInfo);
            CloudStartMergeKeychainEntries();
          }
          else
          {
            m_aCloudWalletInfo = aWalletInfo;
            m_aCloud.DeleteFile(aWalletInfo.FileName);
          }
        }
        // Relies on RefreshWalletList having created the modified-times store; any exception here
        // is only logged.
        m_aModifiedTimes.Save(true);
        RefreshWalletList();
      }
      catch (Exception e)
	    {
        App.Singleton.Logging.Exception(e, "Delete Wallet/Keychain");
      }
		}

    //------------------------------------------------------------------------------------------------------
    public WalletInfo CreateWallet(string sFileName, string sPassword, bool bIsKeychain = false)
    {
      // New wallets and keychains always live in the documents folder; their creation time comes
      // from the NTP request, not the system clock.
      string sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
      WalletInfo aWalletInfo = bIsKeychain ? new Quatetec.KeychainInfo(this, sFilePath, Quatetec.NTPServerRequest.Get()) : new WalletInfo(this, sFilePath, Quatetec.NTPServerRequest.Get());
      // On any result other than OK, nothing is added and null is returned.
      if (aWalletInfo.Create(sPassword) == SubFileResult.OK)
      {
        // If an entry with the same sort key already exists (for example a cloud-only entry), that
        // object keeps its identity and only takes the new path and time, so references held
        // elsewhere stay valid.
        int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
        if (nIndex >= 0)
        {
          WalletInfo aExisting = m_vWalletList[nIndex];
          aExisting.FilePath = aWalletInfo.FilePath;
          aExisting.ModifiedTime = aWalletInfo.ModifiedTime;
          aWalletInfo = aExisting;
        }
        else
          _Insert(aWalletInfo);
        // Persists times and notifies listeners before handing back the list's own entry.
        m_aModifiedTimes.Save(true);
        OnWalletListChanged(EventArgs.Empty);
        return aWalletInfo;
      }
      return null;
    }
    //------------------------------------------------------------------------------------------------------
    public static string GetAttachmentGuidFromFilename(string sFileName, string sKeychainName)
    {
      // If not a bin file
      if (sFileName.EndsWith(".bin") == false)
        return "";
      // If not keychain
      if (sFileName.StartsWith(sKeychainName + "_") == false)
        return "";
      // Length:  game_7f97dc40-bc7f-489a-8e31-a5a30b375562.bin
      int nGuidLength = 36;
      // Example with keychain "game": 4 + 1 + 36 + 1 + 3 = 45, so only a 45-character name of the
      // form game_<36 chars>.bin passes, and Substring(5, 36) returns the GUID part.
      int nOwnAttachmentLength = sKeychainName.Length + 1 + nGuidLength + 1 + "bin".Length;
      if (sFileName.Length != nOwnAttachmentLength)
        return "";
      // The GUID text is not validated beyond its length; any 36 characters in that slot are
      // accepted.
      return sFileName.Substring(sKeychainName.Length + 1, nGuidLength);
    }
    //------------------------------------------------------------------------------------------------------
    public static bool IsKeychainAttachmentFile(string sFileName, string sKeychainName)
    {
      // A file counts as an attachment exactly when a GUID could be cut out of its name.
      string sGuid = GetAttachmentGuidFromFilename(sFileName, sKeychainName);
      return sGuid != "";
    }


    //------------------------------------------------------------------------------------------------------
    public static string GetEntryGuidFromFilename(string sFileName, string sKeychainName)
    {
      //   game_webserver.spe
      //   game_7f97dc40-bc7f-489a-8e31-a5a30b375562.spe
      // If more than one underline
      if (sFileName.LastIndexOf('_') != sKeychainName.Length)
        return "";
      // If not keychain
      if (sFileName.StartsWith(sKeychainName + "_") == false)
        return "";
      // If not regular entry
      if (!sFileName.EndsWith(".spe"))
        return "";
      // Length:  game_7f97dc40-bc7f-489a-8e31-a5a30b375562.spe
      int nGuidLength = 36;
      // Example: "game_webserver.spe" passes the underscore check (last '_' at index 4 equals the
      // name length 4), but its length of 18 differs from 4 + 1 + 36 + 1 + 3 = 45, so it returns
      // empty and is not treated as an entry file.
      int nOwnEntryLength = sKeychainName.Length + 1 + nGuidLength + 1 + "spe".Length;
      if (!sFileName.EndsWith(".spe"))
        return "";
      // Only the exact GUID-shaped length is accepted, so named entries such as game_webserver.spe
      // never yield a GUID here.
      if (sFileName.Length != nOwnEntryLength)
        return "";
      return sFileName.Substring(sKeychainName.Length + 1, nGuidLength);
    }
    //------------------------------------------------------------------------------------------------------
    protected bool IsKeychainEntryFile(string sFileName, string sKeychainName)
    {
      // Used to recognise a keychain's per-entry files in both cloud listings and local folders.
      string sGuid = GetEntryGuidFromFilename(sFileName, sKeychainName);
      return sGuid != "";
    }

    //------------------------------------------------------------------------------------------------------
    protected List<CloudFile> GetKeychainCloudFiles(Quatetec.KeychainInfo aInfo, bool bAddEntryFiles = false, bool bAddHeaderFile = false, bool bAddContainerFile = false)
    {
      // Returns an empty list rather than null when no cloud listing exists yet, so callers can
      // iterate without checks.
      List<CloudFile> listKeychainCloudFiles = new List<CloudFile>();
      if (m_vCloudFiles == null)
        return listKeychainCloudFiles;
      // Get files for keychain with:
      // GUID-Entries
      // Container
      // Header
      foreach (CloudFile aInfoFoundInCloud in m_vCloudFiles.Values)
      {
        string sFileName = aInfoFoundInCloud.FileName;
        bool bIsEntryFile = IsKeychainEntryFile(sFileName, aInfo.WalletName);
        bool bIsHeaderFile = sFileName == aInfo.WalletName + ".spm";
        bool bIsContainer = KeychainContainerFile.IsContainerFile(sFileName, aInfo);
        // Each flag only enables its own category, so a file is included if it matches any enabled
        // category: entry files, the .spm header, or a container file.
        if ((bAddEntryFiles & bIsEntryFile) ||
           (bAddHeaderFile & bIsHeaderFile) ||
           (bAddContainerFile & bIsContainer))
        {
          listKeychainCloudFiles.Add(aInfoFoundInCloud);
        }
      }
      return listKeychainCloudFiles;
    }
    //------------------------------------------------------------------------------------------------------
    protected Dictionary<string, CloudFile> GetKeychainAttachmentCloudFiles(Quatetec.KeychainInfo aInfo, List<string> listAttachmentEntries = null)
    {
      // Keyed by cloud file name so callers can take the names directly as a delete list.
      Dictionary<string, CloudFile> listKeychainCloudFiles = new Dictionary<string, CloudFile>();
      if (m_vCloudFiles == null)
        return listKeychainCloudFiles;
      foreach (CloudFile aInfoFoundInCloud in m_vCloudFiles.Values)
      {
        string sCloudFileName = aInfoFoundInCloud.FileName;
        string sAttachmentGuid = GetAttachmentGuidFromFilename(sCloudFileName, aInfo.WalletName);
        bool bCloudFileIsAttachmentFile = sAttachmentGuid != "";
        if (bCloudFileIsAttachmentFile)
        {
          // A null filter returns every attachment of the keychain; otherwise only attachments
          // whose GUID is in the list are kept.
          if (listAttachmentEntries == null || listAttachmentEntries.Contains(sAttachmentGuid))
          {
            listKeychainCloudFiles[sCloudFileName] = m_vCloudFiles[sCloudFileName];
          }
        }
      }
      return listKeychainCloudFiles;
    }

    //------------------------------------------------------------------------------------------------------
    public bool SyncKeychainHeader(WalletInfo aWalletInfo, bool bPullOnly = false)
		{
			// LocalOnly or RemoteOutdated push the header (unless bPullOnly); LocalOutdated or
			// RemoteOnly pull it; any other state does nothing and returns false.
			WalletSyncState aSyncState = aWalletInfo.SyncState;
			if (aSyncState == WalletSyncState.LocalOnly || aSyncState == WalletSyncState.RemoteOutdated)
			{
        if (!bPullOnly)
        {
          // Returns true once the transfer was requested, whatever the start call reported.
          CloudStartPushFile(aWalletInfo);
          return true;
        }
			}
			else if (aSyncState == WalletSyncState.LocalOutdated || aSyncState == WalletSyncState.RemoteOnly)
			{
				CloudStartPullFile(aWalletInfo);
				return true;
      }
      return false;
    }

    //------------------------------------------------------------------------------------------------------
    public void DeleteKeychainFromCloud(Quatetec.KeychainInfo aInfo)
    {
      // Only fills the queues and does not clear them first, so it appends to whatever is already
      // queued; the caller starts the queue afterwards.
      if (!CloudAvailable || !CloudAuthorized || m_vCloudFiles == null)
        return;
      // Stored so CloudStartMergeKeychainEntries accepts the queue, since it refuses to run
      // without a merge keychain.
      m_aCloudMergeKeychainInfo = aInfo;
      // Get all cloud files of the keychain
      // Mark to delete all entries files of the keychain
      List<CloudFile> listNeededFilesForMerge = GetKeychainCloudFiles(aInfo, true, true, true);
      // Entry files, the header and all container files of the chain are queued for deletion by
      // cloud file name.
      foreach (CloudFile aInfoToDelete in listNeededFilesForMerge)
      {
        m_vFilesToDelete.Add(aInfoToDelete.FileName);
      }
      Dictionary<string, CloudFile> dictCloudAttachments = GetKeychainAttachmentCloudFiles(aInfo);
      // Attachments are found without a GUID filter, so every attachment of the chain is removed
      // too.
      m_vFilesToDelete.AddRange(dictCloudAttachments.Keys);
      // Create deletion marker file
      { string sDeleteMarkerFileName = WalletInfo.CreateDeletedMarkerFile(aInfo.FileName);
        // The marker is pushed so other devices see the chain as deleted when they next refresh.
        m_vFilesToPush.Add(sDeleteMarkerFileName);
      }
    }

    //------------------------------------------------------------------------------------------------------
    public void MergeKeychainFiles(Quatetec.KeychainInfo aInfo = null, List<string> vDeletedEntries = null)
    {
      // Builds the three queues for one keychain without starting any transfer;
      // CloudStartMergeKeychainEntries must be called afterwards.
      App.Singleton.Logging.Log("Merge: Start");
      if (m_aCloud != null)
        App.Singleton.Logging.Log("CloudState " + m_aCloud.State.ToString());
      // Without a usable cloud and a listing the queues are left untouched and the method only
      // logs why it stopped.
      if (!CloudAvailable || !CloudAuthorized || m_vCloudFiles == null)
      {
        App.Singleton.Logging.Log("Merge: Skip CloudAvailable " + CloudAvailable.ToString() +
                                  " CloudAuthorized " + CloudAuthorized.ToString() +
                                  " m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
        return;
      }
      
      // Every merge starts from empty queues, so calling it again from a completion handler
      // rebuilds the plan from the current state.
      m_vFilesToPull.Clear();
      m_vFilesToPush.Clear();
      m_vFilesToDelete.Clear();

      // Passing null reuses the keychain of the previous merge; the pull completion handler relies
      // on this when it re-merges.
      if (aInfo != null)
        m_aCloudMergeKeychainInfo = aInfo;
      else
        aInfo = m_aCloudMergeKeychainInfo;

      // A non-empty list from the caller replaces the keychain's stored deleted list; an empty or
      // null list means "use what the keychain already has".
      bool bDeletedEntriesFromUser = vDeletedEntries != null && vDeletedEntries.Count > 0;
      if (bDeletedEntriesFromUser)
        aInfo.Keychain.DeletedEntries = vDeletedEntries;
      else
        vDeletedEntries = aInfo.Keychain.DeletedEntries;

      // Make sure, we do not have any already deleted entries, no file, no jsonstruct
      aInfo.CleanupLocalDeletedEntries();

      // From here on vDeletedEntries is never null, so the Contains calls below need no guard.
      if (vDeletedEntries == null)
        vDeletedEntries = new List<string>();
      App.Singleton.Logging.Log("Merge: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));
       
      // The container with the newest timestamp decides the direction of the whole merge.
      long? nTimeStampLocal = KeychainContainerFile.GetLatestLocalTimestamp(aInfo);
      long? nTimeStampCloud = KeychainContainerFile.GetLatestCloudTimeStamp(aInfo, m_vCloudFiles);
      App.Singleton.Logging.Log("Merge: Latest Local  " + (nTimeStampLocal.ToString()));
      App.Singleton.Logging.Log("Merge: Latest Cloud  " + (nTimeStampCloud.ToString()));

      // Example: local 100 and cloud 200 pull the cloud container and return at once; local 200
      // and cloud 100 extract the local container and queue it for push; equal values extract
      // locally and queue nothing for the container.
      if (nTimeStampLocal != null)
      {
        // The early return leaves only the container in the pull queue; after it arrives, the pull
        // handler extracts it and merges again, which then compares the entry files.
        if (nTimeStampCloud != null && nTimeStampCloud > nTimeStampLocal)
        {
          m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nTimeStampCloud);
          m_vFilesToPull.Add(m_containerfile.FilePath);
          return;
        }
        // The local container is newest or equal, so its entries are extracted before the per-file
        // comparison.
        m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nTimeStampLocal);
        m_containerfile.ExtractEntries();
        if (nTimeStampCloud == null || nTimeStampLocal > nTimeStampCloud) 
          m_vFilesToPush.Add(m_containerfile.FilePath); 
      }
      else
      {
        if (nTimeStampCloud != null)
        {
          // Nothing local but a container in the cloud: fetch it first, as in the cloud-newer
          // case.
          m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, (long)nTimeStampCloud);
          m_vFilesToPull.Add(m_containerfile.FilePath);
          return;
        }
        else
        { m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, 0); }
      }
      // Gives the container object the cloud listing so it can react when the cloud has no
      // container files.
      m_containerfile.DeactivateContainerOnLackOfCloudContainerfiles(m_vCloudFiles);
     
      string sActiveDirectoryPath = Path.GetDirectoryName(aInfo.FilePath);
      // Local entry and header files only; containers and attachments are handled elsewhere.
      List<string> vLocalFiles = aInfo.GetLocalFiles(true, true, false, false);

      // Get needed cloud files, these are Entries and Header
      List<CloudFile> neededFilesForMerge = GetKeychainCloudFiles(aInfo, true, true, false);

      // Iterate all files
      foreach (CloudFile aCloudFileInfo in neededFilesForMerge)
      {
        // Get cloud file name and local directory path
        string sFileName = aCloudFileInfo.FileName;
        // An empty GUID means the file is not an entry file, such as the header, so it is never
        // deleted through the deleted-entries list.
        string sGuid = GetEntryGuidFromFilename(sFileName, aInfo.WalletName);
        // If cloud file name has entry guid and entry guid is in deleted entries list
        // If marked as deleted: delete it from cloud
        if (sGuid != "" && vDeletedEntries.Contains(sGuid))
          m_vFilesToDelete.Add(sFileName);
        else
        {
          // If it is not marked as deleted
          // Combine cloud file name with local directory path
          string sLocalFilePath = Path.Combine(sActiveDirectoryPath, aCloudFileInfo.FileName);
          // Get file stamp of local file
          DateTime dtModifiedTimeLocal = m_aModifiedTimes[sLocalFilePath];
          // Positive when the cloud copy is newer than the recorded local time, negative when the
          // local copy is newer.
          double dDiffToLocalTime = (aCloudFileInfo.Modified - dtModifiedTimeLocal).TotalSeconds;
          // If the difference is not lower than 17 seconds
          // Toleranceregion is 17 seconds, because container merge is 16 seconds, so it must not be detected twice
          if (Math.Abs(dDiffToLocalTime) > 17 ||
            // OR local modified time is newer as cloud modified time and was a local quick save 
            (dtModifiedTimeLocal > aCloudFileInfo.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalFilePath)))
          {
            // Entry unterschiedliches timestamp
            if (dtModifiedTimeLocal > aCloudFileInfo.Modified)
            {
              // A newer local entry is pushed only when the container does not already hold this
              // version, which avoids pushing data the container carries.
              if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalFilePath))
                m_vFilesToPush.Add(sLocalFilePath);
            } 
        
            else
            if (dtModifiedTimeLocal < aCloudFileInfo.Modified)
            {
                // The pull queue stores the local target path; the cloud name is taken back from
                // it with GetFileName when the pull starts.
                m_vFilesToPull.Add(sLocalFilePath);
            }
          }
        }
      }
      // Iterate all local files
      foreach (string sLocalFilePath in vLocalFiles)
      {
        string sLocalFileName = Path.GetFileName(sLocalFilePath);
        // A local file missing from the cloud is pushed unless its entry was deleted or the
        // container already holds that version.
        string sGuid = GetEntryGuidFromFilename(sLocalFileName, aInfo.WalletName);
        // If that local file is not in cloudfile list (and not in delted entries list and also not stored in container["activeEntriesVersion"])
        if (!m_vCloudFiles.ContainsKey(sLocalFileName) && !vDeletedEntries.Contains(sGuid) && m_containerfile.IsNewerThanContainerEntryVersion(sLocalFilePath))
          // Add it to files to add/push
          m_vFilesToPush.Add(sLocalFilePath);
      }

      // Container threshold check, if it exceeds, create new container
      // Only do it if we have absolutely no new data (pull)
      if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
      {
          // Writes a fresh container holding all entries; pushing it replaces every queued
          // single-file push, while queued deletions stay.
          m_containerfile.CreateFile();
          // Push container file
          m_vFilesToPush.Clear();
          // After this container is pushed, the push handler queues every other entry and
          // container file of the chain for deletion.
          m_vFilesToPush.Add(m_containerfile.FilePath);
      }
    }
    //------------------------------------------------------------------------------------------------------
    public void MergeKeychainAttachments(Quatetec.KeychainInfo aInfo = null, List<string> vDeletedEntries = null, List<string> vAttachmentEntries = null)
    {
      // Same queue-building as MergeKeychainFiles, but for attachment .bin files only, with no
      // container and no threshold step.
      App.Singleton.Logging.Log("Merge: Start");
      if (m_aCloud != null)
        App.Singleton.Logging.Log("CloudState " + m_aCloud.State.ToString());
      if (!CloudAvailable || !CloudAuthorized || m_vCloudFiles == null)
      {
        App.Singleton.Logging.Log("MergeAttachments: Skip CloudAvailable " + CloudAvailable.ToString() +
                                  " CloudAuthorized " + CloudAuthorized.ToString() +
                                  " m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()));
        return;
      }
        
      // Clearing here drops any keychain-file plan that has not finished, so both merges cannot be
      // queued at once.
      m_vFilesToPull.Clear();
      m_vFilesToPush.Clear();
      m_vFilesToDelete.Clear();

      if (aInfo != null)
        m_aCloudMergeKeychainInfo = aInfo;
      else
        aInfo = m_aCloudMergeKeychainInfo;

      // Same rule as the keychain merge: a non-empty caller list overrides the keychain's stored
      // deleted entries.
      bool bDeletedEntriesFromUser = vDeletedEntries != null && vDeletedEntries.Count > 0;
      if (bDeletedEntriesFromUser)
        aInfo.Keychain.DeletedEntries = vDeletedEntries;
      else
        vDeletedEntries = aInfo.Keychain.DeletedEntries;

      // vAttachmentEntries is the set of entry GUIDs that still own attachments and is stored on
      // the keychain as such.
      aInfo.AttachmentEntries = vAttachmentEntries;

      // Make sure, we do not have any already deleted entries, no file, no jsonstruct
      aInfo.CleanupLocalDeletedEntries();

      if (vDeletedEntries == null)
        vDeletedEntries = new List<string>();
      App.Singleton.Logging.Log("MergeAttachments: DeletedEntries count: " + (vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString()));
        
      string sActiveDirectoryPath = Path.GetDirectoryName(aInfo.FilePath);
      // No GUID filter here, so every cloud attachment of the chain is checked, including orphans
      // that must be deleted.
      Dictionary<string, CloudFile> dictNeededFilesForMerge = GetKeychainAttachmentCloudFiles(aInfo);

      // Iterate all files
      foreach (KeyValuePair<string, CloudFile> aKeyValue in dictNeededFilesForMerge)
      {
        CloudFile aCloudFileInfo = aKeyValue.Value;
        // Get cloud file name and local directory path
        string sFileName = aCloudFileInfo.FileName;

        // A cloud attachment is deleted when its entry was deleted or when its GUID is no longer
        // in the attachment set.
        string sGuid = GetAttachmentGuidFromFilename(sFileName, aInfo.WalletName);
        // If entry guid is in deleted entries list or no longer an attachment entry: delete it from cloud
        if (vDeletedEntries.Contains(sGuid) || !vAttachmentEntries.Contains(sGuid))
          m_vFilesToDelete.Add(sFileName);
        else
        {
          // If it is not marked as deleted
          // Combine cloud file name with local directory path
          string sLocalFilePath = Path.Combine(sActiveDirectoryPath, aCloudFileInfo.FileName);
          // Get file stamp of local file
          DateTime dtModifiedTimeLocal = m_aModifiedTimes[sLocalFilePath];
          // Same timestamp rule as entry files, but a newer local attachment is always pushed
          // because there is no container version to check.
          double dDiffToLocalTime = (aCloudFileInfo.Modified - dtModifiedTimeLocal).TotalSeconds;
          // If the difference is not lower than 17 seconds
          // Toleranceregion is 17 seconds, because container merge is 16 seconds, so it must not be detected twice
          if (Math.Abs(dDiffToLocalTime) > 17 ||
              // OR local modified time is newer as cloud modified time and was a local quick save 
              (dtModifiedTimeLocal > aCloudFileInfo.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalFilePath)))
          { 
              // Entry unterschiedliches timestamp
              if (dtModifiedTimeLocal > aCloudFileInfo.Modified)
                  m_vFilesToPush.Add(sLocalFilePath);
              else
              if (dtModifiedTimeLocal < aCloudFileInfo.Modified)
                  m_vFilesToPull.Add(sLocalFilePath);
          }
        }
      }
      // Iterate all local files
      List<string> vLocalFiles = aInfo.GetLocalFiles(false, false, false, true);
      // Only local attachment files are listed; each one missing from the cloud and still owned by
      // an attachment entry is pushed.
      foreach (string sLocalFilePath in vLocalFiles)
      {
        string sLocalFileName = Path.GetFileName(sLocalFilePath);
        string sGuid = GetAttachmentGuidFromFilename(sLocalFileName, aInfo.WalletName);
        // If that local file is not in cloudfile list (and belongs to an attachment entry)
        if (!m_vCloudFiles.ContainsKey(sLocalFileName) && 
            vAttachmentEntries.Contains(sGuid))
          // Add it to files to add/push
          m_vFilesToPush.Add(sLocalFilePath);
      }
    }


    //------------------------------------------------------------------------------------------------------
    public int NumEntriesToSync { get { return m_vFilesToPull.Count + m_vFilesToPush.Count + m_vFilesToDelete.Count; } }
    /// <summary>
    /// Queue lengths; their sum drives NeedsCloudSync, which turns false once all three queues are
    /// empty.
    /// </summary>
    public int NumEntriesToPull { get { return m_vFilesToPull.Count; } }
    public int NumEntriesToPush { get { return m_vFilesToPush.Count; } }
    public int NumEntriesToDelete { get { return m_vFilesToDelete.Count; } }
    //------------------------------------------------------------------------------------------------------
    public bool NeedsCloudSync { get { return NumEntriesToSync > 0; } }
    //------------------------------------------------------------------------------------------------------
    public bool CloudStartMergeKeychainEntries()
    {
      // Returns false when nothing was started; completion handlers read false as "merge
      // finished", then save times and raise KeychainEntriesMerged.
      if (!CloudAuthorized || !IsOnline() || m_vCloudFiles == null)
        return false;

      if (!NeedsCloudSync)
        return false;

      if (m_aCloudMergeKeychainInfo == null)
        return false;

      // Only one operation runs at a time, in a fixed order: all pulls first, then pushes, then
      // deletes. The head item stays queued until its completion handler removes it.
      if (m_vFilesToPull.Count > 0)
      {
        string sFilePathToPull = m_vFilesToPull[0];
        m_aCloud.PullFile(Path.GetFileName(sFilePathToPull), sFilePathToPull);
      }
      else
      if (m_vFilesToPush.Count > 0)
      {
        App.Singleton.Logging.Log("CloudStartMergeKeychainEntries " + m_aCloud.State.ToString());
        string sFilePathToPush = m_vFilesToPush[0];
        // Pushes with the recorded modification time of that path, so the cloud copy carries the
        // same time the merge compared against.
        m_aCloud.PushFile(sFilePathToPush, Path.GetFileName(sFilePathToPush), m_aModifiedTimes[sFilePathToPush]);
      }
      else
      if (m_vFilesToDelete.Count > 0)
      {
        // The delete queue holds cloud file names, so the name is passed unchanged.
        m_aCloud.DeleteFile(m_vFilesToDelete[0]);
      }

      return true;
    }

    //------------------------------------------------------------------------------------------------------
    public void RefreshWalletListOld()
    {
      // Incremental variant: it keeps existing entries, adds new local and cloud files, updates
      // cloud links and then removes stale entries, deleting some local files on the way.
      App.Singleton.Logging.Message("RefreshWalletList");
      try
      {
        string sDocumentsPath = App.Singleton.MyDocumentsPath;
        // Only files directly in the documents folder are considered; subfolders are not searched.
        string[] vFiles = Directory.GetFiles(sDocumentsPath);
        if (vFiles != null)
        {
          foreach (string sFile in vFiles)
          {
            App.Singleton.Logging.Message("local file: " + sFile);
            // Files already in the list are skipped; a new .spm becomes a keychain entry and any
            // other file a wallet, added only if it is recognised as a wallet or keychain.
            WalletInfo aInfo = FindWallet(Path.GetFileName(sFile));
            if (aInfo == null)
            {
              string sExtension = Path.GetExtension(sFile);
              if (sExtension == ".spm")
                aInfo = new Quatetec.KeychainInfo(this, sFile);
              else
                aInfo = new WalletInfo(this, sFile);
              if (aInfo.IsWalletOrKeychain)
                _Insert(aInfo);
            }
          }
        }
        // Assign the available cloud files to the wallets in our list
        foreach (WalletInfo aInfo in m_vWalletList)
        {
          // Cloud links are brought in line with the listing: a missing cloud file clears the
          // link, and a found one replaces an existing link only if its size is non-zero.
          CloudFile aCloudFile = aInfo.CloudFile;
          CloudFile aAvailableCloudFile = _FindCloudFile(aInfo);
          if (aCloudFile != null)
          {
            if (aAvailableCloudFile == null)
              aInfo.CloudFile = null;
            else
            if (aAvailableCloudFile.FileSize != 0)
              aInfo.CloudFile = aAvailableCloudFile;
          }
          else
          if (aAvailableCloudFile != null)
            aInfo.CloudFile = aAvailableCloudFile;
        }
        // Wallets on cloud we do not have in our list will be added here
        if (m_vCloudFiles != null)
        {
          // Cloud files without a local entry are added with their cloud link, under the path they
          // would have in the documents folder.
          foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
          {
            string sFileName = aCloudFile.FileName;
            App.Singleton.Logging.Message("cloud file: " + sFileName);
            // Find wallet in local wallet list
            WalletInfo aInfo = FindWallet(sFileName);
            // If it is not already available in local wallet list add it to local wallet list
            if (aInfo == null)
            {
              string sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
              string sExtension = Path.GetExtension(sFileName);
              if (sExtension == ".spm")
                aInfo = new Quatetec.KeychainInfo(this, sFilePath);
              else
                aInfo = new WalletInfo(this, sFilePath);
              aInfo.CloudFile = aCloudFile;
              if (aInfo.IsWalletOrKeychain)
                _Insert(aInfo);
            }

          }
        }

        // Go through the whole list again and check if entries need to be removed, e.g. if there is no cloud file or a .deleted file for it
        int nWalletIndex = 0;
        // Index advances only when nothing is removed, because RemoveAt shifts the next entry into
        // the current slot.
        while (nWalletIndex < m_vWalletList.Count)
        {
          WalletInfo aInfo = m_vWalletList[nWalletIndex];
          // An entry with neither a local file nor a cloud file has nothing left to show.
          bool bRemove = !aInfo.IsAvailable && aInfo.CloudFile == null;
          string sDeleteMarkerFileName = Path.GetFileNameWithoutExtension(aInfo.FileName) + ".deleted";
          // A .deleted file in the cloud with the same base name marks the chain as deleted
          // elsewhere, so local entry files and the main file are removed.
          bool bDeleteMarkerFileFound = m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sDeleteMarkerFileName);
          // Remove all local keychains when there is a .delete file and a local file
          if (bDeleteMarkerFileFound && vFiles != null)
          {
            foreach (string sFile in vFiles)
            {
              if (IsKeychainEntryFile(Path.GetFileName(sFile), aInfo.WalletName))
                System.IO.File.Delete(sFile);
            }
            System.IO.File.Delete(aInfo.FilePath);
          }
          // A wallet or esf file with a keychain of the same name is hidden, and the wallet file
          // itself is deleted locally.
          bool bWalletAndKeychainAvail = false;
          if (aInfo.IsWallet)
          {
            bWalletAndKeychainAvail = FindWallet(aInfo.WalletName + ".spm") != null;
            App.Singleton.Logging.Message(aInfo.FileName + " is wallet and keychain avail: " + bWalletAndKeychainAvail.ToString());
          }
          bool bEsfAndKeychainAvail = false;
          if (aInfo.IsEsf)
          {
            bEsfAndKeychainAvail = FindWallet(aInfo.WalletName + ".spm") != null;
            App.Singleton.Logging.Message(aInfo.FileName + " is esf and keychain avail: " + bEsfAndKeychainAvail.ToString());
          }
          // If we have a keychain remove a wallet, only show keychain + esf
          if (bWalletAndKeychainAvail)
            System.IO.File.Delete(aInfo.FilePath);
      
          if (bRemove || bDeleteMarkerFileFound || bWalletAndKeychainAvail || bEsfAndKeychainAvail)
          {
            App.Singleton.Logging.Message(aInfo.FileName + " remove");
            m_vWalletList.RemoveAt(nWalletIndex);
          }
          else
            nWalletIndex++;
        }
        OnWalletListChanged(EventArgs.Empty);
      }
      catch (Exception)
      {
      }
			// Runs even after an exception in the refresh, so the log always shows the resulting
			// list.
			App.Singleton.Logging.Message("Final walletlist");
			for (int nIndex = 0; nIndex < m_vWalletList.Count; nIndex++)
			{
				WalletInfo aInfo = m_vWalletList[nIndex];
				App.Singleton.Logging.Message(aInfo.FileName);
			}
    }

    //------------------------------------------------------------------------------------------------------
    private void ProcessAddToCombinedList(string sFileName, List<string> listCombinedFilenames)
    {
      // Only keychains (.spm) and wallets (.wlt) are added; a keychain replaces a wallet or esf of the same name
      string sFileNameWithoutExt = Path.GetFileNameWithoutExtension(sFileName);
      // Example for "game": "game.wlt" then "game.spm" ends with only game.spm, because the
      // keychain removes the wallet; "game.spm" then "game.wlt" also ends with only game.spm.
      // Files with other extensions are never added.
      string sFileNameKeychain = sFileNameWithoutExt + ".spm";
      string sFileNameWallet = sFileNameWithoutExt + ".wlt";
      string sFileNameETWallet = sFileNameWithoutExt + ".esf";
      // Exclude ESF files, they are only internal and not listed anywhere
      if (sFileName == sFileNameETWallet)
        return;
      // Add item if not already in list
      if (listCombinedFilenames.Contains(sFileName))
        return;
      // If we first find the spm create it, next finding a wlt or esf should be skipped
      if (sFileName == sFileNameKeychain)
      {
        // A keychain takes the place of any wallet or esf of the same base name already collected.
        if (listCombinedFilenames.Contains(sFileNameWallet))
          listCombinedFilenames.Remove(sFileNameWallet);
        if (listCombinedFilenames.Contains(sFileNameETWallet))
          listCombinedFilenames.Remove(sFileNameETWallet);
        listCombinedFilenames.Add(sFileName);
        return;
      }
      // A wallet is only added if there is no keychain of the same name
      if (sFileName == sFileNameWallet)
      {
        // A wallet arriving after its keychain is dropped, so the result does not depend on file
        // order.
        if (listCombinedFilenames.Contains(sFileNameKeychain))
          return;
        listCombinedFilenames.Add(sFileName);
      }
    }
    //------------------------------------------------------------------------------------------------------
    public void RefreshWalletList()
		{
			// Rebuilds the list from scratch every time, so WalletInfo objects from earlier
			// refreshes are not kept.
			m_vWalletList.Clear();
			try
			{
				string sDocumentsPath = App.Singleton.MyDocumentsPath;
				// First call creates the modified-times store that the save and push code depends
				// on.
				if (m_aModifiedTimes == null)
				  m_aModifiedTimes = new FileModifiedTimes();
				// Holds names only; a name seen both locally and in the cloud appears once because
				// duplicates are skipped.
				List<string> listCombinedFilenames = new List<string>();
        string[] vFiles = Directory.GetFiles(sDocumentsPath);
        if (vFiles != null)
        {
          foreach (string sFile in vFiles)
          {
            string sFileName = Path.GetFileName(sFile);
            ProcessAddToCombinedList(sFileName, listCombinedFilenames);
          }
        }
        // Add all cloud files
        // Never ADD .esf files, they are only used internal and are a child of the .spm and the 
        // filenamename must be changed to the wallet/keychain name by user (and not on cloud)
        if (m_vCloudFiles != null)
        {
          foreach (CloudFile aCloudFile in m_vCloudFiles.Values)
          {
            string sFileName = aCloudFile.FileName;
            // If file is ESF exclude it
            if (Path.GetExtension(sFileName) == ".esf")
              continue;
            ProcessAddToCombinedList(sFileName, listCombinedFilenames);
          }
        }
        // Search for every filename if we stored a path for it otherwise create path
        foreach (string sFileName in listCombinedFilenames)
				{
					// Uses the real local path when the file exists; otherwise the entry points to
					// where the file would be placed in the documents folder.
					string sFilePath = "";
					if (sFilePath == "")
					{
						foreach (string sFileWithPath in vFiles)
						{
							if (Path.GetFileName(sFileWithPath) == sFileName)
							{
								sFilePath = sFileWithPath;
								break;
							}
						}
					}
					if (sFilePath == "")
						sFilePath = Path.Combine(App.Singleton.MyDocumentsPath, sFileName);
					WalletInfo aInfo = null;
          // If we have a keychain
					string sExtension = Path.GetExtension(sFileName);
					if (sExtension == ".spm")
          {// Delete it locally if its chain was deleted on the cloud
            string sKeychainName = Path.GetFileNameWithoutExtension(sFileName);
            // A keychain whose deletion marker exists in the cloud is removed locally and left out
            // of the list.
            string sDeletedFileName = WalletInfo.GetDeletedMarkerFilename(sFileName);
            bool bDeletedFileFound = m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sDeletedFileName);
            if (bDeletedFileFound && vFiles != null)
            {
              // Writes the local marker too, so this device also treats the chain as deleted.
              WalletInfo.CreateDeletedMarkerFile(sFileName);
              foreach (string sFile in vFiles)
              {
                if (IsKeychainEntryFile(Path.GetFileName(sFile), sKeychainName))
                  System.IO.File.Delete(sFile);
              }
              System.IO.File.Delete(sFilePath);
            }
            else
              aInfo = new Quatetec.KeychainInfo(this, sFilePath);
					}
					else
					{
						aInfo = new WalletInfo(this, sFilePath);
					}
					if (aInfo != null)
					{
						// The cloud link is taken by exact file name from the current listing.
						if (m_vCloudFiles != null && m_vCloudFiles.ContainsKey(sFileName))
							aInfo.CloudFile = m_vCloudFiles[sFileName];
            m_vWalletList.Add(aInfo);
          }
        }
        OnWalletListChanged(EventArgs.Empty);
      }
      catch (Exception)
      { }

      // Sorted by name after the try, so the list is ordered even when building it failed part
      // way.
      m_vWalletList.Sort(delegate (WalletInfo x, WalletInfo y)
      { return x.WalletName.CompareTo(y.WalletName); });
    }

    //------------------------------------------------------------------------------------------------------
    public List<WalletInfo> GetKeychainList(bool fAddESF)
    {
      // Reads through the registered global manager, which the constructor set to this instance.
      List<WalletInfo> listAll = Main.WalletManager.WalletList;
      List<WalletInfo> listOnlyKeychains = new List<WalletInfo>();
      foreach (WalletInfo aInfo in listAll)
      {
        if (aInfo is Quatetec.KeychainInfo)
          listOnlyKeychains.Add(aInfo);
        else if (fAddESF && Path.GetExtension(aInfo.FileName) == ".esf")
          listOnlyKeychains.Add(aInfo);
      }
      return listOnlyKeychains;
    }

    //------------------------------------------------------------------------------------------------------
    public void ConnectCloud(ICloudService aCloud)
    {
      // Passing null while a cloud is set disconnects it: stored credentials are removed and every
      // local .wlt file in the documents folder is deleted.
      if (aCloud == null && m_aCloud != null)
      {
        App.Singleton.Logging.Message("WalletManager.ConnectCloud Disconnect");
        m_aCloud.DeleteCredentials();

        // On disconnect remove all wlt files
        string[] vFiles = Directory.GetFiles(App.Singleton.MyDocumentsPath);
        foreach (string sFile in vFiles)
        {
          if (sFile.EndsWith(".wlt"))
            File.Delete(sFile);
        }
      }

      // Switching services cancels any busy operation, moves the event handlers to the new service
      // and drops the old listing, which belongs to the old service.
      if (aCloud != m_aCloud)
      {
        if (m_aCloud != null)
        {
          CloudCancel();
          m_aCloud.StateChanged -= Cloud_StateChanged;
          m_aCloud.FindAllFilesCompleted -= Cloud_FindAllFilesCompleted;
          m_aCloud.PullFileCompleted -= Cloud_PullFileCompleted;
          m_aCloud.PushFileCompleted -= Cloud_PushFileCompleted;
          m_aCloud.DeleteFileCompleted -= Cloud_DeleteFileCompleted;
          m_aCloud = null;
        }
        m_aCloud = aCloud;
        m_vCloudFiles = null;
        if (m_aCloud != null)
        {
          m_aCloud.StateChanged += Cloud_StateChanged;
          m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
          m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
          m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
          m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
        }

        if (m_aCloud != null)
          App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service " + m_aCloud.Name);
        else
          App.Singleton.Logging.Message("WalletManager.ConnectCloud Setting Cloud Service NONE");
        // Stores the service name, or "NONE", so the constructor can restore the choice next
        // start.
        App.Singleton.Settings.SetValue("WalletManager_CloudService", m_aCloud != null ? m_aCloud.Name : "NONE");
      }

      // Runs even when the service did not change, so the list always reflects the current cloud
      // state.
      RefreshWalletList();
    }

    //------------------------------------------------------------------------------------------------------
    public ICloudService Cloud { get { return m_aCloud; } }
    //------------------------------------------------------------------------------------------------------
    public bool CloudAvailable
    {
      get
      {
        // Available means any state except NONE and Disposed; CloudAuthorized additionally
        // excludes Authorizing.
        return m_aCloud != null &&
             m_aCloud.State != CloudState.NONE &&
             m_aCloud.State != CloudState.Disposed;
      }
    }
    //------------------------------------------------------------------------------------------------------
    public bool CloudAuthorized
    {
      get
      {
        return m_aCloud != null &&
             m_aCloud.State != CloudState.Authorizing &&
             m_aCloud.State != CloudState.Disposed &&
             m_aCloud.State != CloudState.NONE;
      }
    }
    //------------------------------------------------------------------------------------------------------
    public bool CloudHaveFileInfos { get { return m_vCloudFiles != null; } }
    //------------------------------------------------------------------------------------------------------
    public bool CloudStartFindAllFiles()
    {
      // Starts the listing asynchronously; the result arrives in Cloud_FindAllFilesCompleted.
      // Returns false when unauthorized, offline, or when the start call throws.
      if (!CloudAuthorized)
        return false;
      if (!IsOnline())
        return false;
      try
      {
        m_aCloud.FindAllFiles();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
    //------------------------------------------------------------------------------------------------------
    public bool CloudStartPullFile(WalletInfo aWalletInfo)
    {
      if (!CloudAuthorized)
        return false;
      if (!IsOnline())
        return false;
      try
      {
        // Set before the call so the completion handler updates this wallet; cleared again if
        // starting throws, so the queue path is not confused.
        m_aCloudWalletInfo = aWalletInfo;
        m_aCloud.PullFile(Path.GetFileName(aWalletInfo.FilePath), aWalletInfo.FilePath);
        return true;
      }
      catch (Exception)
      {
        m_aCloudWalletInfo = null;
        return false;
      }
    }
    //------------------------------------------------------------------------------------------------------
    public bool CloudStartPushFile(WalletInfo aWalletInfo)
    {
      if (!CloudAuthorized)
        return false;
      if (!IsOnline())
        return false;
      try
      {
        m_aCloudWalletInfo = aWalletInfo;
        // Sends the recorded modification time of the file with the push.
        m_aCloud.PushFile(aWalletInfo.FilePath, Path.GetFileName(aWalletInfo.FilePath), m_aModifiedTimes[aWalletInfo.FilePath]);
        return true;
      }
      catch (Exception)
      {
        m_aCloudWalletInfo = null;
        return false;
      }
    }
    //------------------------------------------------------------------------------------------------------
    public void CloudCancel()
    {
      if (m_aCloud != null)
      {
        // Cancel is only called while the service is in a busy state; idle or authorizing services
        // are left alone.
        CloudState aState = m_aCloud.State;
        if (aState == CloudState.Connecting ||
            aState == CloudState.FindingFile ||
            aState == CloudState.FindingAllFiles ||
            aState == CloudState.LoadingFile ||
            aState == CloudState.SavingFile)
        {
          m_aCloud.Cancel();
        }
      }
    }

    //------------------------------------------------------------------------------------------------------
    private void Cloud_StateChanged(object sender, EventArgs e)
    {
      // On cloud disconnect, remove the file list (=list of cloud files), it needs to be reloaded on connection
      m_fnInvoker(() =>
      {
        // Disconnect discards the listing and rebuilds the wallet list without cloud-only entries.
        if (m_aCloud.State == CloudState.NONE)
        {
          m_vCloudFiles = null;
          RefreshWalletList();
        }
        OnCloudAuthorizedChanged(EventArgs.Empty);
      });
    }
    //------------------------------------------------------------------------------------------------------
    private void Cloud_FindAllFilesCompleted(object sender, CloudFindAllFilesAsyncCompletedEventArgs e)
    {
      // A failed listing (null Files) keeps the previous dictionary, but the list is still
      // refreshed and the completion still raised.
      m_fnInvoker(() =>
      {
        // When there was no error, save all cloud files as dictionary
        if (e.Files != null)
        {
          // A new dictionary replaces the old one; if names repeat, the later file wins.
          m_vCloudFiles = new Dictionary<string, CloudFile>();
          foreach (CloudFile aCloudFile in e.Files)
            m_vCloudFiles[aCloudFile.FileName] = aCloudFile;
          // The modified-times store shares this dictionary with the manager.
          m_aModifiedTimes.CloudFiles = m_vCloudFiles;
        }
        RefreshWalletList();
        OnAsyncCompleted(e);
      });
    }
    //------------------------------------------------------------------------------------------------------
    private void Cloud_PullFileCompleted(object sender, CloudPullFileAsyncCompletedEventArgs e)
    {
      m_fnInvoker(() =>
      {
        // Read and cleared first so a follow-up operation started below is not mistaken for a
        // single-wallet transfer.
        WalletInfo aInfo = m_aCloudWalletInfo;
        m_aCloudWalletInfo = null;
        if (!e.Cancelled && e.Error == null)
        {
          if (aInfo != null)
          {
            // The wallet's time is set to the cloud time so the pulled copy counts as in sync.
            if (m_vCloudFiles.ContainsKey(aInfo.FileName))
            {
              aInfo.CloudFile = m_vCloudFiles[aInfo.FileName];
              aInfo.ModifiedTime = aInfo.CloudFile.Modified;
              m_aModifiedTimes.Save(false);
            }
            OnWalletListChanged(EventArgs.Empty);
          }
          else
          {
            // Queue path: the head item is the file just pulled, and its recorded time becomes the
            // cloud time so the next merge sees no difference.
            string sFilePathToPull = m_vFilesToPull[0];
            m_aModifiedTimes[sFilePathToPull] = m_vCloudFiles[Path.GetFileName(sFilePathToPull)].Modified;

            m_vFilesToPull.RemoveAt(0);

            // A pulled container means the cloud had newer data; extracting it and merging again
            // rebuilds all queues against the new entries.
            if (KeychainContainerFile.IsContainerFile(sFilePathToPull, m_containerfile.KeychainInfo))
            {
              // If we have pulled this container, we have a newer one, so extract it and merge again
              m_containerfile.ExtractEntries();
              MergeKeychainFiles();
            }
            // If all files are pulled and the threshold is exceeded, create a new container
            if (m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded())
            {
              // Also re-merges after writing the new container, so the queues include pushing it.
              m_containerfile.CreateFile();
              MergeKeychainFiles();
            }
            // Push as much files as possible after one pull operation (while there are not the same files on cloud)
            if (!CloudStartMergeKeychainEntries())
            {
              m_aModifiedTimes.Save(false);
              OnKeychainEntriesMerged(EventArgs.Empty);
            }
          }
        }
        else
        {
          App.Singleton.Logging.Message("Error pulling file " + e.FileName + ": " + (e.Cancelled ? "Cancelled" : ((e.Error != null) ? e.Error.ToString() : "None")));
          // A failed queued pull is dropped and the queue moves on, so one bad file does not stop
          // the merge.
          if (aInfo == null)
          {
            m_vFilesToPull.RemoveAt(0);
            if (!CloudStartMergeKeychainEntries())
            {
              m_aModifiedTimes.Save(false);
              OnKeychainEntriesMerged(EventArgs.Empty);
            }
          }
        }
        OnAsyncCompleted(e);
      }
      );
    }
    //------------------------------------------------------------------------------------------------------
    public void OnKeychainEntrySaved(string sFilePath)
    {
      // Use the known date from NTP server instead of system time!
      DateTime dtTime = Quatetec.NTPServerRequest.Get();
      // Entry saves are stamped with NTP time so comparisons with cloud times do not depend on the
      // local clock.
      m_aModifiedTimes[sFilePath] = dtTime;
      m_aModifiedTimes.Save(false);
    }
    //------------------------------------------------------------------------------------------------------
    protected int _GetCloudFileIndex(string sFileName)
    {
      // Position in the dictionary's enumeration order, or -1 when there is no listing or no
      // match; the comparison is case-sensitive.
      if (m_vCloudFiles == null)
        return -1;
      int nIndex = 0;
      foreach (CloudFile aFile in m_vCloudFiles.Values)
      {
        if (aFile.FileName == sFileName)
        {
          return nIndex;
        }
        nIndex++;
      }
      return -1;
    }
    //------------------------------------------------------------------------------------------------------
    protected int _GetWalletFileIndex(string sFileName)
    {
      // Case-sensitive position in the wallet list, unlike FindWallet, which ignores case.
      int nIndex = 0;
      foreach (WalletInfo aFile in m_vWalletList)
      {
        if (aFile.FileName == sFileName)
        {
          return nIndex;
        }
        nIndex++;
      }
      return -1;
    }
    //------------------------------------------------------------------------------------------------------
    private void Cloud_PushFileCompleted(object sender, CloudPushFileAsyncCompletedEventArgs e)
    {
      m_fnInvoker(() =>
      {
        // Same single-wallet or queue choice as in the pull handler.
        WalletInfo aInfo = m_aCloudWalletInfo;
        m_aCloudWalletInfo = null;
        if (!e.Cancelled && e.Error == null)
        {
          if (aInfo != null)
          {
            // If we have found the file on cloud, update it!
            if (e.CloudFile != null)
            {
              aInfo.CloudFile = e.CloudFile;
              aInfo.ModifiedTime = e.CloudFile.Modified;
              m_aModifiedTimes.Save(false);
              // Update cloud_flist file list
              m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
            }
            OnWalletListChanged(EventArgs.Empty);
          }
          else
          {
            // Find cloud file index by cloud name, get cloud file and filename for index, get local file(list) entry and set cloud file
            // Update cloud_flist file list
            m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
            // Links the pushed cloud file to the wallet-list entry with the same name, if one
            // exists.
            int nIndex = _GetWalletFileIndex(e.CloudFile.FileName);
            if (nIndex >= 0)
            {
              WalletInfo aLocalFileEntry = m_vWalletList[nIndex];
              aLocalFileEntry.CloudFile = e.CloudFile;
            }

            // The head of the push queue is the file just sent; its recorded time becomes the
            // cloud time before it is removed.
            string sFilePathPushed = m_vFilesToPush[0];
            m_aModifiedTimes[sFilePathPushed] = e.CloudFile.Modified;
            // Update cloud_flist file list
            m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;

            m_vFilesToPush.RemoveAt(0);
            // Delete remaining containerfiles and entries
            if (KeychainContainerFile.IsContainerFile(e.CloudFile.FileName, m_aCloudMergeKeychainInfo))
            {
              // Once a container is in the cloud it holds all entries, so every other entry and
              // container file of the chain is queued for deletion.
              List<CloudFile> neededFilesForMerge = GetKeychainCloudFiles(m_aCloudMergeKeychainInfo, true, false, true);
              foreach (CloudFile aCloudFileInfo in neededFilesForMerge)
              {
                if (aCloudFileInfo.FileName != e.CloudFile.FileName)
                {
                  m_vFilesToDelete.Add(aCloudFileInfo.FileName);
                  App.Singleton.Logging.Log("Container pushed: Delete " + aCloudFileInfo.FileName);
                }
              }
            }
            // Push as much files as possible after one push operation (while there are not the same files on cloud)
            if (!CloudStartMergeKeychainEntries())
            {
              m_aModifiedTimes.Save(false);
              OnKeychainEntriesMerged(EventArgs.Empty);
            }
          }
        }
        else
        {
          App.Singleton.Logging.Message("Error pushing file " + (e.CloudFile != null ? e.CloudFile.FileName : "null") + ": " + (e.Cancelled ? "Cancelled" : ((e.Error != null) ? e.Error.ToString() : "None")));
          // A failed queued push is dropped and the merge continues with the next item; failed
          // single-wallet pushes only log.
          if (aInfo == null)
          {
            m_vFilesToPush.RemoveAt(0);
            if (!CloudStartMergeKeychainEntries())
            {
              m_aModifiedTimes.Save(false);
              OnKeychainEntriesMerged(EventArgs.Empty);
            }
          }
        }
        OnAsyncCompleted(e);
      });
    }
    //------------------------------------------------------------------------------------------------------
    private void Cloud_DeleteFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
      m_fnInvoker(() =>
      {
        // Same single-wallet or queue choice as in the other handlers.
        WalletInfo aInfo = m_aCloudWalletInfo;
        m_aCloudWalletInfo = null;
        if (!e.Cancelled && e.Error == null)
        {
          if (aInfo != null)
          {
            if (m_vCloudFiles.ContainsKey(aInfo.FileName))
            {
              m_vCloudFiles.Remove(aInfo.FileName);
              aInfo.CloudFile = null;
            }
            // DeleteWallet refreshed the list before this, so the list is built again without the wallet.
            RefreshWalletList();
          }
          else
          {
            // Queue path: removes the head name from the listing and the queue before starting the
            // next operation.
            string sFileNameDeleted = Path.GetFileName(m_vFilesToDelete[0]);
            m_vCloudFiles.Remove(sFileNameDeleted);
            m_vFilesToDelete.RemoveAt(0);
            // Push as much files as possible after one push operation (while there are not the same files on cloud)
            if (!CloudStartMergeKeychainEntries())
              OnKeychainEntriesMerged(EventArgs.Empty);
          }
        }
        else
        {
          // A failed queued delete is dropped so the queue keeps moving; the file stays in the
          // cloud listing.
          if (aInfo == null)
          {
            m_vFilesToDelete.RemoveAt(0);
            if (!CloudStartMergeKeychainEntries())
              OnKeychainEntriesMerged(EventArgs.Empty);
          }
        }
        OnAsyncCompleted(e);
      });
    }
    //------------------------------------------------------------------------------------------------------
    protected virtual void OnAsyncCompleted(AsyncCompletedEventArgs e)
    {
      // Raised on the invoker's thread, since all completion handlers call it inside the invoked
      // action.
      if (AsyncCompleted != null)
        AsyncCompleted(this, e);
    }
    //------------------------------------------------------------------------------------------------------
    protected virtual void OnWalletListChanged(EventArgs e)
    {
      if (WalletListChanged != null)
        WalletListChanged(this, e);
    }
    //------------------------------------------------------------------------------------------------------
    protected virtual void OnKeychainEntriesMerged(EventArgs e)
    {
      if (KeychainEntriesMerged != null)
        KeychainEntriesMerged(this, e);
    }
    //------------------------------------------------------------------------------------------------------
    protected virtual void OnCloudAuthorizedChanged(EventArgs e)
    {
      if (CloudAuthorizedChanged != null)
        CloudAuthorizedChanged(this, e);
    }
    //------------------------------------------------------------------------------------------------------
    internal void NotifyWalletInfoChanged(WalletInfo aWallet)
    {
      // Saves all times whatever the wallet argument is.
      m_aModifiedTimes.Save(true);
    }
    //------------------------------------------------------------------------------------------------------
    private void _Insert(WalletInfo aWalletInfo)
    {
      // BinarySearch returns the bitwise complement of the insertion point when not found; an item
      // that is already present is not added again.
      int nIndex = m_vWalletList.BinarySearch(aWalletInfo);
      if (nIndex < 0)
        m_vWalletList.Insert(~nIndex, aWalletInfo);
    }
    //------------------------------------------------------------------------------------------------------
    private CloudFile _FindCloudFile(WalletInfo aWallet)
    {
      // Linear, case-insensitive name search, matching FindWallet's rule.
      if (m_vCloudFiles != null)
      {
        foreach (CloudFile aFile in m_vCloudFiles.Values)
        {
          if (string.Compare(aWallet.FileName, aFile.FileName, StringComparison.OrdinalIgnoreCase) == 0)
            return aFile;
        }
      }
      return null;
    }

    //------------------------------------------------------------------------------------------------------
    // IList<WalletInfo> implementation
    public int IndexOf(WalletInfo aItem)
    {
      // The IList view is read-only: lookups go to the inner list, and every mutating member
      // throws NotSupportedException.
      return m_vWalletList.IndexOf(aItem);
    }
    //------------------------------------------------------------------------------------------------------
    public void Insert(int nIndex, WalletInfo aItem)
    {
      throw new NotSupportedException();
    }
    //------------------------------------------------------------------------------------------------------
    public void RemoveAt(int nIndex)
    {
      throw new NotSupportedException();
    }
    //------------------------------------------------------------------------------------------------------
    public WalletInfo this[int nIndex]
    {
      // Items can be read by index, but assigning one throws.
      get { return m_vWalletList[nIndex]; }
      set { throw new NotSupportedException(); }
    }
    //------------------------------------------------------------------------------------------------------
    public System.Collections.IEnumerator GetEnumerator()
    {
      return m_vWalletList.GetEnumerator();
    }
    //------------------------------------------------------------------------------------------------------
    public void Add(WalletInfo aItem)
    {
      throw new NotSupportedException();
    }
    //------------------------------------------------------------------------------------------------------
    public void Clear()
    {
      throw new NotSupportedException();
    }
    //------------------------------------------------------------------------------------------------------
    public bool Contains(WalletInfo aItem)
    {
      return m_vWalletList.Contains(aItem);
    }
    //------------------------------------------------------------------------------------------------------
    public void CopyTo(WalletInfo[] vArray, int nArrayIndex)
    {
      m_vWalletList.CopyTo(vArray, nArrayIndex);
    }
    //------------------------------------------------------------------------------------------------------
    public int Count { get { return m_vWalletList.Count; } }
    //------------------------------------------------------------------------------------------------------
    public bool IsReadOnly { get { return true; } }
    //------------------------------------------------------------------------------------------------------
    public bool KeychainEntryCloudOperationActive { get { return NeedsCloudSync; } }
    //------------------------------------------------------------------------------------------------------
    internal List<WalletInfo> WalletList { get { return m_vWalletList; } }
    //------------------------------------------------------------------------------------------------------
    public FileModifiedTimes ModifiedTimes { get { return m_aModifiedTimes; } }
    //------------------------------------------------------------------------------------------------------
    public bool MergeAttachments { get { return m_bMergeAttachments; } set { m_bMergeAttachments = value; } }

    //------------------------------------------------------------------------------------------------------
    public bool Remove(WalletInfo aItem)
    {
      throw new NotSupportedException();
    }
    //------------------------------------------------------------------------------------------------------
    System.Collections.Generic.IEnumerator<WalletInfo> System.Collections.Generic.IEnumerable<WalletInfo>.GetEnumerator()
    {
      return m_vWalletList.GetEnumerator();
    }
    //------------------------------------------------------------------------------------------------------
    public bool IsOnline(bool fShowErrorMessage = false)
    {
      // Reuse the last result for 5 seconds
      if ((DateTime.UtcNow - m_dtLastOnlineCheck).TotalSeconds < 5)
        return m_fIsOnline;
      string sHost = "";
      m_fIsOnline = OnlineStatus.IsOnline(sHost);
      m_dtLastOnlineCheck = DateTime.UtcNow;
      // The error box appears only after a fresh failed check; a cached result returns earlier and
      // shows nothing.
      if (!m_fIsOnline && fShowErrorMessage)
        MsgBox.ShowError(Text.GetStringByName("startactivity_networknotavailable", ""));
      return m_fIsOnline;
    }
  }
}
