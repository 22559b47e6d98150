// Stand-in of the Xamarin.Android host: small types (Android.Manifest, Android.Resource, OS, Util, Net, Runtime, Graphics, PM).
using System;
using System.IO;
using Android.StandIn;

namespace Android
{
	public partial class Manifest
	{
		public static partial class Permission
		{
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}

	public partial class Resource
	{
		public partial class String
		{
			public const int Cancel = 17039360;
			public const int Ok = 17039370;
		}

		public partial class Layout
		{
			public const int SimpleListItem1 = 17367043;
		}
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public partial class GeneratedEnumAttribute : Attribute
	{
	}
}

namespace Android.Animation
{
	public partial class Animator : Java.Lang.Object
	{
	}
}

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 1,
		TextVariationPassword = 128
	}
}

namespace Com.Android.Vending.Billing
{
	public partial interface IInAppBillingService
	{
	}
}

namespace Android.Graphics
{
	public partial class Bitmap : Java.Lang.Object
	{
	}
}

namespace Android.Graphics.Drawables
{
	public partial class Drawable : Java.Lang.Object
	{
		internal string m_sName;
	}
}

namespace Android.Hardware.Fingerprints
{
	public partial class FingerprintManager : Java.Lang.Object
	{
		public FingerprintManager()
		{
		}
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		KeyboardHidden = 0x20,
		ScreenSize = 0x400
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}
}

namespace Android.OS
{
	public partial class Bundle : Java.Lang.Object
	{
	}

	public partial class Handler : Java.Lang.Object
	{
	}

	public enum BuildVersionCodes
	{
		M = 23,
		N = 24,
		O = 26,
		P = 28
	}

	public static partial class Build
	{
		public static partial class VERSION
		{
			/// <summary>
			/// Always reports API level P in this stub, whatever the host, while on a device it is
			/// the running Android version.
			/// </summary>
			public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.P; } }
		}
	}

	public partial class CancellationSignal : Java.Lang.Object
	{
		private bool m_fCanceled;
		internal Action m_fnOnCancel;	// set by the fingerprint stand-in

		public bool IsCanceled { get { return m_fCanceled; } }

		public virtual void Cancel()
		{
			if (m_fCanceled)
				return;
			m_fCanceled = true;
			if (m_fnOnCancel != null)
				m_fnOnCancel();
		}
	}

	public partial class Environment
	{
		public const string MediaMounted = "mounted";
		public const string MediaRemoved = "removed";

		public static string ExternalStorageState
		{
			get { return (Device.Current == null || Device.Current.ExternalStorageMounted) ? MediaMounted : MediaRemoved; }
		}

		public static Java.IO.File ExternalStorageDirectory
		{
			get
			{
				string sDir = Device.Current.ExternalDir;
				if (Device.Current.ExternalStorageMounted)
					Directory.CreateDirectory(sDir);
				return new Java.IO.File(sDir);
			}
		}
	}
}

namespace Android.Util
{
	public static partial class Log
	{
		private static readonly object s_aLock = new object();

		private static int _Write(string sLevel, string sTag, string sMsg)
		{
			Device aDevice = Device.Current;
			if (aDevice == null)
				return 0;
			// Log lines go to logcat.txt in the device's home folder instead of the system log,
			// and nothing is written when no device is current.
			string sLine = DateTime.Now.ToString("MM-dd HH:mm:ss.fff") + " " + sLevel + "/" + sTag + ": " + sMsg + "\n";
			lock (s_aLock)
			{
				Directory.CreateDirectory(aDevice.HomeDir);
				File.AppendAllText(Path.Combine(aDevice.HomeDir, "logcat.txt"), sLine);
			}
			return sLine.Length;
		}

		public static int Info(string tag, string msg) { return _Write("I", tag, msg); }
		public static int Warn(string tag, string msg) { return _Write("W", tag, msg); }
		public static int Error(string tag, string msg) { return _Write("E", tag, msg); }
		public static int Debug(string tag, string msg) { return _Write("D", tag, msg); }
		public static int Debug(string tag, string format, params object[] args) { return _Write("D", tag, string.Format(format, args)); }
	}
}

namespace Android.Net
{
	public partial class ConnectivityManager : Java.Lang.Object
	{
		public virtual NetworkInfo ActiveNetworkInfo
		{
			get { return Device.Current.NetworkOn ? new NetworkInfo() : null; }
		}
	}

	public partial class NetworkInfo : Java.Lang.Object
	{
		/// <summary>
		/// Both properties are always true in this stub, whereas Android reports the live network
		/// state.
		/// </summary>
		public virtual bool IsAvailable { get { return true; } }
		public virtual bool IsConnected { get { return true; } }
	}

	public abstract partial class Uri : Java.Lang.Object
	{
		public static Android.Net.Uri Parse(string uriString)
		{
			return new StringUri(uriString);
		}

		public abstract string Scheme { get; }

		private sealed class StringUri : Android.Net.Uri
		{
			private string m_sUri;

			public StringUri(string sUri)
			{
				m_sUri = sUri;
			}

			public override string Scheme
			{
				get
				{
					int n = m_sUri.IndexOf(':');
					return (n > 0) ? m_sUri.Substring(0, n) : null;
				}
			}

			public override string ToString()
			{
				return m_sUri;
			}
		}
	}
}
