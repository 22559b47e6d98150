// Stand-in of Android.Hardware.Fingerprints and KeyguardManager: the device's enrolled finger; "finger good|bad" touches the sensor.
using System;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.Hardware.Fingerprints
{
	public enum FingerprintState
	{
		ErrorCanceled = 5
	}

	public enum FingerprintAuthenticationFlags
	{
		None = 0
	}

	//-------------------------------------------------------------------------
	//	FingerprintManager
	//-------------------------------------------------------------------------
	public partial class FingerprintManager
	{
		public virtual bool IsHardwareDetected
		{
			// Always true here; Android reports whether a sensor exists.
			get { return true; }
		}

		public virtual bool HasEnrolledFingerprints
		{
			// Always true here, even with no finger enrolled.
			get { return true; }
		}

		/// <summary>
		/// Listens to the sensor until a good touch (Succeeded) or the signal's Cancel (Error
		/// ErrorCanceled, posted); a bad touch reports Failed and keeps listening.
		/// </summary>
		public virtual void Authenticate(CryptoObject aCrypto, CancellationSignal aCancel,
			[GeneratedEnum] FingerprintAuthenticationFlags nFlags, AuthenticationCallback aCallback, Handler aHandler)
		{
			// Flags and handler are ignored, and bad touches never lead to Android's lockout.
			Device aDevice = Device.Current;
			Action<bool> fnTouched = null;
			fnTouched = fGood =>
			{
				if (!fGood)
				{
					aCallback.OnAuthenticationFailed();
					return;
				}
				aDevice.FingerTouched -= fnTouched;
				aCancel.m_fnOnCancel = null;
				aCallback.OnAuthenticationSucceeded(new AuthenticationResult(aCrypto));
			};
			aDevice.FingerTouched += fnTouched;
			aCancel.m_fnOnCancel = () =>
			{
				aDevice.FingerTouched -= fnTouched;
				aDevice.Post(() => aCallback.OnAuthenticationError(FingerprintState.ErrorCanceled,
					new Java.Lang.String("Fingerprint operation canceled.")));
			};
		}

		public partial class CryptoObject : Java.Lang.Object
		{
			Javax.Crypto.Cipher m_aCipher;

			public CryptoObject(Javax.Crypto.Cipher aCipher)
			{
				m_aCipher = aCipher;
			}

			public virtual Javax.Crypto.Cipher Cipher
			{
				get { return m_aCipher; }
			}
		}

		public partial class AuthenticationResult : Java.Lang.Object
		{
			FingerprintManager.CryptoObject m_aCrypto;

			internal AuthenticationResult(FingerprintManager.CryptoObject aCrypto)
			{
				m_aCrypto = aCrypto;
			}

			public virtual FingerprintManager.CryptoObject CryptoObject
			{
				get { return m_aCrypto; }
			}
		}

		public abstract partial class AuthenticationCallback : Java.Lang.Object
		{
			public virtual void OnAuthenticationSucceeded(FingerprintManager.AuthenticationResult aResult) { }
			public virtual void OnAuthenticationError([GeneratedEnum] FingerprintState nErrorCode, Java.Lang.ICharSequence sErrString) { }
			public virtual void OnAuthenticationFailed() { }
			public virtual void OnAuthenticationHelp([GeneratedEnum] FingerprintState nHelpCode, Java.Lang.ICharSequence sHelpString) { }
		}
	}
}

namespace Android.App
{
	public partial class KeyguardManager
	{
		/// <summary>The device has a screen lock.</summary>
		public virtual bool IsKeyguardSecure
		{
			// Always true here, even with no screen lock.
			get { return true; }
		}
	}
}
