/*
 * Packs a wallet's entry files into one container file and unpacks them when the container holds
 * newer versions. Each container is named after the wallet and its creation time in epoch seconds.
 * Its layout is a 4-byte header length written low byte first, then a UTF-8 JSON array header with
 * filename, size and modified for each entry, then the entry bytes back to back in header order.
 * CreateFile writes a container once enough local entries exist. ExtractEntries reads it and
 * writes back entries that are missing or older locally. Both then delete the wallet's other
 * container files. The times in FileModifiedTimes drive extraction and the threshold count, and
 * TimeHelper converts between DateTime and epoch counts.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Quatetec;
using Galvira.Util;
using Galvira.AppBase;


namespace Galvira
{
    /// <summary>
    /// Converts between DateTime and Unix epoch counts in seconds or milliseconds.
    /// </summary>
    internal class TimeHelper
    {
        /// <summary>
        /// The DateTime's Kind is ignored, so a local time is counted as if it were UTC, and
        /// DateTime.MinValue maps to 0. For 10.25 s after the epoch with milliseconds, TotalSeconds
        /// is cast to 10, scaled to 10000, and 250 is added, giving 10250. Without milliseconds the
        /// result is 10.
        /// </summary>
        public static long GetTimestamp(DateTime dt, bool bAddMilliseconds)
        {
            if (dt == DateTime.MinValue)
                return 0;
            if (bAddMilliseconds)
                return  (long)(dt.Subtract(new DateTime(1970, 1, 1))).TotalSeconds * 1000 + dt.Millisecond;
            else
                return (long)(dt.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
        }
        /// <summary>
        /// Inverse of GetTimestamp, and the result always has Kind Utc. For 10250 with
        /// milliseconds, the epoch gets 250 ms and then 10 seconds are added.
        /// </summary>
        public static DateTime GetDateTime(long nTimeStamp, bool bUseMilliseconds)
        {
            DateTime parsedDateTime;
            if (bUseMilliseconds)
            {
                parsedDateTime = new DateTime(1970, 1, 1, 0, 0, 0, (int)(nTimeStamp % 1000), DateTimeKind.Utc);
                parsedDateTime = parsedDateTime.AddSeconds(nTimeStamp / 1000);
            }
            else
            {
                parsedDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                parsedDateTime = parsedDateTime.AddSeconds(nTimeStamp);
            }
            return parsedDateTime;
        }

        /// <summary>
        /// Zero-pads to 10 or 13 digits, so 42 becomes 0000000042. Longer numbers are not cut, and
        /// GetTimestampFromFilename rejects names whose timestamp is not exactly 10 characters.
        /// </summary>
        public static string GetString(long nTimeStamp, bool bUserMilliseconds)
        {
            if (bUserMilliseconds)
                return nTimeStamp.ToString("D13");
            return nTimeStamp.ToString("D10");
        }

        /// <summary>
        /// A round trip through a timestamp. It drops anything finer than the chosen unit and sets
        /// Kind to Utc, so the value compares equal to ones read back from a timestamp.
        /// </summary>
        public static DateTime NormalizeDateTime(DateTime dt, bool bUserMilliseconds)
        {
            return GetDateTime(GetTimestamp(dt, bUserMilliseconds), bUserMilliseconds);
        }
    }

    /// <summary>
    /// One object per wallet container. The header is parsed or built at most once and then cached
    /// in m_vEntries.
    /// </summary>
    internal class KeychainContainerFile
    {
        /// <summary>
        /// Stored without the dot. Comparisons add it, as in "." + FILE_EXTENSION.
        /// </summary>
        public const string FILE_EXTENSION = "entries";

        private KeychainInfo                        m_aInfo;
        private string                              m_sFileName;                // Set after creation of container file.
        private FileModifiedTimes                   m_aModifiedTimes;           // Needed to get file modified times.
        private List<string>                        m_vDeletedEntries;          // Deleted entries in this container
        private Dictionary<string, KeychainContainerFileEntry> m_vEntries;          // Null unless extracted or container created.
        private int                                 m_iCreationThreshold;       // Trigger container creation, if value reached or exceeded. -1 means no container creation.
        /// <summary>
        /// Creation time in epoch seconds, taken from or used for the file name. A value of 0 means
        /// no container is known yet.
        /// </summary>
        private long                                m_tsCreated;                // Timestamp.

        // ----------------------------------------------------------
        public KeychainContainerFile(KeychainInfo aInfo, FileModifiedTimes aModifiedTimes, List<string> vDeletedEntries = null, long tsCreated = 0)
        {
            m_aInfo                 = aInfo;
            m_aModifiedTimes        = aModifiedTimes;
            m_vDeletedEntries       = vDeletedEntries;
            m_tsCreated             = tsCreated;

            App.Singleton.Logging.Log("Container: CTOR DeletedEntries count: " + (m_vDeletedEntries == null ? "null" : m_vDeletedEntries.Count.ToString()));

            m_vEntries              = null;
            // The default threshold is 10 entries. Only
            // DeactivateContainerOnLackOfCloudContainerfiles changes it, and only to -1.
            m_iCreationThreshold    = 10;
            // A nonzero timestamp names an existing container. With 0, FileName and FilePath stay
            // null until CreateFile sets them.
            if (m_tsCreated != 0)
                m_sFileName = GetFileName(m_aInfo.WalletName, m_tsCreated);
        }

        /// <summary>
        /// For example, ("W", 42) gives W_0000000042.entries.
        /// </summary>
        public static string GetFileName(string sName, long ts)
        {
            return sName + "_" + TimeHelper.GetString(ts, false) + "." + FILE_EXTENSION;
        }

        // ----------------------------------------------------------
        public string FileName
        {
            get { return m_sFileName; }
        }

        public string FilePath
        {
            // The container sits in the same directory as the wallet file.
            get {
                if (FileName == null)
                    return null;
                String sFilePath = Path.GetDirectoryName(m_aInfo.FilePath);
                sFilePath = Path.Combine (sFilePath, FileName);
                return sFilePath;
            }
        }

        public List<string> DeletedEntries {
            set { m_vDeletedEntries = value; }
        }

        public int CreationThreshold
        {
            get { return m_iCreationThreshold; }
        }

        /// <summary>
        /// Any cloud key with the .entries extension keeps the threshold. If there is none,
        /// including for an empty dictionary, the threshold becomes -1 and IsThresholdExceeded
        /// returns false. Nothing in this class sets it back.
        /// </summary>
        public void DeactivateContainerOnLackOfCloudContainerfiles(Dictionary<string, CloudFile> vCloudFiles)
        {
            var bContainerFilesAreAvailiable    = false;
            foreach (var sCloudFilename in vCloudFiles.Keys)
            {
                if (Path.GetExtension (sCloudFilename) == ".entries") {
                    bContainerFilesAreAvailiable = true;
                    break;
                }
            }
            if (!bContainerFilesAreAvailiable)
                m_iCreationThreshold = -1;
        }

        internal KeychainInfo KeychainInfo {
            get { return m_aInfo; }
        }

        /// <summary>
        /// Writes nValue as four bytes, low byte first, so 0x0A0B0C0D becomes 0D 0C 0B 0A at
        /// vb[nOffset] through vb[nOffset+3]. The array needs four bytes of room from nOffset.
        /// </summary>
        public static void ConvertToBytes(byte[] vb, int nOffset, int nValue)
        {
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset++] = (byte)nValue;
            nValue >>= 8;
            vb[nOffset] = (byte)nValue;
        }

        // ----------------------------------------------------------
        // Container is found if a file with the modified time exists.
        // In this case set the FileName property.

        public bool Exists()
        {
            // File.Exists returns false for a null path, so this is false until FileName is set.
            return File.Exists(FilePath);
        }

        /// <summary>
        /// m_vEntries is keyed by bare file name, while m_aModifiedTimes is indexed by full path.
        /// With no parsed header, or no entry for the file, the file counts as newer. Otherwise it
        /// counts as newer only if the local time is strictly later, so equal times count as up to
        /// date.
        /// </summary>
        public bool IsNewerThanContainerEntryVersion(string sEntryFilePath)
        {
            var sEntryFilename = Path.GetFileName(sEntryFilePath);
            if (m_vEntries == null)
                return true;
            if (!m_vEntries.ContainsKey(sEntryFilename))
                return true;
            var dtLocal     = m_aModifiedTimes[sEntryFilePath];
            var dtContainer = m_vEntries[sEntryFilename].Modified;
            var secDiff     = (dtLocal - dtContainer).TotalSeconds;
            return secDiff > 0;
        }

        // ----------------------------------------------------------
        // Return null if the file is not a container file.
        // Return zero if is one, but the the current format. (Changed in V3)
        // Otherwise return the timestamp.
        //
        static public long? GetTimestampFromFilename(string sFileName, string sKeychainName)
        {
            // Must have the extension.
            if (Path.GetExtension(sFileName) != "." + FILE_EXTENSION)
                return null;
            // Must start with the keychain name.
            if (!sFileName.StartsWith(sKeychainName + "_"))
                return null;
            // Not in the current format.
            if (sFileName.LastIndexOf('_') != sKeychainName.Length)
                return 0;
            // A current name is the keychain name, an underscore, 10 digits, a dot and the
            // extension. For keychain W that is 1+1+10+1+7 = 20 characters. A second underscore
            // after the name's own, as in W_x_0000000042.entries, has already returned 0 above.
            const int TIMESTAMP_LENGTH = 10;       // The length of the timestamp part.
            var nFileNameLength = sKeychainName.Length + 1 + TIMESTAMP_LENGTH               // With only the keychainname as prefix
                                            + 1 + FILE_EXTENSION.Length;                // Filename probably will be: MyWallet_1566132394.entries
            if (nFileNameLength != sFileName.Length)
                return null;

            // The file is in the correct format by name.
            var sSubstring = sFileName.Substring(sKeychainName.Length + 1, TIMESTAMP_LENGTH);      // Read the timestamp from file.
            long nTimestamp = 0;
            if (!long.TryParse(sSubstring, out nTimestamp))
                return null;
            return nTimestamp;
        }

        /// <summary>
        /// Without a KeychainInfo only the extension is checked. With one, the name must also pass
        /// GetTimestampFromFilename, where the old-format result 0 still counts as a container
        /// file.
        /// </summary>
        static public bool IsContainerFile(string sFilePath, KeychainInfo aInfo)
        {
            var bResult = Path.GetExtension(sFilePath) == "." + FILE_EXTENSION;
            if (aInfo == null)
                return bResult;
            if (bResult == false)
                return false;
            return GetTimestampFromFilename(Path.GetFileName(sFilePath), aInfo.WalletName) != null;
        }

        // ----------------------------------------------------------
        // Returns the latest available timestamp, or null if there is none.
        static private long? GetLatestTimestamp(KeychainInfo aInfo, List<string> list)
        {
            // Names that are not container files are skipped. Old-format names contribute 0, so a
            // list with only such names returns 0 rather than null.
            long? nLatestTimestamp = null;

            foreach (var file in list)
            {
                var sContainerFileName = Path.GetFileName(file);
                var  nTimestamp = GetTimestampFromFilename(sContainerFileName, aInfo.WalletName);
                if (nTimestamp != null)
                    if (nLatestTimestamp == null || nTimestamp.Value > nLatestTimestamp.Value)
                    nLatestTimestamp = nTimestamp;
            }
            return nLatestTimestamp;
        }

        /// <summary>
        /// Returns full paths of this wallet's container files, old-format names included. The
        /// search pattern pre-filters, and IsContainerFile checks the exact name format.
        /// </summary>
        static public List<string> GetLocalFiles(KeychainInfo aInfo)
        {
            string          sDir   = Path.GetDirectoryName (aInfo.FilePath);
            var aFiles       = Directory.EnumerateFiles(sDir, aInfo.WalletName + "_*." + FILE_EXTENSION);
            var aAllFiles    = new List<string>();
            foreach (var sFile in aFiles)
                if (IsContainerFile(sFile, aInfo))
                    aAllFiles.Add(sFile);
            return aAllFiles;
        }

        // Must only be called, if actually a container file exists.
        static public long? GetLatestLocalTimestamp(KeychainInfo aInfo)
        {
            string          sDir   = Path.GetDirectoryName (aInfo.FilePath);
            // Lists the same files as GetLocalFiles but without its filter. GetLatestTimestamp
            // drops names that are not container files anyway.
            var aFiles       = Directory.EnumerateFiles(sDir, aInfo.WalletName + "_*." + FILE_EXTENSION);
            var aAllFiles    = new List<string>();
            aAllFiles.AddRange(aFiles);
            return GetLatestTimestamp(aInfo, aAllFiles);
        }


        // Must only be called, if actually a container file exists.
        static public long? GetLatestCloudTimeStamp(KeychainInfo aInfo, Dictionary<string, CloudFile> vCloudFiles)
        {
            // Only the cloud file names, which are the keys, are read.
            return GetLatestTimestamp(aInfo, new List<string>(vCloudFiles.Keys));
        }

        // ----------------------------------------------------------
        // Returns true if local modified to container version threshold is reached.
        public bool IsThresholdExceeded()
        {
            // A threshold of -1 turns container creation off.
            if (m_iCreationThreshold == -1)
                return false;
            int iNumModified = 0;
            var vFiles       = m_aInfo.GetLocalFiles(true, false, false, false);
            // No container entries known yet, so only the number of files counts.
            if (m_vEntries == null)
                return vFiles.Count >= m_iCreationThreshold;
            // With threshold 10 and no header parsed yet, 12 local entry files give true. After a
            // header is known, 12 files of which 3 are newer than their container entries give 3 <
            // 10, so false.
            foreach (var sFilePath in vFiles)
            {
                if (IsNewerThanContainerEntryVersion(sFilePath))
                    iNumModified++;
            }

            App.Singleton.Logging.Log("Container: IsThresholdExceeded modified: " + iNumModified.ToString());
            return iNumModified >= m_iCreationThreshold;
        }

        // ----------------------------------------------------------
        // Retrieve entries to the file system, as far as needed according to modified dates.

        public bool ExtractEntries()
        {
            App.Singleton.Logging.Log("Container: Extract for: " + m_aInfo.FilePath);
            // Without the container file, the cached entries are dropped, so IsThresholdExceeded
            // goes back to counting all local files.
            if (!File.Exists (FilePath)) {
                m_vEntries = null;
                return false;
            }

            App.Singleton.Logging.Log("Container: Extract DeletedEntries count: " + (m_vDeletedEntries == null ? "null" : m_vDeletedEntries.Count.ToString()));
            // The header is parsed only once per object; later calls reuse the cached entries and
            // extract nothing. A failed parse leaves none, so the next call reads it again.
            if (m_vEntries != null)
                return true;
            m_vEntries = new Dictionary<string, KeychainContainerFileEntry>();

            int nNumExtracted = 0;
            int nMaxEntries     = -1;
            try {
                // The layout is a 4-byte header length, a UTF-8 JSON array header, then the
                // entries' bytes back to back in header order.
                using (BinaryReader fsContainer = new BinaryReader(File.Open(FilePath, FileMode.Open)))
                {
                    // read header
                    var vb      = fsContainer.ReadBytes(4);
                    // BitConverter uses the platform byte order, while CreateFile writes this
                    // length low byte first.
                    var iBytes  = BitConverter.ToInt32(vb, 0);
                    var vbHead  = fsContainer.ReadBytes(iBytes);
                    var sHeader = Encoding.UTF8.GetString(vbHead);
                    var JHeader = JsonValue.Parse(sHeader);
                    var aHeader = JHeader.ValueAsArray;
                    if(aHeader==null)
                    {
                        App.Singleton.Logging.Message("Error loading init file header. No Array", true, false);
                        m_vEntries = null;
                        return false;
                    }
                    nMaxEntries = aHeader.Length;
                    // readPos is the file offset of entry i. It starts right after the header and
                    // grows by every listed size, including entries that are skipped or not
                    // extracted. A 100-byte header with sizes 30 and 50 puts the entries at 104
                    // and 134.
                    var readPos = 4 + iBytes;   // header length + header

                    for (int i = 0; i < aHeader.Length; i++)
                    {
                        var jv        = aHeader[i].ValueAsObject;
                        var sFilename = jv["filename"].ValueAsString;
                        int size      = (int)jv["size"].ValueAsNumber;
                        var modified  = jv["modified"].ValueAsDateTime;
                        // Entries are stored by plain file name next to the wallet file.
                        if (string.IsNullOrEmpty(sFilename) || sFilename != Path.GetFileName(sFilename) || sFilename == "." || sFilename == "..")
                        {
                            App.Singleton.Logging.Log("Container: Skipping entry " + i.ToString() + " with invalid file name");
                            readPos += size;
                            continue;
                        }
                        string sFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(m_aInfo.FilePath), sFilename);
                        var sEntryGuid   = WalletManager.GetEntryGuidFromFilename(sFilename, m_aInfo.WalletName);
                        // Every entry with a valid name is recorded, whether or not it is
                        // extracted, so IsNewerThanContainerEntryVersion can compare against it.
                        m_vEntries[sFilename] = new KeychainContainerFileEntry(sFilename, size, modified);

                        // An entry is written only if its GUID is not on the deletion list and the
                        // local file is missing or strictly older than the header's time. Equal
                        // times are left alone.
                        var bIsPartOfDeletionList   = m_vDeletedEntries != null && m_vDeletedEntries.Contains(sEntryGuid);
                        var bIsNewer                = (m_aModifiedTimes[sFilePath] < modified);      // in container the same as in NON-container
                        var bExtractEntry           = !bIsPartOfDeletionList && (!File.Exists (sFilePath) || bIsNewer);
                        if (bExtractEntry)
                        {
                            // Makes up to three attempts, each seeking back to readPos, so a
                            // failed partial read does not shift the next try. After three
                            // failures the local file stays as it was and the loop moves on to the
                            // next entry.
                            var count = 0;
                            do{
                                try{
                                    fsContainer.BaseStream.Seek(readPos, SeekOrigin.Begin);
                                    var entryBytes = fsContainer.ReadBytes(size);
                                    File.WriteAllBytes(sFilePath, entryBytes);
                                    m_aModifiedTimes[sFilePath] = modified;     // update modified time, but do not wait
                                    nNumExtracted++;
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    App.Singleton.Logging.Exception(ex, "extracting entry " + i.ToString() + " Errorcount "+count.ToString());
                                    count++;
                                }
                            }while (count < 3);
                        }

                        readPos += size;
                    }
                    fsContainer.Close();
                }
            }
            catch (Exception ex) {
                App.Singleton.Logging.Exception(ex, "Cannot read or open init file.");
                // Any open, read or parse failure drops the partial entry map, so the next call
                // parses the file again.
                m_vEntries = null;
                return false;
            }

            // We now know that nNumExtracted files are ready.
            if (nNumExtracted > 0)
                m_aModifiedTimes.Save(false);

            // Delete outdated container files.
            DeleteOldFiles(FilePath);

            App.Singleton.Logging.Log("Container: Extracted  extracted: " + nNumExtracted.ToString() + " / " + nMaxEntries.ToString());
            return true;

        }
        // ----------------------------------------------------------
        // Create the container file.
        // First step: Note the last modified times of all entries.
        // Second step: Copy all entries into the respective file.
        // Third step: Delete outdated container files.

        public bool CreateFile()
        {
            // Builds the header from the current local entry files and their recorded modified
            // times. It then names the file from the time returned by NTPServerRequest.Get and
            // writes the header followed by the entries.
            App.Singleton.Logging.Log("Create Init-File for: " + m_aInfo.FilePath);

            App.Singleton.Logging.Log("Container: CreateFile");

            m_vEntries           = new Dictionary<string, KeychainContainerFileEntry>();
            var sHeader          = "{}";

            // Step 1: Note the modified times.
            var vFiles = m_aInfo.GetLocalFiles(true, false, false, false);
            // With fewer local entries than the threshold, no file is written. m_vEntries is
            // already an empty map at this point, so IsNewerThanContainerEntryVersion treats every
            // file as newer.
            if (vFiles.Count < m_iCreationThreshold)
                return false;

            var aHeaderValues = new JsonValue[vFiles.Count];
            int i = 0;
            foreach (var file in vFiles)
            {
                var sFilename   = Path.GetFileName (file);
                var size        = new FileInfo (file).Length;
                var modified    = m_aModifiedTimes[file];


                var jvEntry      = new JsonValue(JsonType.Object);
                jvEntry["filename"] = new JsonValue(JsonType.String, sFilename);
                jvEntry["size"]     = new JsonValue(JsonType.Number, (double)size);
                // The recorded modified time goes into the header, and ExtractEntries later
                // compares local times against it with strict ordering.
                jvEntry["modified"] = new JsonValue(m_aModifiedTimes[file]);
                aHeaderValues[i]    = jvEntry;

                m_vEntries [sFilename] = new KeychainContainerFileEntry (sFilename, (int)size, modified);
                i++;
            }

            var jvHeader = new JsonValue(JsonType.Array, aHeaderValues);
            try {
                sHeader = jvHeader.ToString();
            } catch (Exception ex) {
                App.Singleton.Logging.Exception(ex, "ContainerFile.Create");
                m_vEntries = null;
                return false;
            }

            // The timestamp is in whole seconds, so the name has a 10-digit timestamp that
            // GetTimestampFromFilename can read back. Two creations within the same second produce
            // the same name.
            m_tsCreated = TimeHelper.GetTimestamp(NTPServerRequest.Get(), false);
            m_sFileName = GetFileName(m_aInfo.WalletName, m_tsCreated);
            App.Singleton.Logging.Log("Container: CreateFile " + m_sFileName);
            var sFilePath = Path.GetDirectoryName (m_aInfo.FilePath);
            sFilePath = Path.Combine (sFilePath, FileName);


            // Step 2: Fill the raw file
            BinaryWriter fsContainer = null;
            try {
                // FileMode.Create truncates any existing file of that name.
                fsContainer = new BinaryWriter(File.Open(sFilePath, FileMode.Create));

                byte[] headerBytes        = Encoding.UTF8.GetBytes(sHeader);
                var headerSize          = headerBytes.Length;
                var vbHeaderSizeAsBytes = new byte[4];
                // For a 300-byte header (0x012C), the four bytes are 2C 01 00 00.
                ConvertToBytes(vbHeaderSizeAsBytes, 0, headerSize);
                fsContainer.Write(vbHeaderSizeAsBytes);
                fsContainer.Write(headerBytes);

                // writePos follows the header sizes; an entry whose reads all fail fails the
                // container, as the header lists its size.
                int writePos = 4 + headerSize;
                foreach (var file in vFiles)
                {
                    // Only IOException is retried, and the third one is rethrown to the outer
                    // catch. Any other exception goes there at once.
                    int  count = 0;
                    do{
                        try{
                            var entryBytes    = File.ReadAllBytes(file);
                            fsContainer.Seek(writePos, SeekOrigin.Begin);
                            fsContainer.Write(entryBytes);
                            writePos += entryBytes.Length;
                            break;
                        }
                        catch (IOException ex)
                        {
                            App.Singleton.Logging.Exception(ex, "Read/Write entry " + count.ToString());
                            count++;
                            if (count == 3)
                                throw;
                        }
                    } while (count < 3);
                }

                fsContainer.Close();
            }
            catch (Exception ex) {
                App.Singleton.Logging.Exception(ex, "Cannot write init file.");
                // A partly written container would be read at the header's sizes, so it goes.
                if (fsContainer != null) {
                    fsContainer.Close();
                    File.Delete(sFilePath);
                }
                m_vEntries = null;
                return false;
            }

            // The wallet's other container files, including older timestamps and old-format names,
            // are removed only after the new file is complete.
            DeleteOldFiles(sFilePath);

            App.Singleton.Logging.Log("Container: Done with  " + vFiles.Count.ToString() + " entries");
            return true;
        }

        // ----------------------------------------------------------
        // Delete outdated container files
        private void DeleteOldFiles(string sCurrentNotToDelete)
        {
            // Keeps only the file whose full path equals sCurrentNotToDelete. Both callers build
            // that path with Path.Combine on the wallet directory, the same form
            // Directory.EnumerateFiles returns for GetLocalFiles.
            var vFilesInDir     = GetLocalFiles (m_aInfo);
            foreach (var sContainerFile in vFilesInDir)
                if (sContainerFile != sCurrentNotToDelete)
                    File.Delete (sContainerFile);
        }


        // ----------------------------------------------------------
        // Subcontainer class
        class KeychainContainerFileEntry
        {
            /// <summary>
            /// Holds one header record: the name, the byte size and the modified time that
            /// ExtractEntries and CreateFile read or write.
            /// </summary>
            string      m_sFilename;
            int         m_size;
            DateTime    m_dtModied;

            // ----------------------------------------------------------
            public DateTime  Modified
            {
                get { return m_dtModied; }
            }

            public KeychainContainerFileEntry(string sFilename, int size, DateTime dtModied)
            {
                m_sFilename = sFilename;
                m_size      = size;
                m_dtModied  = dtModied;
            }

            public override string ToString()
            {
                return m_sFilename + " [" + m_size + "] "+ m_dtModied;
            }
        }
    }
}
