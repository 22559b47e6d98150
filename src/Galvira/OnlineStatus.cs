using Android.Content;
using Android.Net;
using Galvira.Util;

namespace Galvira
{
	//---------------------------------------------------------------------
	public static class OnlineStatus
	{
		/// <summary>
		/// True when the current context's active network is available and connected. The host
		/// is not probed; the only caller passes "".
		/// </summary>
		public static bool IsOnline(string sHost)
		{
			ConnectivityManager aManager = MsgBox.CurrentContext.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
			NetworkInfo aNetworkInfo = (aManager == null) ? null : aManager.ActiveNetworkInfo;
			return aNetworkInfo != null && aNetworkInfo.IsAvailable && aNetworkInfo.IsConnected;
		}
	}
}
