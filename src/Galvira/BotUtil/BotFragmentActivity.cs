using Android.App;

namespace Galvira.BotUtil
{
	//---------------------------------------------------------------------
	/// <summary>
	/// An activity that shows one fragment at a time in a container view.
	/// </summary>
	public class BotFragmentActivity : Activity
	{
		public void ReplaceFragment(int nContainerId, BotFragment aFragment)
		{
			FragmentManager.BeginTransaction().Replace(nContainerId, aFragment).Commit();
		}

		public void RemoveFragment(int nContainerId)
		{
			// A replace still pending would otherwise be missed, and its fragment would stay.
			FragmentManager.ExecutePendingTransactions();
			Fragment aFragment = FragmentManager.FindFragmentById(nContainerId);
			if (aFragment != null)
				FragmentManager.BeginTransaction().Remove(aFragment).Commit();
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// The string named sId + "_" + the lower-cased service id, e.g. "startactivity_connection_google".
		/// </summary>
		public string GetCloudStringByName(string sId, string sServiceId)
		{
			return GetString(Resources.GetIdentifier(sId + "_" + sServiceId.ToLower(), "string", PackageName));
		}
	}
}
