// Stand-in of the Xamarin.Android host: Android.Content (Context, Intent, receivers) and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Content
{
	public partial class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity";
		public const string AlarmService = "alarm";
		public const string FingerprintService = "fingerprint";
		public const string KeyguardService = "keyguard";

		internal Device m_aDevice = Device.Current;

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			return m_aDevice.GetSystemService(name);
		}

		public string GetString(int resId)
		{
			return Resources.GetString(resId);
		}

		public virtual Permission CheckSelfPermission(string permission)
		{
			return m_aDevice.IsGranted(permission) ? Permission.Granted : Permission.Denied;
		}

		/// <summary>
		/// Always returns null in this stub; Android returns the current sticky broadcast that
		/// matches the filter, if there is one.
		/// </summary>
		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			m_aDevice.RegisterReceiver(this, receiver, filter);
			return null;
		}

		public virtual void UnregisterReceiver(BroadcastReceiver receiver)
		{
			m_aDevice.UnregisterReceiver(receiver);
		}

		public virtual Resources Resources { get { return m_aDevice.Resources; } }
		public virtual string PackageName { get { return m_aDevice.PackageName; } }
		public virtual Android.Content.Res.AssetManager Assets { get { return m_aDevice.Assets; } }

		public virtual Java.IO.File FilesDir
		{
			get
			{
				Directory.CreateDirectory(m_aDevice.DataDir);
				return new Java.IO.File(m_aDevice.DataDir);
			}
		}

		public virtual void StartActivity(Intent intent)
		{
			m_aDevice.StartActivity(intent, null, -1);
		}
	}

	[Flags]
	public enum ActivityFlags
	{
		ExcludeFromRecents = 0x00800000,
		ClearTop = 0x04000000,
		NewTask = 0x10000000,
		SingleTop = 0x20000000,
		NoHistory = 0x40000000
	}

	public partial class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
		public const string ActionScreenOn = "android.intent.action.SCREEN_ON";

		internal Type m_tComponent;

		public Intent()
		{
		}

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent(Context packageContext, Type type)
		{
			m_tComponent = type;
		}

		public virtual string Action { get; set; }
		public virtual Android.Net.Uri Data { get; set; }
		public virtual string DataString { get { return (Data == null) ? null : Data.ToString(); } }
		public virtual ActivityFlags Flags { get; set; }

		public virtual Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public virtual Intent SetFlags(ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		// Android's Intent.filterEquals: action, data and component (no flags, no extras).
		internal bool FilterEquals(Intent aOther)
		{
			return aOther != null && Action == aOther.Action && DataString == aOther.DataString
				&& m_tComponent == aOther.m_tComponent;
		}

		public override string ToString()
		{
			return "Intent { act=" + Action + " dat=" + DataString + " cmp=" + m_tComponent + " }";
		}
	}

	public partial class IntentFilter : Java.Lang.Object
	{
		internal List<string> m_vActions = new List<string>();

		public IntentFilter()
		{
		}

		public IntentFilter(string action)
		{
			m_vActions.Add(action);
		}
	}

	public abstract partial class BroadcastReceiver : Java.Lang.Object
	{
		public BroadcastReceiver()
		{
		}

		public abstract void OnReceive(Context context, Intent intent);
	}

	public partial class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; private set; }
	}

	public partial class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string sMessage) : base(sMessage) { }
	}
}

namespace Android.Content.Res
{
	public partial class Resources : Java.Lang.Object
	{
		internal Device m_aDevice;

		internal Resources(Device aDevice)
		{
			m_aDevice = aDevice;
		}

		public virtual string GetString(int id)
		{
			return m_aDevice.GetResourceString(id);
		}

		/// <summary>
		/// The package argument is ignored in this stub, so only the name and type pick the
		/// identifier, whereas Android uses the package for names given without one.
		/// </summary>
		public virtual int GetIdentifier(string name, string defType, string defPackage)
		{
			return m_aDevice.GetIdentifier(name, defType);
		}

		public virtual Android.Graphics.Drawables.Drawable GetDrawable(int id)
		{
			string sName = m_aDevice.GetResourceName("Drawable", id);
			if (sName == null)
				throw new NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
			return new Android.Graphics.Drawables.Drawable { m_sName = sName };
		}

		public partial class NotFoundException : Java.Lang.RuntimeException
		{
			public NotFoundException(string sMessage) : base(sMessage) { }
		}
	}

	public partial class AssetManager : Java.Lang.Object
	{
		internal Device m_aDevice;

		internal AssetManager(Device aDevice)
		{
			m_aDevice = aDevice;
		}

		public Stream Open(string fileName)
		{
			Stream aStream = m_aDevice.OpenAppResource("Assets/" + fileName);
			if (aStream == null)
				throw new FileNotFoundException(fileName);
			return aStream;
		}
	}
}
