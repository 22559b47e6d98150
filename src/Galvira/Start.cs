/*
 * Starts the wallet screen, handing it the wallet's name through a static field.
 */
using Android.App;

namespace Galvira
{
	//---------------------------------------------------------------------
	public static class Start
	{
		/// <summary>
		/// Starts the open wallet's screen (Main.Wallet) for a result.
		/// </summary>
		public static void StartMainActivity(Activity aActivity, int nRequestCode)
		{
			StartActivity aStartActivity = aActivity as StartActivity;
			// A caller other than StartActivity, or one with no selected wallet, leaves the title
			// null.
			MainActivity.WalletNameParam = (aStartActivity == null || aStartActivity.WalletInfo == null)
				? null : aStartActivity.WalletInfo.WalletName;
			aActivity.StartActivityForResult(typeof(MainActivity), nRequestCode);
		}
	}
}
