using System;
using System.Collections.Generic;
using System.IO;
using Galvira.AppBase;
using Galvira.Util;
using Newtonsoft.Json;

namespace Galvira
{
	/*****************************************************************************/
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The modified time recorded for each local wallet, keychain and entry file (by path), kept in
	/// AppDataPath/FileModifiedTimes.json. A time that is not the time of the file's cloud copy comes
	/// from a local save: such a "quick save" must be pushed even when it lies within the tolerance of
	/// the cloud time.
	/// </summary>
	public class FileModifiedTimes
	{
		private class Entry
		{
			public DateTime Time;
			public bool LocalSave;
		}

		private string m_sFilePath;
		private Dictionary<string, Entry> m_vEntries;
		private Dictionary<string, CloudFile> m_vCloudFiles;

		//------------------------------------------------------------------------------------------------------
		public FileModifiedTimes()
		{
			m_sFilePath = Path.Combine(App.Singleton.AppDataPath, "FileModifiedTimes.json");
			if (File.Exists(m_sFilePath))
				m_vEntries = JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(m_sFilePath));
			if (m_vEntries == null)
				m_vEntries = new Dictionary<string, Entry>();
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// DateTime.MinValue for a file without a recorded time (e.g. one that is only in the cloud).
		/// </summary>
		public DateTime this[string sFilePath]
		{
			get
			{
				lock (m_vEntries)
				{
					Entry aEntry;
					return m_vEntries.TryGetValue(sFilePath, out aEntry) ? aEntry.Time : DateTime.MinValue;
				}
			}
			set
			{
				CloudFile aCloudFile = null;
				if (m_vCloudFiles != null)
					m_vCloudFiles.TryGetValue(Path.GetFileName(sFilePath), out aCloudFile);
				lock (m_vEntries)
					m_vEntries[sFilePath] = new Entry { Time = value, LocalSave = aCloudFile == null || aCloudFile.Modified != value };
			}
		}

		//------------------------------------------------------------------------------------------------------
		public bool WasLocalQuickSave(string sFilePath)
		{
			lock (m_vEntries)
			{
				Entry aEntry;
				return m_vEntries.TryGetValue(sFilePath, out aEntry) && aEntry.LocalSave;
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The cloud's files by name, as last listed.
		/// </summary>
		public Dictionary<string, CloudFile> CloudFiles
		{
			set { m_vCloudFiles = value; }
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the times. fWait false is the callers' "do not wait" path; the file is small, so both
		/// write at once.
		/// </summary>
		public void Save(bool fWait)
		{
			lock (m_vEntries)
			{
				string sTempFile = m_sFilePath + ".tmp";
				File.WriteAllText(sTempFile, JsonConvert.SerializeObject(m_vEntries));
				File.Move(sTempFile, m_sFilePath, true);
			}
		}
	}
}
