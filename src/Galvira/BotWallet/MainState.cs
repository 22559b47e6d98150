using Galvira.SubWallet.Model;

namespace Galvira.BotWallet
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The state of the main screen around the open wallet.
	/// </summary>
	public class MainState
	{
		private Wallet m_aWallet;

		//------------------------------------------------------------------------------------------------------
		public MainState(Wallet aWallet)
		{
			m_aWallet = aWallet;
		}

		//------------------------------------------------------------------------------------------------------
		public Wallet Wallet { get { return m_aWallet; } }
	}
}
