// Stand-in of the Android host: the device's activity stack, dialogs, resources, services, broadcasts, alarms and browser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.StandIn
{
	public partial class Device
	{
		private static readonly XNamespace s_nsAndroid = "http://schemas.android.com/apk/res/android";

		private Assembly m_aApp;
		private List<Activity> m_vStack = new List<Activity>();
		private List<Dialog> m_vDialogs = new List<Dialog>();
		private List<Tuple<Context, BroadcastReceiver, IntentFilter>> m_vReceivers = new List<Tuple<Context, BroadcastReceiver, IntentFilter>>();
		private List<Tuple<long, PendingIntent>> m_vAlarms = new List<Tuple<long, PendingIntent>>();
		private HashSet<string> m_vGranted = new HashSet<string>();
		private Dictionary<string, Dictionary<string, int>> m_vResIds = new Dictionary<string, Dictionary<string, int>>();
		private Dictionary<string, string> m_vStrings = new Dictionary<string, string>();
		private List<Tuple<string, string>> m_vSchemes = new List<Tuple<string, string>>();	// scheme, activity name
		private Timer m_aAlarmTimer;
		private CancellationTokenSource m_aCancel = new CancellationTokenSource();
		private HttpClient m_aHttp;

		internal Resources Resources { get; private set; }
		internal AssetManager Assets { get; private set; }
		internal Context AppContext { get; private set; }
		internal string PackageName { get; private set; }

		private void _InitHost()
		{
			Resources = new Resources(this);
			Assets = new AssetManager(this);
			AppContext = new Application();
			foreach (string sKind in new[] { "Id", "Layout", "String", "Drawable" })
				m_vResIds[sKind] = new Dictionary<string, int>();
			string sGranted = Path.Combine(HomeDir, "permissions.txt");
			if (File.Exists(sGranted))
				m_vGranted.UnionWith(File.ReadAllLines(sGranted));
			m_aHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
			m_aAlarmTimer = new Timer(_ => _FireAlarms(), null, 100, 100);
		}

		private void _StopHost()
		{
			m_aAlarmTimer.Dispose();
			m_aCancel.Cancel();
			m_aHttp.Dispose();
		}

		// Loads the app's resources and manifest, then starts its [Activity(MainLauncher = true)] activity.
		public void Launch(Assembly aApp)
		{
			m_aApp = aApp;
			Type tResource = aApp.GetType("Resource");
			foreach (string sKind in m_vResIds.Keys.ToArray())
			{
				Type tKind = (tResource == null) ? null : tResource.GetNestedType(sKind);
				if (tKind != null)
					foreach (FieldInfo aField in tKind.GetFields(BindingFlags.Public | BindingFlags.Static))
						if (aField.FieldType == typeof(int))
							m_vResIds[sKind][aField.Name] = (int)aField.GetValue(null);
			}
			using (Stream aStrings = OpenAppResource("Resources/values/Strings.xml"))
				if (aStrings != null)
					foreach (XElement e in XDocument.Load(aStrings).Root.Elements("string"))
						m_vStrings[(string)e.Attribute("name")] = _Unescape(e.Value);
			using (Stream aManifest = OpenAppResource("Properties/AndroidManifest.xml"))
				if (aManifest != null)
				{
					XElement eRoot = XDocument.Load(aManifest).Root;
					PackageName = (string)eRoot.Attribute("package");
					foreach (XElement eActivity in eRoot.Descendants("activity"))
						foreach (XElement eFilter in eActivity.Elements("intent-filter"))
							if (eFilter.Elements("action").Any(e => (string)e.Attribute(s_nsAndroid + "name") == Intent.ActionView))
								foreach (XElement eData in eFilter.Elements("data"))
									m_vSchemes.Add(Tuple.Create((string)eData.Attribute(s_nsAndroid + "scheme"), (string)eActivity.Attribute(s_nsAndroid + "name")));
				}
			Type tMain = aApp.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
				&& t.GetCustomAttribute<ActivityAttribute>() != null && t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
			if (tMain == null)
				throw new InvalidOperationException("the app has no MainLauncher activity");
			Intent aIntent = new Intent(AppContext, tMain) { Action = Intent.ActionMain };
			Post(() => _Launch(aIntent, tMain, null, -1));
			WaitIdle();
		}

		private static string _Unescape(string s)
		{
			s = s.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
				s = s.Substring(1, s.Length - 2);
			return s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\\\", "\\");
		}

		internal Stream OpenAppResource(string sName)
		{
			if (m_aApp == null)
				return null;
			string sFound = m_aApp.GetManifestResourceNames().FirstOrDefault(s => s == sName)
				?? m_aApp.GetManifestResourceNames().FirstOrDefault(s => string.Equals(s, sName, StringComparison.OrdinalIgnoreCase));
			return (sFound == null) ? null : m_aApp.GetManifestResourceStream(sFound);
		}

		//---------------------------------------------------------------------
		//	Resources and layouts
		//---------------------------------------------------------------------
		internal string GetResourceName(string sKind, int nId)
		{
			foreach (KeyValuePair<string, int> aPair in m_vResIds[sKind])
				if (aPair.Value == nId)
					return aPair.Key;
			return null;
		}

		internal string GetResourceString(int nId)
		{
			// These two give fixed English text, where Android gives the text in the device's
			// language.
			if (nId == Android.Resource.String.Cancel)
				return "Cancel";
			if (nId == Android.Resource.String.Ok)
				return "OK";
			string sName = GetResourceName("String", nId);
			string sValue;
			if (sName == null || !m_vStrings.TryGetValue(sName, out sValue))
				throw new Resources.NotFoundException("String resource ID #0x" + nId.ToString("x"));
			return sValue;
		}

		internal int GetIdentifier(string sName, string sType)
		{
			// The package before a colon is dropped, so every name is looked up in the app's own
			// resources, even one Android would seek in the framework package.
			int n = sName.IndexOf(':');
			if (n >= 0)
				sName = sName.Substring(n + 1);
			n = sName.IndexOf('/');
			if (n >= 0)
			{
				sType = sName.Substring(0, n);
				sName = sName.Substring(n + 1);
			}
			string sKind = m_vResIds.Keys.FirstOrDefault(s => string.Equals(s, sType, StringComparison.OrdinalIgnoreCase));
			int nId;
			return (sKind != null && m_vResIds[sKind].TryGetValue(sName, out nId)) ? nId : 0;
		}

		internal View Inflate(int nLayout, ViewGroup aRoot, bool fAttach, Context aContext)
		{
			string sName = GetResourceName("Layout", nLayout);
			Stream aStream = (sName == null) ? null : OpenAppResource("Resources/layout/" + sName + ".xml");
			if (aStream == null)
				throw new Resources.NotFoundException("Layout resource ID #0x" + nLayout.ToString("x"));
			XElement eRoot;
			using (aStream)
				eRoot = XDocument.Load(aStream).Root;
			// A merge layout is added to aRoot even when fAttach is false, where Android throws an
			// InflateException unless a root is given and attached.
			if (eRoot.Name.LocalName == "merge")
			{
				foreach (XElement eChild in eRoot.Elements())
					aRoot.AddView(_Build(eChild, aContext));
				return aRoot;
			}
			View aView = _Build(eRoot, aContext);
			if (aRoot != null && fAttach)
			{
				aRoot.AddView(aView);
				return aRoot;
			}
			return aView;
		}

		private View _Build(XElement e, Context aContext)
		{
			string sTag = e.Name.LocalName;
			// An unknown tag becomes a LinearLayout when it has children, else a plain View, where
			// Android fails the inflation; of the attributes only id, text, visibility, enabled
			// and include's layout are read.
			Type tView = (sTag.Contains(".") ? m_aApp.GetType(sTag) : null)
				?? new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }
					.Select(s => typeof(View).Assembly.GetType(s + sTag.Substring(sTag.LastIndexOf('.') + 1))).FirstOrDefault(t => t != null)
				?? (e.HasElements ? typeof(LinearLayout) : typeof(View));
			View aView = (View)Activator.CreateInstance(tView, aContext);
			string sId = (string)e.Attribute(s_nsAndroid + "id");
			int nId;
			if (sId != null && m_vResIds["Id"].TryGetValue(sId.Substring(sId.IndexOf('/') + 1), out nId))
				aView.Id = nId;
			string sText = (string)e.Attribute(s_nsAndroid + "text");
			if (sText != null && aView is TextView)
				((TextView)aView).Text = sText.StartsWith("@string/") ? GetResourceString(GetIdentifier(sText.Substring(1), "string")) : sText;
			string sVisibility = (string)e.Attribute(s_nsAndroid + "visibility");
			if (sVisibility == "gone")
				aView.Visibility = ViewStates.Gone;
			else if (sVisibility == "invisible")
				aView.Visibility = ViewStates.Invisible;
			if ((string)e.Attribute(s_nsAndroid + "enabled") == "false")
				aView.Enabled = false;
			ViewGroup aGroup = aView as ViewGroup;
			if (aGroup != null)
				foreach (XElement eChild in e.Elements())
					if (eChild.Name.LocalName == "include")
						Inflate(GetIdentifier(((string)eChild.Attribute("layout")).Substring(1), "layout"), aGroup, true, aContext);
					else
						aGroup.AddView(_Build(eChild, aContext));
			return aView;
		}

		//---------------------------------------------------------------------
		//	Activity stack
		//---------------------------------------------------------------------
		public Activity TopActivity
		{
			get
			{
				lock (m_aLock)
					return m_vStack.LastOrDefault(a => !a.m_fFinishing);
			}
		}

		private Activity[] _Stack()
		{
			lock (m_aLock)
				return m_vStack.ToArray();
		}

		// Context.StartActivity: an http(s) VIEW intent goes to the browser; any other intent without a class is
		// routed by the manifest's intent filters (ActivityNotFoundException when none matches); the start is posted.
		internal void StartActivity(Intent aIntent, Activity aCaller, int nRequestCode)
		{
			Type tTarget = aIntent.m_tComponent;
			if (tTarget == null)
			{
				string sScheme = (aIntent.Data == null || aIntent.Data.Scheme == null) ? "" : aIntent.Data.Scheme.ToLowerInvariant();
				if (aIntent.Action == Intent.ActionView && (sScheme == "http" || sScheme == "https"))
				{
					_Fetch(aIntent.DataString, null, m_aCancel.Token);
					return;
				}
				// Only the filter's scheme is matched; Android also checks its host, path and
				// categories.
				Tuple<string, string> aRoute = (aIntent.Action == Intent.ActionView) ? m_vSchemes.FirstOrDefault(t => t.Item1 == sScheme) : null;
				if (aRoute != null)
					tTarget = m_aApp.GetType(aRoute.Item2) ?? m_aApp.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
						&& (t.FullName.EndsWith(aRoute.Item2) || t.Name == aRoute.Item2.Substring(aRoute.Item2.LastIndexOf('.') + 1)));
				if (tTarget == null)
					throw new ActivityNotFoundException("No Activity found to handle " + aIntent);
			}
			Post(() => _Launch(aIntent, tTarget, aCaller, nRequestCode));
		}

		private void _Launch(Intent aIntent, Type tTarget, Activity aCaller, int nRequestCode)
		{
			ActivityAttribute aAttribute = tTarget.GetCustomAttribute<ActivityAttribute>();
			LaunchMode nMode = (aAttribute == null) ? LaunchMode.Multiple : aAttribute.LaunchMode;
			bool fClearTop = (aIntent.Flags & ActivityFlags.ClearTop) != 0;
			bool fSingleTop = (aIntent.Flags & ActivityFlags.SingleTop) != 0 || nMode == LaunchMode.SingleTop;
			Activity[] vStack = _Stack();
			Activity aExisting = vStack.LastOrDefault(a => a.GetType() == tTarget && !a.m_fFinishing);
			// SingleTask and SingleInstance only clear what lies above an existing instance; no
			// separate task is made, as Android does for SingleInstance.
			if (aExisting != null && (nMode == LaunchMode.SingleTask || nMode == LaunchMode.SingleInstance || fClearTop
				|| (fSingleTop && aExisting == TopActivity)))
			{
				foreach (Activity a in vStack.Skip(Array.IndexOf(vStack, aExisting) + 1))
					a.m_fFinishing = true;
				if (fClearTop && !fSingleTop && nMode == LaunchMode.Multiple)
				{
					aExisting.m_fFinishing = true;	// standard mode: the target itself is made anew
					aExisting = null;
				}
				else
				{
					Activity aTarget = aExisting;
					aTarget.m_vPending.Add(() => aTarget.DoNewIntent(aIntent));
				}
			}
			else
				aExisting = null;
			if (aExisting == null)
			{
				Activity aNew;
				try
				{
					aNew = (Activity)Activator.CreateInstance(tTarget);
				}
				catch (TargetInvocationException e)
				{
					throw e.InnerException;
				}
				aNew.Intent = aIntent;
				aNew.m_aCaller = aCaller;
				aNew.m_nRequestCode = nRequestCode;
				lock (m_aLock)
					m_vStack.Add(aNew);
			}
			Settle();
		}

		// Brings the lifecycle in line with the stack, in Android's order: pause the covered one, deliver the results
		// of finishing ones to their callers, (re)start and resume the top one (new intents and results just before
		// OnResume), then stop the covered and destroy the finished ones.
		internal void Settle()
		{
			if (m_fStop)
				return;
			Activity aTop = TopActivity;
			foreach (Activity a in _Stack())
				if (a.m_fResumed && a != aTop)
				{
					a.m_fResumed = false;
					a.DoPause();
				}
			foreach (Activity a in _Stack().Reverse())
				if (a.m_fFinishing && !a.m_fResultSent)
				{
					a.m_fResultSent = true;
					Activity aCaller = a.m_aCaller;
					if (aCaller != null && a.m_nRequestCode >= 0 && !aCaller.m_fFinishing)
					{
						int nRequest = a.m_nRequestCode;
						Result nResult = a.m_nResultCode;
						Intent aData = a.m_aResultData;
						aCaller.m_vPending.Add(() => aCaller.DoActivityResult(nRequest, nResult, aData));
					}
				}
			if (aTop != null)
			{
				if (!aTop.m_fCreated)
				{
					aTop.m_fCreated = true;
					aTop.DoCreate();
				}
				else if (!aTop.m_fStarted)
					aTop.DoRestart();
				if (!aTop.m_fStarted)
				{
					aTop.m_fStarted = true;
					aTop.DoStart();
				}
				if (aTop.m_vPending.Count > 0 && aTop.m_fResumed)
				{
					aTop.m_fResumed = false;
					aTop.DoPause();
				}
				while (aTop.m_vPending.Count > 0)
				{
					Action fnPending = aTop.m_vPending[0];
					aTop.m_vPending.RemoveAt(0);
					fnPending();
				}
				if (!aTop.m_fResumed)
				{
					aTop.m_fResumed = true;
					aTop.DoResume();
				}
			}
			foreach (Activity a in _Stack())
				if (a != aTop && a.m_fStarted)
				{
					a.m_fStarted = false;
					a.DoStop();
				}
			foreach (Activity a in _Stack().Reverse())
				if (a.m_fFinishing && !a.m_fDestroyed)
					_Destroy(a);
		}

		private void _Destroy(Activity a)
		{
			lock (m_aLock)
			{
				m_vStack.Remove(a);
				m_vDialogs.RemoveAll(d => d.m_aContext == a);
			}
			a.m_fDestroyed = true;
			if (a.m_fCreated)
				a.DoDestroy();
		}

		private void _FinishAll()
		{
			foreach (Activity a in _Stack().Reverse())
			{
				try
				{
					a.m_fFinishing = true;
					if (a.m_fResumed)
						a.DoPause();
					if (a.m_fStarted)
						a.DoStop();
					a.m_fResumed = a.m_fStarted = false;
					if (!a.m_fDestroyed)
						_Destroy(a);
				}
				catch (Exception e)
				{
					_Crash(e);
				}
			}
			lock (m_aLock)
				m_vDialogs.Clear();
		}

		//---------------------------------------------------------------------
		//	Dialogs
		//---------------------------------------------------------------------
		internal void ShowDialog(Dialog aDialog)
		{
			lock (m_aLock)
			{
				m_vDialogs.Remove(aDialog);
				m_vDialogs.Add(aDialog);
				aDialog.m_fShowing = true;
			}
		}

		internal void DismissDialog(Dialog aDialog)
		{
			lock (m_aLock)
			{
				m_vDialogs.Remove(aDialog);
				aDialog.m_fShowing = false;
			}
		}

		// The last shown dialog of the top activity (or of no activity).
		private Dialog _TopDialog()
		{
			Activity aTop = TopActivity;
			lock (m_aLock)
				return m_vDialogs.LastOrDefault(d => d.m_aContext == aTop || !(d.m_aContext is Activity));
		}

		//---------------------------------------------------------------------
		//	Services, permissions, broadcasts, alarms
		//---------------------------------------------------------------------
		internal Java.Lang.Object GetSystemService(string sName)
		{
			// Only these four services exist and any other name gives null, where Android knows
			// many more.
			switch (sName)
			{
				case Context.ConnectivityService: return new Android.Net.ConnectivityManager();
				case Context.AlarmService: return new AlarmManager();
				case Context.FingerprintService: return new Android.Hardware.Fingerprints.FingerprintManager();
				case Context.KeyguardService: return new KeyguardManager();
				default: return null;
			}
		}

		internal bool IsGranted(string sPermission)
		{
			lock (m_aLock)
				return m_vGranted.Contains(sPermission);
		}

		// The user grants every request; the answer comes later on the UI thread.
		internal void RequestPermissions(Activity aActivity, string[] vsPermissions, int nRequestCode)
		{
			// No permission dialog is shown, so the activity is not paused around the request as
			// on Android, and permissions the manifest does not declare are granted too.
			Post(() =>
			{
				lock (m_aLock)
				{
					m_vGranted.UnionWith(vsPermissions);
					File.WriteAllLines(Path.Combine(HomeDir, "permissions.txt"), m_vGranted);
				}
				if (!aActivity.m_fDestroyed)
					aActivity.DoPermissionsResult(nRequestCode, vsPermissions, vsPermissions.Select(s => Permission.Granted).ToArray());
			});
		}

		internal void RegisterReceiver(Context aContext, BroadcastReceiver aReceiver, IntentFilter aFilter)
		{
			lock (m_aLock)
				m_vReceivers.Add(Tuple.Create(aContext, aReceiver, aFilter));
		}

		internal void UnregisterReceiver(BroadcastReceiver aReceiver)
		{
			lock (m_aLock)
				if (m_vReceivers.RemoveAll(t => t.Item2 == aReceiver) == 0)
					throw new ArgumentException("Receiver not registered: " + aReceiver);
		}

		private void _Broadcast(string sAction)
		{
			Tuple<Context, BroadcastReceiver, IntentFilter>[] vReceivers;
			lock (m_aLock)
				vReceivers = m_vReceivers.Where(t => t.Item3.m_vActions.Contains(sAction)).ToArray();
			// Receivers are called at once within this call, where Android delivers a broadcast
			// later through the main thread's queue.
			foreach (Tuple<Context, BroadcastReceiver, IntentFilter> t in vReceivers)
				t.Item2.OnReceive(t.Item1, new Intent(sAction));
		}

		internal void SetAlarm(long lTriggerAtMillis, PendingIntent aOperation)
		{
			lock (m_aLock)
			{
				m_vAlarms.RemoveAll(t => t.Item2.m_aIntent.FilterEquals(aOperation.m_aIntent));
				m_vAlarms.Add(Tuple.Create(lTriggerAtMillis, aOperation));
			}
		}

		internal void CancelAlarm(PendingIntent aOperation)
		{
			lock (m_aLock)
				m_vAlarms.RemoveAll(t => t.Item2.m_aIntent.FilterEquals(aOperation.m_aIntent));
		}

		private bool _AlarmDue()
		{
			long lNow = Java.Lang.JavaSystem.CurrentTimeMillis();
			return m_vAlarms.Any(t => t.Item1 <= lNow);
		}

		private void _FireAlarms()
		{
			long lNow = Java.Lang.JavaSystem.CurrentTimeMillis();
			lock (m_aLock)
			{
				foreach (Tuple<long, PendingIntent> t in m_vAlarms.Where(t => t.Item1 <= lNow).ToArray())
				{
					m_vAlarms.Remove(t);
					// Every due alarm is started as an activity, whatever kind of PendingIntent it
					// holds; Android sends it as that PendingIntent was made.
					Post(() => StartActivity(t.Item2.m_aIntent, null, -1));
				}
			}
		}

		//---------------------------------------------------------------------
		//	Browser and WebView
		//---------------------------------------------------------------------
		internal void LoadInWebView(WebView aView, string sUrl, CancellationToken aToken)
		{
			// An about: page reports only its start, where Android's WebView also reports its
			// finish.
			if (sUrl.StartsWith("about:"))
				_PageStarted(aView, sUrl, aToken);
			else
				_Fetch(sUrl, aView, aToken);
		}

		private void _PageStarted(WebView aView, string sUrl, CancellationToken aToken)
		{
			Post(() =>
			{
				if (aToken.IsCancellationRequested)
					return;
				aView.Url = sUrl;
				if (aView.m_aClient != null)
					aView.m_aClient.OnPageStarted(aView, sUrl, null);
			});
		}

		// Fetches sUrl in the background, following http(s) redirects. For a WebView each page start is reported
		// (a redirect to another scheme too, which is not fetched); for the browser such a redirect becomes a VIEW
		// intent that brings the activity of its intent filter to the top.
		private void _Fetch(string sUrl, WebView aView, CancellationToken aToken)
		{
			lock (m_aLock)
				m_nBusy++;
			CancellationToken aAll = CancellationTokenSource.CreateLinkedTokenSource(aToken, m_aCancel.Token).Token;
			Task.Run(async () =>
			{
				try
				{
					string s = sUrl;
					if (aView != null)
						_PageStarted(aView, s, aAll);
					for (int nHops = 0; nHops < 20; nHops++)
					{
						if (!m_fNetworkOn)
							throw new HttpRequestException("net::ERR_INTERNET_DISCONNECTED");
						string sLocation = null;
						// Only the status and Location header are used; no page content is shown
						// in the view.
						using (HttpResponseMessage aResponse = await m_aHttp.GetAsync(s, aAll))
						{
							System.Net.Http.Headers.HeaderStringValues vValues;
							if ((int)aResponse.StatusCode / 100 == 3 && aResponse.Headers.NonValidated.TryGetValues("Location", out vValues))
								sLocation = vValues.FirstOrDefault();
						}
						if (sLocation == null)
						{
							if (aView != null)
								Post(() => { if (!aAll.IsCancellationRequested && aView.m_aClient != null) aView.m_aClient.OnPageFinished(aView, s); });
							return;
						}
						if (!System.Text.RegularExpressions.Regex.IsMatch(sLocation, "^[A-Za-z][A-Za-z0-9+.-]*:"))
							sLocation = new System.Uri(new System.Uri(s), sLocation).ToString();
						bool fWeb = sLocation.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || sLocation.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
						if (aView != null)
							_PageStarted(aView, sLocation, aAll);
						else if (!fWeb)
						{
							Intent aIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(sLocation));
							aIntent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
							StartActivity(aIntent, null, -1);
						}
						if (!fWeb)
							return;
						s = sLocation;
					}
				}
				catch (Exception e)
				{
					// A failed load is only logged; unlike Android's WebView, no error callback
					// reaches the client.
					if (!aAll.IsCancellationRequested)
						Android.Util.Log.Warn("Browser", sUrl + ": " + e.Message);
				}
				finally
				{
					lock (m_aLock)
						m_nBusy--;
				}
			});
		}
	}
}
