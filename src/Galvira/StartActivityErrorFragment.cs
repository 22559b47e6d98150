using Android.OS;
using Android.Views;
using Galvira.BotUtil;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Shown when the external storage, where the wallets live, is not mounted.
	/// </summary>
	public class StartActivityErrorFragment : BotFragment
	{
		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			return aInflater.Inflate(Resource.Layout.startactivity_error, aContainer, false);
		}
	}
}
