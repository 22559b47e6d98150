/*
 * Adapts a KeychainEx as a Wallet. OpenWallet builds the object and immediately reads its folders
 * from the keychain, and LoadCategories turns the keychain's category names into link folders
 * under the categories folder.
 */
using System.Collections;
using System.Collections.Generic;

using Galvira.SubWallet.Model;

namespace Quatetec
{
    public class KeychainWallet : Wallet
    {
        KeychainEx m_aKeychain;

        public KeychainEx Keychain
        {
            get { return m_aKeychain; }
        }

        /// <summary>
        /// Private, so OpenWallet is the only way to obtain an instance, which guarantees that
        /// LoadFolders has run.
        /// </summary>
        private KeychainWallet(WalletModel aModel, KeychainEx aKeychain)
        {
            m_aModel = aModel;
            m_aKeychain = aKeychain;

            m_vaIcons = new Hashtable();
            m_vaSchemas = new Hashtable();

            m_aFolders = new KeychainWalletFolders(aModel, this);
        }

        /// <summary>
        /// The root folder is looked up only after Read, because it comes from the folders just
        /// read.
        /// </summary>
        public void LoadFolders()
        {
            (m_aFolders as KeychainWalletFolders).Read(m_aKeychain);

            m_aRootFolder = m_aFolders.GetFolder((int)WalletObjectID.RootFolder);
        }

        public static Wallet OpenWallet(WalletModel aModel, KeychainEx aKeychain)
        {
            KeychainWallet aWallet;

            aWallet = new KeychainWallet(aModel, aKeychain);
            aWallet.LoadFolders();

            return aWallet;
        }

        internal void LoadCategories()
        {
            List<string> vCategories = m_aKeychain.GetCategories();

            // Old category folders are removed first, so repeated calls leave no stale or
            // duplicate entries.
            Folders.RemoveAllCategoryFolders();

            // Numbering restarts at one on every call: three categories get Category_Start + 1, +
            // 2 and + 3, in the order GetCategories returns them.
            int CategoryOID = 1;

            foreach (string sCategory in vCategories)
            {
                WalletFolderInfo aInfo = new WalletFolderInfo();
                aInfo.Name = sCategory;
                aInfo.IconName = "Categories.ico";
                aInfo.ObjectType = WalletObjectType.Table;

                aInfo.OID = (int)WalletObjectID.Category_Start + CategoryOID;
                aInfo.ParentOID = (int)WalletObjectID.CategoriesFolder;

                WalletLinkFolder aFolder = new WalletLinkFolder(this, aInfo);
                Folders._InsertFolder(aFolder);

                ++CategoryOID;
            }
        }
    }
}
