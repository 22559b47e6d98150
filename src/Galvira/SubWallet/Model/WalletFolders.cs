/*
 * Defines a folder's plain data record, the folder object built from it, and the ordered folder
 * collection a wallet owns. WalletFolderInfo is both the input to a WalletFolder and, through
 * GetInfo, the record that serialization writes, so a folder keeps its name, icon, type, id and
 * parent id across a write and a read. Folders point to their parent only by ParentOID; the
 * collection holds them in a flat list and finds them by id.
 */
using System.Collections;
using System.Collections.Generic;

namespace Galvira.SubWallet.Model
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// What a folder is made from; also the form in which a wallet file stores its folders.
	/// </summary>
	public class WalletFolderInfo
	{
		/// <summary>
		/// Wallet serializes these properties in declaration order, and ObjectType as its number,
		/// Folder 0 and Table 1.
		/// </summary>
		public string Name { get; set; }
		public string IconName { get; set; }
		public WalletObjectType ObjectType { get; set; }
		public int OID { get; set; }
		public int ParentOID { get; set; }
	}

	//------------------------------------------------------------------------------------------------------
	public class WalletFolder
	{
		/// <summary>
		/// Public fields, so the id and parent id can be changed after construction, unlike the
		/// name, icon and type.
		/// </summary>
		public int OID;
		public int ParentOID;
		protected string m_sName;
		protected string m_sIconName;
		protected WalletObjectType m_nObjectType;

		//------------------------------------------------------------------------------------------------------
		public WalletFolder(Wallet aWallet, WalletFolderInfo aInfo)
		{
			OID = aInfo.OID;
			ParentOID = aInfo.ParentOID;
			m_sName = aInfo.Name;
			m_sIconName = aInfo.IconName;
			m_nObjectType = aInfo.ObjectType;
		}

		//------------------------------------------------------------------------------------------------------
		public string Name { get { return m_sName; } }
		public string IconName { get { return m_sIconName; } }
		public WalletObjectType ObjectType { get { return m_nObjectType; } }

		//------------------------------------------------------------------------------------------------------
		internal WalletFolderInfo GetInfo()
		{
			// A new record on each call, so changing it leaves the folder unchanged.
			return new WalletFolderInfo { Name = m_sName, IconName = m_sIconName, ObjectType = m_nObjectType, OID = OID, ParentOID = ParentOID };
		}

		//------------------------------------------------------------------------------------------------------
		public override string ToString()
		{
			return m_sName;
		}
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// A folder whose content lives elsewhere, e.g. a keychain's category.
	/// </summary>
	public class WalletLinkFolder : WalletFolder
	{
		public WalletLinkFolder(Wallet aWallet, WalletFolderInfo aInfo) : base(aWallet, aInfo)
		{
		}
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The folders of a wallet, in the order they were inserted.
	/// </summary>
	public class WalletFolders : IEnumerable<WalletFolder>
	{
		protected WalletModel m_aModel;
		protected Wallet m_aWallet;
		/// <summary>
		/// Insertion order is kept here and is the order in which Wallet writes the folders.
		/// </summary>
		protected List<WalletFolder> m_vFolders = new List<WalletFolder>();

		//------------------------------------------------------------------------------------------------------
		public WalletFolders(WalletModel aModel, Wallet aWallet)
		{
			m_aModel = aModel;
			m_aWallet = aWallet;
		}

		//------------------------------------------------------------------------------------------------------
		public WalletFolder GetFolder(int nOID)
		{
			// Linear search that returns the first folder with this id, or null when none has it.
			return m_vFolders.Find(aFolder => aFolder.OID == nOID);
		}

		//------------------------------------------------------------------------------------------------------
		public void RemoveAllCategoryFolders()
		{
			// Removes only the direct children of CategoriesFolder (ParentOID 2). In the default
			// content "General" (1001) goes, while the root and "Categories" stay. The file
			// changes only once Wallet.FlushFolders runs.
			m_vFolders.RemoveAll(aFolder => aFolder.ParentOID == (int)WalletObjectID.CategoriesFolder);
		}

		//------------------------------------------------------------------------------------------------------
		public void _InsertFolder(WalletFolder aFolder)
		{
			// Appends without checking the id, so two folders with one OID are both kept and
			// GetFolder then finds the earlier one.
			m_vFolders.Add(aFolder);
		}

		//------------------------------------------------------------------------------------------------------
		public IEnumerator<WalletFolder> GetEnumerator()
		{
			// Enumerates the live list; inserting or removing folders during a foreach makes the
			// list's enumerator throw InvalidOperationException.
			return m_vFolders.GetEnumerator();
		}

		//------------------------------------------------------------------------------------------------------
		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_vFolders.GetEnumerator();
		}
	}
}
