using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Widget;
using Galvira.SubWallet.Model;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The open wallet's screen: its name and its folders (a keychain's categories). It changes
	/// nothing, so it always returns Result.Canceled.
	/// </summary>
	[Activity]
	public class MainActivity : Activity
	{
		/// <summary>
		/// Set before the activity is started, because Android passes nothing to the constructor.
		/// </summary>
		public static string		WalletNameParam;

		protected override void OnCreate(Bundle aBundle)
		{
			base.OnCreate(aBundle);
			SetResult(Result.Canceled);
			SetContentView(Resource.Layout.mainactivity);
			FindViewById<TextView>(Resource.Id.mainactivity_title).Text = WalletNameParam;

			List<string> vsFolders = new List<string>();
			// A keychain whose model failed to open still gets here, with no wallet.
			if (Main.Wallet != null)
				foreach (WalletFolder aFolder in Main.Wallet.Folders)
					vsFolders.Add(aFolder.Name);
			FindViewById<ListView>(Resource.Id.mainactivity_folders).Adapter
				= new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, vsFolders);
		}
	}
}
