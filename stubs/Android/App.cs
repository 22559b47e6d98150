// Stand-in of the Xamarin.Android host: Android.App (Activity, fragments, alarms, pending intents).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
	public enum Result
	{
		Ok = -1,
		Canceled = 0,
		FirstUser = 1
	}

	[AttributeUsage(AttributeTargets.Class)]
	public partial class ActivityAttribute : Attribute
	{
		public bool MainLauncher { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	public partial class Activity : Context
	{
		// The device's record of this activity (stack state, caller, result, content views).
		internal bool m_fCreated, m_fStarted, m_fResumed, m_fFinishing, m_fDestroyed, m_fResultSent;
		internal Activity m_aCaller;
		internal int m_nRequestCode = -1;
		internal Result m_nResultCode = Result.Canceled;
		internal Intent m_aResultData;
		internal List<Action> m_vPending = new List<Action>();
		internal Android.Widget.FrameLayout m_aContent;
		private FragmentManager m_aFragmentManager;

		public Activity()
		{
			m_aContent = new Android.Widget.FrameLayout(this);
		}

		public Intent Intent { get; set; }
		public bool IsFinishing { get { return m_fFinishing; } }
		public LayoutInflater LayoutInflater { get { return new LayoutInflater(this); } }

		public FragmentManager FragmentManager
		{
			get
			{
				if (m_aFragmentManager == null)
					m_aFragmentManager = new FragmentManager(this);
				return m_aFragmentManager;
			}
		}

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
		}

		public virtual void OnBackPressed()
		{
			Finish();
		}

		// Entry points for the device, which drives the lifecycle.
		internal void DoCreate() { OnCreate(null); }
		internal void DoStart() { OnStart(); }
		internal void DoRestart() { OnRestart(); }
		internal void DoResume() { OnResume(); }
		internal void DoPause() { OnPause(); }
		internal void DoStop() { OnStop(); }
		internal void DoDestroy() { OnDestroy(); }
		internal void DoNewIntent(Intent aIntent) { OnNewIntent(aIntent); }
		internal void DoActivityResult(int nRequest, Result nResult, Intent aData) { OnActivityResult(nRequest, nResult, aData); }

		internal void DoPermissionsResult(int nRequest, string[] vsPermissions, Permission[] vnResults)
		{
			OnRequestPermissionsResult(nRequest, vsPermissions, vnResults);
		}

		public virtual void SetContentView(int layoutResID)
		{
			m_aContent.RemoveAllViews();
			m_aDevice.Inflate(layoutResID, m_aContent, true, this);
		}

		public virtual void SetContentView(View view)
		{
			m_aContent.RemoveAllViews();
			m_aContent.AddView(view);
		}

		public virtual View FindViewById(int id)
		{
			return m_aContent.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void RunOnUiThread(Action action)
		{
			m_aDevice.RunOnUiThread(action);
		}

		public virtual void Finish()
		{
			if (m_fFinishing)
				return;
			m_fFinishing = true;
			m_aDevice.Post(m_aDevice.Settle);
		}

		public void SetResult(Result resultCode)
		{
			SetResult(resultCode, null);
		}

		public void SetResult(Result resultCode, Intent data)
		{
			m_nResultCode = resultCode;
			m_aResultData = data;
		}

		public override void StartActivity(Intent intent)
		{
			m_aDevice.StartActivity(intent, this, -1);
		}

		public void StartActivity(Type type)
		{
			StartActivity(new Intent(this, type));
		}

		public virtual void StartActivityForResult(Intent intent, int requestCode)
		{
			m_aDevice.StartActivity(intent, this, requestCode);
		}

		public void StartActivityForResult(Type activityType, int requestCode)
		{
			StartActivityForResult(new Intent(this, activityType), requestCode);
		}

		public void RequestPermissions(string[] permissions, int requestCode)
		{
			m_aDevice.RequestPermissions(this, permissions, requestCode);
		}
	}

	public partial class Application : Context
	{
		public static Context Context { get { return Device.Current == null ? null : Device.Current.AppContext; } }
	}

	public partial class Fragment : Java.Lang.Object
	{
		internal Activity m_aActivity;
		internal View m_aView;
		internal int m_nContainerId;

		public Activity Activity { get { return m_aActivity; } }
		public View View { get { return m_aView; } }
		public int Id { get { return m_nContainerId; } }
		public bool IsAdded { get { return m_aActivity != null; } }
		public FragmentManager FragmentManager { get { return m_aActivity == null ? null : m_aActivity.FragmentManager; } }
		/// <summary>
		/// Throws NullReferenceException once the fragment is detached, where Android throws
		/// IllegalStateException because the fragment is not attached to an activity.
		/// </summary>
		public Resources Resources { get { return m_aActivity.Resources; } }

		public string GetString(int resId)
		{
			return m_aActivity.GetString(resId);
		}

		public virtual void OnAttach(Activity activity) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
	}

	public partial class FragmentManager : Java.Lang.Object
	{
		private Activity m_aActivity;
		private List<Fragment> m_vFragments = new List<Fragment>();
		private List<Action> m_vPending = new List<Action>();

		internal FragmentManager(Activity aActivity)
		{
			m_aActivity = aActivity;
		}

		public FragmentTransaction BeginTransaction()
		{
			return new FragmentTransaction(this);
		}

		public Fragment FindFragmentById(int id)
		{
			for (int i = m_vFragments.Count - 1; i >= 0; i--)
				if (m_vFragments[i].m_nContainerId == id)
					return m_vFragments[i];
			return null;
		}

		public bool ExecutePendingTransactions()
		{
			bool fAny = m_vPending.Count > 0;
			while (m_vPending.Count > 0)
			{
				Action fnOps = m_vPending[0];
				m_vPending.RemoveAt(0);
				fnOps();
			}
			return fAny;
		}

		internal void Enqueue(Action fnOps)
		{
			m_vPending.Add(fnOps);
			m_aActivity.m_aDevice.Post(() => ExecutePendingTransactions());
		}

		/// <summary>
		/// Runs the fragment straight through OnAttach to OnResume with null saved state, whatever
		/// state the activity is in. Android only moves a fragment up to its host activity's
		/// current state.
		/// </summary>
		internal void AddFragment(int nContainerId, Fragment aFragment)
		{
			ViewGroup aContainer = m_aActivity.FindViewById(nContainerId) as ViewGroup;
			if (aContainer == null)
				throw new ArgumentException("No view found for id 0x" + nContainerId.ToString("x") + " for fragment " + aFragment);
			aFragment.m_aActivity = m_aActivity;
			aFragment.m_nContainerId = nContainerId;
			m_vFragments.Add(aFragment);
			aFragment.OnAttach(m_aActivity);
			aFragment.OnCreate(null);
			aFragment.m_aView = aFragment.OnCreateView(m_aActivity.LayoutInflater, aContainer, null);
			if (aFragment.m_aView != null)
				aContainer.AddView(aFragment.m_aView);
			aFragment.OnActivityCreated(null);
			aFragment.OnStart();
			aFragment.OnResume();
		}

		internal void RemoveFragment(Fragment aFragment)
		{
			if (!m_vFragments.Remove(aFragment))
				return;
			aFragment.OnPause();
			aFragment.OnStop();
			aFragment.OnDestroyView();
			if (aFragment.m_aView != null && aFragment.m_aView.m_aParent != null)
				aFragment.m_aView.m_aParent.RemoveView(aFragment.m_aView);
			aFragment.m_aView = null;
			aFragment.OnDestroy();
			aFragment.OnDetach();
			aFragment.m_aActivity = null;
		}

		internal void ReplaceFragments(int nContainerId, Fragment aFragment)
		{
			foreach (Fragment aOld in m_vFragments.ToArray())
				if (aOld.m_nContainerId == nContainerId)
					RemoveFragment(aOld);
			AddFragment(nContainerId, aFragment);
		}
	}

	public partial class FragmentTransaction : Java.Lang.Object
	{
		private FragmentManager m_aManager;
		private List<Action> m_vOps = new List<Action>();

		internal FragmentTransaction(FragmentManager aManager)
		{
			m_aManager = aManager;
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment)
		{
			m_vOps.Add(() => m_aManager.AddFragment(containerViewId, fragment));
			return this;
		}

		public FragmentTransaction Replace(int containerViewId, Fragment fragment)
		{
			m_vOps.Add(() => m_aManager.ReplaceFragments(containerViewId, fragment));
			return this;
		}

		public FragmentTransaction Remove(Fragment fragment)
		{
			m_vOps.Add(() => m_aManager.RemoveFragment(fragment));
			return this;
		}

		/// <summary>
		/// Returns 0 and accepts a second call on the same transaction. Android returns a negative
		/// number unless the transaction was added to the back stack, and throws
		/// IllegalStateException when commit is called twice.
		/// </summary>
		public int Commit()
		{
			List<Action> vOps = m_vOps;
			m_aManager.Enqueue(() => { foreach (Action fnOp in vOps) fnOp(); });
			return 0;
		}
	}

	public enum AlarmType
	{
		RtcWakeup = 0,
		Rtc = 1,
		ElapsedRealtimeWakeup = 2,
		ElapsedRealtime = 3
	}

	[Flags]
	public enum PendingIntentFlags
	{
		UpdateCurrent = 0x08000000,
		CancelCurrent = 0x10000000,
		NoCreate = 0x20000000,
		OneShot = 0x40000000
	}

	public partial class PendingIntent : Java.Lang.Object
	{
		internal Context m_aContext;
		internal Intent m_aIntent;

		/// <summary>
		/// Ignores requestCode and flags and always makes a new PendingIntent. Android returns an
		/// existing matching one, and with NoCreate gives null when none exists.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
		{
			return new PendingIntent { m_aContext = context, m_aIntent = intent };
		}
	}

	public partial class AlarmManager : Java.Lang.Object
	{
		/// <summary>
		/// Passes triggerAtMillis on without its AlarmType. Android reads it as wall-clock time for
		/// the Rtc types and as time since boot for the ElapsedRealtime types.
		/// </summary>
		public virtual void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
		{
			Device.Current.SetAlarm(triggerAtMillis, operation);
		}

		public virtual void Cancel(PendingIntent operation)
		{
			Device.Current.CancelAlarm(operation);
		}
	}

	public partial class KeyguardManager : Java.Lang.Object
	{
		public KeyguardManager()
		{
		}
	}
}
