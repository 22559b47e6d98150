using Android.OS;
using Android.Views;
using Android.Widget;
using Galvira.BotUtil;
using Quatetec;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// Asks for the selected wallet's password, to open it (Login) or before a password change
	/// (LoginChangePassword).
	/// </summary>
	public class StartActivityLoginFragment : BotFragment, QuatetecFingerprintCallbackHandler
	{
		private StartActivity		m_aStartActivity;
		private StartActivityState	m_nState;
		private QuatetecPasswordStore	m_aPasswordStore;
		private Button				m_aFingerprintButton;

		public StartActivityLoginFragment(StartActivity aStartActivity, StartActivityState nState)
		{
			m_aStartActivity = aStartActivity;
			m_nState = nState;
		}

		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			View aView = aInflater.Inflate(Resource.Layout.startactivity_login, aContainer, false);
			aView.FindViewById<TextView>(Resource.Id.startactivity_login_name).Text = m_aStartActivity.WalletInfo.WalletName;
			aView.FindViewById<TextView>(Resource.Id.startactivity_login_prompt).Text = m_aStartActivity.GetString(
				(m_nState == StartActivityState.LoginChangePassword)
				? Resource.String.startactivity_login_prompt_changepassword
				: Resource.String.startactivity_login_prompt);
			EditText aPassword = aView.FindViewById<EditText>(Resource.Id.startactivity_login_password);
			aView.FindViewById<Button>(Resource.Id.startactivity_login_ok).Click += (x, y) =>
			{
				// A password login keeps the password for the next fingerprint login.
				if (m_aStartActivity.Login(aPassword.Text) && FingerprintHelper.IsAvailable(m_aStartActivity))
					m_aPasswordStore.SaveCredentials(aPassword.Text);
			};

			// The fingerprint is offered for a wallet with a kept password; the user name is the file name.
			m_aPasswordStore = new QuatetecPasswordStore(m_aStartActivity.WalletInfo.FileName, m_aStartActivity);
			m_aFingerprintButton = aView.FindViewById<Button>(Resource.Id.startactivity_login_fingerprint);
			if (m_nState == StartActivityState.Login && FingerprintHelper.IsAvailable(m_aStartActivity)
				&& m_aPasswordStore.GetCredentials() != null)
				m_aFingerprintButton.Visibility = ViewStates.Visible;
			m_aFingerprintButton.Click += (x, y) => { new FingerprintHelper(this, m_aStartActivity).Start(); };

			return aView;
		}

		public void OnFingerprintResult(FingerprintHelper.ResultCode nResult)
		{
			// A kept password that no longer opens the wallet (changed since) is dropped.
			if (nResult == FingerprintHelper.ResultCode.Success
				&& !m_aStartActivity.Login(m_aPasswordStore.GetCredentials()))
			{
				m_aPasswordStore.DeleteCredentials();
				m_aFingerprintButton.Visibility = ViewStates.Gone;
			}
		}
	}
}
