using Android.App;

namespace Galvira.BotUtil
{
	//---------------------------------------------------------------------
	/// <summary>
	/// A fragment shown by a BotFragmentActivity.
	/// </summary>
	public class BotFragment : Fragment
	{
	}
}
