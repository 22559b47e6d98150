/*
 * Keeps a wallet's folder list in memory and mirrors it to a SubFile as compact JSON of the form
 * {"Folders":[...]}. CreateWallet builds a wallet with no folders, and CreateDefaultContent must
 * then be called to add the root, categories and "General" folders and write them. OpenWallet
 * instead rebuilds the folders from the SubFile's JSON, one WalletFolder per stored entry, in
 * stored order. Changes reach the file only through FlushFolders, which serializes the folders in
 * list order and saves the SubFile only when the text differs from what it holds.
 */
using System.Collections;
using System.Collections.Generic;
using Galvira.SubFileSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galvira.SubWallet.Model
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A wallet: its folders, kept in a SubFile as {"Folders":[WalletFolderInfo, ...]}.
	/// </summary>
	public class Wallet
	{
		protected WalletModel m_aModel;
		protected Hashtable m_vaIcons;
		protected Hashtable m_vaSchemas;
		/// <summary>
		/// The folders in insertion order; FlushFolders writes them in this order and OpenWallet
		/// restores it.
		/// </summary>
		protected WalletFolders m_aFolders;
		/// <summary>
		/// Looked up by OID RootFolder (1) only after the folders exist; null when no folder has
		/// that id.
		/// </summary>
		protected WalletFolder m_aRootFolder;
		private SubFile m_aSubFile;
		/// <summary>
		/// The root folder's name; only CreateWallet supplies it, while OpenWallet passes null.
		/// </summary>
		private string m_sName;

		//------------------------------------------------------------------------------------------------------
		protected Wallet()
		{
		}

		//------------------------------------------------------------------------------------------------------
		private Wallet(WalletModel aModel, SubFile aSubFile, string sName)
		{
			m_aModel = aModel;
			m_aSubFile = aSubFile;
			m_sName = sName;
			m_vaIcons = new Hashtable();
			m_vaSchemas = new Hashtable();
			m_aFolders = new WalletFolders(aModel, this);
		}

		//------------------------------------------------------------------------------------------------------
		public WalletFolders Folders { get { return m_aFolders; } }

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A new wallet without folders over an empty SubFile; CreateDefaultContent fills it.
		/// </summary>
		public static Wallet CreateWallet(WalletModel aModel, SubFile aSubFile, string sName)
		{
			return new Wallet(aModel, aSubFile, sName);
		}

		//------------------------------------------------------------------------------------------------------
		public static Wallet OpenWallet(WalletModel aModel, SubFile aSubFile)
		{
			Wallet aWallet = new Wallet(aModel, aSubFile, null);
			// A null or empty Content leaves the wallet with no folders, so the root folder looked
			// up below is null.
			if (!string.IsNullOrEmpty(aSubFile.Content))
			{
				// JObject.Parse throws on text that is not a JSON object; the folder list is read
				// from its "Folders" property.
				JToken aFolders = JObject.Parse(aSubFile.Content)["Folders"];
				foreach (WalletFolderInfo aInfo in aFolders.ToObject<List<WalletFolderInfo>>())
					aWallet.m_aFolders._InsertFolder(new WalletFolder(aWallet, aInfo));
			}
			aWallet.m_aRootFolder = aWallet.m_aFolders.GetFolder((int)WalletObjectID.RootFolder);
			return aWallet;
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The root folder (named after the wallet), the categories folder and one category; written at
		/// once.
		/// </summary>
		public void CreateDefaultContent()
		{
			// Parent 0 matches no folder id, which marks this folder as the top of the tree.
			_AddFolder((int)WalletObjectID.RootFolder, 0, m_sName, "Wallet.ico", WalletObjectType.Folder);
			_AddFolder((int)WalletObjectID.CategoriesFolder, (int)WalletObjectID.RootFolder, "Categories", "Categories.ico", WalletObjectType.Folder);
			// The one category gets id Category_Start + 1, that is 1001, under CategoriesFolder
			// (2).
			_AddFolder((int)WalletObjectID.Category_Start + 1, (int)WalletObjectID.CategoriesFolder, "General", "Categories.ico", WalletObjectType.Table);
			m_aRootFolder = m_aFolders.GetFolder((int)WalletObjectID.RootFolder);
			FlushFolders();
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Writes the folders to the SubFile when they differ from what it holds.
		/// </summary>
		public void FlushFolders()
		{
			// A wallet without a SubFile keeps its folders only in memory.
			if (m_aSubFile == null)
				return;
			List<WalletFolderInfo> vInfos = new List<WalletFolderInfo>();
			foreach (WalletFolder aFolder in m_aFolders)
				vInfos.Add(aFolder.GetInfo());
			string sContent = new JObject(new JProperty("Folders", JArray.FromObject(vInfos))).ToString(Formatting.None);
			// The strings are compared exactly, so stored content with other whitespace or
			// property order is rewritten once. After CreateDefaultContent, a second flush with
			// unchanged folders saves nothing.
			if (sContent != m_aSubFile.Content)
			{
				m_aSubFile.Content = sContent;
				m_aSubFile.Save();
			}
		}

		//------------------------------------------------------------------------------------------------------
		private void _AddFolder(int nOID, int nParentOID, string sName, string sIconName, WalletObjectType nType)
		{
			WalletFolderInfo aInfo = new WalletFolderInfo { OID = nOID, ParentOID = nParentOID, Name = sName, IconName = sIconName, ObjectType = nType };
			m_aFolders._InsertFolder(new WalletFolder(this, aInfo));
		}
	}
}
