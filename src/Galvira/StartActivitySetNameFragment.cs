/*
 * Shows a prompt chosen by the state, an edit field prefilled from StartActivity.CreateWalletName,
 * and an OK button that hands the typed text to StartActivity.SetName. The fragment itself checks
 * nothing and keeps no result.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Galvira.BotUtil;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Asks for the name of a new wallet (SetName) or a wallet's new name (Rename).
	/// </summary>
	public class StartActivitySetNameFragment : BotFragment
	{
		private StartActivity		m_aStartActivity;
		private StartActivityState	m_nState;

		public StartActivitySetNameFragment(StartActivity aStartActivity, StartActivityState nState)
		{
			m_aStartActivity = aStartActivity;
			m_nState = nState;
		}

		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			View aView = aInflater.Inflate(Resource.Layout.startactivity_setname, aContainer, false);
			// Any state other than Rename, such as SetName, gets the new-wallet prompt.
			aView.FindViewById<TextView>(Resource.Id.startactivity_setname_prompt).Text = m_aStartActivity.GetString(
				(m_nState == StartActivityState.Rename)
				? Resource.String.startactivity_setname_prompt_rename
				: Resource.String.startactivity_setname_prompt);
			EditText aName = aView.FindViewById<EditText>(Resource.Id.startactivity_setname_name);
			aName.Text = m_aStartActivity.CreateWalletName;
			// The field is read when OK is clicked, so edits made after the prefill are what
			// SetName receives.
			aView.FindViewById<Button>(Resource.Id.startactivity_setname_ok).Click += (x, y) => { m_aStartActivity.SetName(aName.Text); };
			return aView;
		}
	}
}
