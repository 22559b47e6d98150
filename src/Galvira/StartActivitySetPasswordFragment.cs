/*
 * Collects a password and passes it unchecked to StartActivity.SetPassword on OK; the fragment
 * never learns which state it serves, so StartActivity decides what the password is for.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using Galvira.BotUtil;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Asks for the password of a new wallet (Create) or a wallet's new password (ChangePassword).
	/// </summary>
	public class StartActivitySetPasswordFragment : BotFragment
	{
		private StartActivity		m_aStartActivity;

		public StartActivitySetPasswordFragment(StartActivity aStartActivity)
		{
			m_aStartActivity = aStartActivity;
		}

		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			View aView = aInflater.Inflate(Resource.Layout.startactivity_setpassword, aContainer, false);
			EditText aPassword = aView.FindViewById<EditText>(Resource.Id.startactivity_setpassword_password);
			// The field is read when OK is clicked, so whatever was typed last is what SetPassword
			// receives.
			aView.FindViewById<Button>(Resource.Id.startactivity_setpassword_ok).Click += (x, y) => { m_aStartActivity.SetPassword(aPassword.Text); };
			return aView;
		}
	}
}
