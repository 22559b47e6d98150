namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The start screen's states. Splash must stay 0: StartActivity never initialises its state
	/// and moves to List on start only from Splash.
	/// </summary>
	public enum StartActivityState
	{
		Splash = 0,
		List,
		Error,
		Login,
		SetName,
		Rename,
		About,
		LoginChangePassword,
		Create,
		ChangePassword,
		WaitForUpload
	}
}

// StartActivity imports this namespace; no type of this part of the program lives in it.
namespace Galvira.BitCoin
{
}
