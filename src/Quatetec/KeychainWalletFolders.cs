/*
 * Builds the folder tree of an open keychain. Read empties the folder list, adds a root folder
 * shown under the keychain's name and a "Categories" folder beneath it, then calls the wallet's
 * LoadCategories.
 */
using Galvira.SubWallet.Model;

namespace Quatetec
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The folders of an open keychain: the root folder (named after the keychain), the categories
	/// folder and one folder per category of its entries.
	/// </summary>
	public class KeychainWalletFolders : WalletFolders
	{
		//------------------------------------------------------------------------------------------------------
		public KeychainWalletFolders(WalletModel aModel, Wallet aWallet) : base(aModel, aWallet)
		{
		}

		//------------------------------------------------------------------------------------------------------
		public void Read(KeychainEx aKeychain)
		{
			// Emptying the list first means a repeated Read starts afresh instead of adding to the
			// previous folders.
			m_vFolders.Clear();
			_AddFolder((int)WalletObjectID.RootFolder, 0, aKeychain.Name, "Wallet.ico");
			// The parent OID is the root folder's OID, which links this folder under the root
			// added just above.
			_AddFolder((int)WalletObjectID.CategoriesFolder, (int)WalletObjectID.RootFolder, "Categories", "Categories.ico");
			(m_aWallet as KeychainWallet).LoadCategories();
		}

		//------------------------------------------------------------------------------------------------------
		private void _AddFolder(int nOID, int nParentOID, string sName, string sIconName)
		{
			// Both fixed folders get their OIDs from WalletObjectID values cast to int, and each
			// is marked as a Folder.
			WalletFolderInfo aInfo = new WalletFolderInfo { OID = nOID, ParentOID = nParentOID, Name = sName, IconName = sIconName, ObjectType = WalletObjectType.Folder };
			_InsertFolder(new WalletFolder(m_aWallet, aInfo));
		}
	}
}
