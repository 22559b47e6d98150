/*
 * Runs fingerprint authentication on Android and reports the outcome through a
 * QuatetecFingerprintCallbackHandler. The static IsAvailable checks OS version, sensor, secure
 * lock screen and enrolled fingerprints. Start repeats those checks, begins authentication with
 * this object as the platform callback, and shows a modal dialog. The overrides then dismiss or
 * update that dialog and map each platform event to a ResultCode, so the dialog field must be set
 * by Start before any callback uses it.
 */
using System;
using System.Security.Cryptography;

using Android.Content;
using Android.Hardware.Fingerprints;
using Android.App;
using Android.Util;
using Android.OS;
using Android.Runtime;

using Javax.Crypto;

using Galvira.AppBase;

using Quatetec.BW6;

namespace Quatetec
{
	public class FingerprintHelper : FingerprintManager.AuthenticationCallback
	{
		public enum ResultCode
		{
			Success,
			Fail,
			Cancel,
			Error
		}

		static readonly byte[] SECRET_BYTES = { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
		static readonly string TAG = "X:mobileprivacy.fingerprintCallback";

		/// <summary>
		/// Shared by all instances; holds the last exception caught by the static availability
		/// check.
		/// </summary>
		public static Exception m_aLastException = null;

		private AlertDialog m_aDialog;
		private CancellationSignal m_sig;

		QuatetecFingerprintCallbackHandler m_callbackHandler;

		Activity m_context;

		public static bool IsAvailable(Activity context)
		{
			// Progress markers are appended after each step, so a logged value of start::1::2::
			// shows that the keyguard service lookup was the step that threw.
			string s = "start::";
			
			try
			{
				if (Build.VERSION.SdkInt < BuildVersionCodes.M)
					return false; // Operating system to old

				var fingerprintManager = context.GetSystemService("fingerprint") as FingerprintManager;
				s += "1::";

				if (!fingerprintManager.IsHardwareDetected)
					return false; // A hardware isn't present
				s += "2::";

				var keyguardManager = (KeyguardManager)context.GetSystemService("keyguard");
				s += "3::";

				if (!keyguardManager.IsKeyguardSecure)
					return false; // Lock screen doesn't exist
				s += "4::";

				if (!fingerprintManager.HasEnrolledFingerprints)
					return false; // No fingerprint enrolled

				return true;
			}
			catch(Exception ex)
			{
				App.Singleton.Logging.Exception(ex, "Fingerprint IsActive failed "+s);
				m_aLastException = ex;
				return false;
			}
		}

		public bool IsAvailable()
		{
			return IsAvailable(m_context);
		}

		public FingerprintHelper(QuatetecFingerprintCallbackHandler callbackHandler, Activity context)
		{
			m_callbackHandler = callbackHandler;

			m_context = context;
		}

		/// <summary>
		/// Returns false without showing a dialog or calling the handler when any precondition
		/// fails; true means authentication is running and the dialog is visible.
		/// </summary>
		public bool Start()
		{
			if (Build.VERSION.SdkInt < BuildVersionCodes.M)
				return false; // Operating system to old

			var fingerprintManager = m_context.GetSystemService("fingerprint") as FingerprintManager;

			if (!fingerprintManager.IsHardwareDetected)
				return false; // A hardware isn't present

			var keyguardManager = (KeyguardManager)m_context.GetSystemService("keyguard");

			if (!keyguardManager.IsKeyguardSecure)
				return false; // Lock screen doesn't exist

			if (!fingerprintManager.HasEnrolledFingerprints)
				return false; // No fingerprint enrolled

			CryptoObjectHelper helper = new CryptoObjectHelper();

			// Kept in a field so that the dialog's Cancel button can stop the running
			// authentication.
			m_sig = new CancellationSignal();
			
			fingerprintManager.Authenticate(helper.BuildCryptoObject(), m_sig, 0 /*flags*/, this, null);

			AlertDialog.Builder builder = new AlertDialog.Builder(m_context);
			builder.SetTitle(App.Singleton.Caption);
			builder.SetIcon(m_context.Resources.GetDrawable(Resource.Drawable.ic_done));
			// The dialog cannot be dismissed by a back press or an outside touch, so it closes
			// only through Cancel or an authentication callback.
			builder.SetCancelable(false);

			builder.SetNegativeButton(Android.Resource.String.Cancel, (a,b) => 
			{
				Log.Error("StartActivity", "Cancel fingerprint.");
				// Cancelling makes the platform report an error, which reaches
				// OnAuthenticationError and yields ResultCode.Cancel.
				m_sig.Cancel();
			});

			builder.SetMessage(Resource.String.finger_print_dialog_touch_sensor);

			m_aDialog = builder.Create();

			m_aDialog.Show();

			return true;
		}

		/// <summary>
		/// When the result carries a cipher, a final operation on it confirms that the
		/// authenticated key works; padding or block-size failures there are reported as Error
		/// instead of Success.
		/// </summary>
		public override void OnAuthenticationSucceeded(FingerprintManager.AuthenticationResult result)
		{
			m_aDialog.Dismiss();

			// Let the user know that the authentication was successful
			if (result.CryptoObject.Cipher != null)
			{
				try
				{
					// Encrypt the secret bytes using the authenticated cipher
					byte[] bytes = result.CryptoObject.Cipher.DoFinal(SECRET_BYTES);
					
					Log.Debug(TAG, "Fingerprint authentication succeeded, doFinal results: {0}", Convert.ToBase64String(bytes));
					
					m_callbackHandler.OnFingerprintResult(ResultCode.Success);
				}
				catch (BadPaddingException e)
				{
					Log.Error(TAG, "Failed to encrypt the data with the generated key." + e);
					m_callbackHandler.OnFingerprintResult(ResultCode.Error);
				}
				catch (IllegalBlockSizeException e)
				{
					Log.Error(TAG, "Failed to encrypt the data with the generated key." + e);
					m_callbackHandler.OnFingerprintResult(ResultCode.Error);
				}
			}
			else
			{
				Log.Debug(TAG, "Fingerprint authentication succeeded.");
				m_callbackHandler.OnFingerprintResult(ResultCode.Success);
			}
		}

		/// <summary>
		/// Every error code, including user cancellation, is reported as Cancel after the dialog is
		/// closed.
		/// </summary>
		public override void OnAuthenticationError([GeneratedEnum] FingerprintState errorCode, Java.Lang.ICharSequence errString)
		{
			Android.Util.Log.Error(TAG, "OnAuthenticationError");

			m_aDialog.Dismiss();

			m_callbackHandler.OnFingerprintResult(ResultCode.Cancel);
		}

		/// <summary>
		/// A rejected finger leaves the dialog open and the sensor listening, so the handler gets
		/// Fail here and may still receive a later result.
		/// </summary>
		public override void OnAuthenticationFailed()
		{
			Android.Util.Log.Error(TAG, "OnAuthenticationFailed");

			m_aDialog.SetMessage(m_context.GetString(Resource.String.finger_print_dialog_unrecognized));

			m_callbackHandler.OnFingerprintResult(ResultCode.Fail);
		}

		/// <summary>
		/// Help hints are shown in the dialog and also reported as Fail, so the handler can see
		/// Fail several times before a final result.
		/// </summary>
		public override void OnAuthenticationHelp([GeneratedEnum] FingerprintState helpCode, Java.Lang.ICharSequence helpString)
		{
			Android.Util.Log.Error(TAG, "OnAuthenticationHelp");

			m_aDialog.SetMessage(helpString);

			m_callbackHandler.OnFingerprintResult(ResultCode.Fail);
		}
	}
}
