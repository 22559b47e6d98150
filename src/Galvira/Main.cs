/*
 * Keeps the app's one open wallet in static state. The WalletModel is built once, on the app data
 * path, and is never replaced. The current Wallet, the MainState that wraps it and an optional
 * KeychainInfo all change together. CreateModel, OpenModel and OpenKeychainModel each replace the
 * wallet and build a new MainState over it. These methods overwrite the references without
 * flushing the earlier wallet. Flushing happens only in CloseModel, which then clears all three.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Galvira.SubWallet.Model;
using Galvira.SubFileSystem;
using Quatetec;

namespace Galvira
{
    internal static class Main
    {
        private static WalletModel        g_aModel;
        private static Wallet             g_aWallet;
        private static BotWallet.MainState g_aMainState;
        private static WalletManager      g_aWalletManager;
        private static KeychainInfo       g_aKeychainInfo;

        // Directories and files
	    public static readonly Guid WALLETTYPEGUID = new Guid("00000000-0000-0000-0000-000000000000");
        public const string WALLETSUFFIX        = ".wlt";
        public const string WALLETDEFAULTNAME   = "Wallet";

        /// <summary>
        /// Runs once, before Main is first used. It reads AppBase.App.Singleton, so the app
        /// singleton must be set up before any member of Main is touched.
        /// </summary>
        static Main()
        {
            g_aWalletManager = null;
            g_aKeychainInfo  = null;

            g_aModel = new WalletModel(null, AppBase.App.Singleton.AppDataPath, null, null);
        }

        /// <summary>
        /// Current MainState
        /// </summary>
        public static BotWallet.MainState MainState
        {
            get { return g_aMainState; }
        }

        /// <summary>
        /// Current model
        /// </summary>
        public static WalletModel Model
        {
            get { return g_aModel; }
        }

        /// <summary>
        /// Current wallet
        /// </summary>
        public static Wallet Wallet
        {
            get { return g_aWallet; }
        }

        /// <summary>
        /// Current WalletManager, can be null
        /// </summary>
        public static WalletManager WalletManager
        {
            get { return g_aWalletManager; }
            set { g_aWalletManager = value; }
        }

        /// <summary>
        /// Current KeychainInfo or null
        /// </summary>
        public static KeychainInfo KeychainInfo
        {
            get { return g_aKeychainInfo; }
        }

        /// <summary>
        /// Create a new, empty model
        /// </summary>
        public static void CreateModel(SubFile aSubFile)
        {
            // The wallet takes its name from the file name with the extension removed. For
            // example, "Savings.wlt" gives "Savings". Default content is added at once, so a new
            // wallet never starts fully empty.
            g_aWallet = Wallet.CreateWallet(g_aModel, aSubFile, Path.GetFileNameWithoutExtension(aSubFile.Filename));
            g_aWallet.CreateDefaultContent();
            // A wallet created from a file has no keychain, so any earlier KeychainInfo is dropped
            // and MainState stays consistent.
            g_aKeychainInfo = null;
            g_aMainState    = new BotWallet.MainState(g_aWallet);
        }

        /// <summary>
        /// Load a wallet from a SubFile.
        /// </summary>
        public static void OpenModel(SubFile aSubFile)
        {
            g_aWallet       = Wallet.OpenWallet(g_aModel, aSubFile);
            g_aKeychainInfo = null;
            g_aMainState    = new BotWallet.MainState(g_aWallet);
        }

        /// <summary>
        /// Load a wallet from a KeychainInfo.
        /// </summary>
        public static void OpenKeychainModel(KeychainInfo aInfo)
        {
            // The info is stored before the open call, so it is set even if
            // KeychainWallet.OpenWallet throws.
            g_aKeychainInfo = aInfo;
            g_aWallet       = KeychainWallet.OpenWallet(g_aModel, aInfo.Keychain);
            g_aMainState    = new BotWallet.MainState(g_aWallet);
        }

        /// <summary>
        /// Close a wallet
        /// </summary>
        public static void CloseModel(SubFile aSubFile, bool fExpunge)
        {
            // Does nothing when no wallet is open, so calling it twice has no effect.
            if (g_aWallet != null)
            {
                // Folders are flushed only when a SubFile is passed. Passing null closes the
                // wallet without writing anything.
                if (aSubFile != null)
                    g_aWallet.FlushFolders();
                g_aWallet = null;
                g_aMainState = null;
                g_aKeychainInfo = null;
            }
        }
    }
}
