using System;
using System.ComponentModel;

namespace Galvira.Util
{
	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// Steps of a sign-in: temporary credentials are requested, the user authorizes them in a
	/// browser, then they are exchanged for the token.
	/// </summary>
	public enum OAuthState
	{
		Null,
		RequestingTemporaryCredentials,
		TemporaryCredentials,
		RequestingToken,
		Authorized
	}

	//------------------------------------------------------------------------------------------------------
	/// <summary>
	/// The sign-in state machine OAuthActivity drives. Authorization is raised when the temporary
	/// credentials are there (the browser is to be shown), Authorized when the token request ended.
	/// </summary>
	public abstract class OAuth
	{
		protected OAuthState m_nOAuthState = OAuthState.Null;

		public event AsyncCompletedEventHandler Authorization;
		public event AsyncCompletedEventHandler Authorized;

		public OAuthState State { get { return m_nOAuthState; } }

		public abstract void RequestTemporaryCredentials(string sCallbackUrl);
		public abstract string BuildAuthorizationUrl();
		public abstract bool RequestToken(string sCode);
		public abstract void DeleteTokenSecret();
		public abstract void Cancel();

		//------------------------------------------------------------------------------------------------------
		protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
		{
			if (Authorization != null)
				Authorization(this, e);
		}

		//------------------------------------------------------------------------------------------------------
		protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
		{
			if (Authorized != null)
				Authorized(this, e);
		}
	}
}
