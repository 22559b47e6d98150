// Stand-in of the Android host: the device (UI thread and queue, console commands, the printed screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	public partial class Device : IDisposable
	{
		public const string Usage = "commands: tap ID | type ID TEXT | item ID N | hold ID N | choose N | "
			+ "button positive|negative|neutral | back | screen off|on | network on|off | finger good|bad | wait MS | quit";

		private static Device s_aCurrent;
		private readonly object m_aLock = new object();
		private readonly Queue<Action> m_vQueue = new Queue<Action>();
		private Thread m_aThread;
		private UiContext m_aContext;
		private bool m_fRunning, m_fStop, m_fDisposed;
		private int m_nBusy;
		private volatile bool m_fNetworkOn = true;

		public Device(string sHomeDir, bool fExternalStorageMounted = true)
		{
			HomeDir = Path.GetFullPath(sHomeDir);
			DataDir = Path.Combine(HomeDir, "data", "files");
			ExternalDir = Path.Combine(HomeDir, "sdcard");
			ExternalStorageMounted = fExternalStorageMounted;
			Directory.CreateDirectory(HomeDir);
			s_aCurrent = this;
			_InitHost();
			m_aContext = new UiContext(this);
			m_aThread = new Thread(_Loop) { IsBackground = true, Name = "main" };
			m_aThread.Start();
		}

		public static Device Current { get { return s_aCurrent; } }
		public string HomeDir { get; private set; }
		public string DataDir { get; private set; }
		public string ExternalDir { get; private set; }
		internal bool ExternalStorageMounted { get; private set; }
		public bool NetworkOn { get { return m_fNetworkOn; } set { m_fNetworkOn = value; } }
		public event Action<bool> FingerTouched;

		//---------------------------------------------------------------------
		//	UI thread
		//---------------------------------------------------------------------
		private sealed class UiContext : SynchronizationContext
		{
			private Device m_aDevice;

			public UiContext(Device aDevice)
			{
				m_aDevice = aDevice;
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				m_aDevice.Post(() => d(state));
			}

			public override void Send(SendOrPostCallback d, object state)
			{
				m_aDevice.Invoke(() => d(state));
			}

			public override SynchronizationContext CreateCopy()
			{
				return this;
			}
		}

		private void _Loop()
		{
			while (true)
			{
				Action fnAction;
				lock (m_aLock)
				{
					while (m_vQueue.Count == 0 && !m_fStop)
						Monitor.Wait(m_aLock);
					if (m_fStop)
						return;
					fnAction = m_vQueue.Dequeue();
					m_fRunning = true;
				}
				SynchronizationContext.SetSynchronizationContext(m_aContext);
				try
				{
					fnAction();
				}
				catch (Exception e)
				{
					_Crash(e);
				}
				lock (m_aLock)
					m_fRunning = false;
			}
		}

		// An exception that escapes to the looper: Android would kill the app; the stand-in reports it and goes on.
		private void _Crash(Exception e)
		{
			Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION: main " + e);
			Console.Error.WriteLine("FATAL EXCEPTION on the UI thread: " + e);
		}

		internal bool OnUiThread { get { return Thread.CurrentThread == m_aThread; } }

		public void Post(Action fnAction)
		{
			lock (m_aLock)
			{
				if (m_fStop)
					return;
				m_vQueue.Enqueue(fnAction);
				Monitor.PulseAll(m_aLock);
			}
		}

		public void Invoke(Action fnAction)
		{
			if (OnUiThread || m_fStop)
			{
				fnAction();
				return;
			}
			Exception aError = null;
			using (ManualResetEventSlim aDone = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { fnAction(); }
					catch (Exception e) { aError = e; }
					finally { aDone.Set(); }
				});
				while (!aDone.Wait(100))
					if (m_fStop)
						throw new ObjectDisposedException("Device");
			}
			if (aError != null)
				ExceptionDispatchInfo.Capture(aError).Throw();
		}

		internal void RunOnUiThread(Action fnAction)
		{
			if (OnUiThread)
				fnAction();
			else
				Post(fnAction);
		}

		// Idle: the queue is empty, nothing runs on the UI thread, no browser load is in flight, no alarm is due;
		// it must hold for a few checks in a row, so that work handed between threads is seen.
		public void WaitIdle()
		{
			if (OnUiThread)
				return;
			DateTime dtEnd = DateTime.UtcNow.AddSeconds(60);
			int nQuiet = 0;
			while (nQuiet < 3 && DateTime.UtcNow < dtEnd)
			{
				Thread.Sleep(10);
				lock (m_aLock)
					nQuiet = (m_fStop || (m_vQueue.Count == 0 && !m_fRunning && m_nBusy == 0 && !_AlarmDue())) ? nQuiet + 1 : 0;
			}
		}

		public bool WaitFor(Func<string, bool> fnScreen, int nTimeoutMs = 15000)
		{
			DateTime dtEnd = DateTime.UtcNow.AddMilliseconds(nTimeoutMs);
			while (true)
			{
				if (fnScreen(Screen()))
					return true;
				if (DateTime.UtcNow >= dtEnd)
					return false;
				Thread.Sleep(50);
			}
		}

		public void Dispose()
		{
			if (m_fDisposed)
				return;
			m_fDisposed = true;
			try
			{
				Invoke(_FinishAll);
			}
			catch (Exception e)
			{
				_Crash(e);
			}
			lock (m_aLock)
			{
				m_fStop = true;
				Monitor.PulseAll(m_aLock);
			}
			_StopHost();
			if (!OnUiThread)
				m_aThread.Join(5000);
			if (s_aCurrent == this)
				s_aCurrent = null;
		}

		//---------------------------------------------------------------------
		//	Commands
		//---------------------------------------------------------------------
		public string Run(string sCommand)
		{
			string[] vsArg = sCommand.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string sVerb = (vsArg.Length > 0) ? vsArg[0] : "";
			string sArg1 = (vsArg.Length > 1) ? vsArg[1] : null;
			string sArg2 = (vsArg.Length > 2) ? vsArg[2] : null;
			switch (sVerb + (vsArg.Length > 1 && (sVerb == "screen" || sVerb == "network" || sVerb == "finger") ? " " + sArg1 : ""))
			{
				case "tap":
					Invoke(() =>
					{
						View aView = _FindView(sArg1);
						if (aView.Enabled)
							aView.PerformClick();
					});
					break;
				case "type":
					Invoke(() =>
					{
						TextView aText = _FindView(sArg1) as TextView;
						if (aText == null)
							throw new ArgumentException(sArg1 + " is no text view");
						// The text is set in one step, not typed key by key through an input
						// method as on Android.
						aText.Text = sArg2 ?? "";
					});
					break;
				case "item":
				case "hold":
					Invoke(() =>
					{
						ListView aList = _FindView(sArg1) as ListView;
						int nPosition;
						if (aList == null || !int.TryParse(sArg2, out nPosition) || nPosition < 0 || nPosition >= aList.ItemCount)
							throw new ArgumentException("no list item " + sArg2 + " in " + sArg1);
						if (sVerb == "item")
							aList.PerformItemClick(nPosition);
						else
							aList.PerformItemLongClick(nPosition);
					});
					break;
				case "choose":
				case "button":
					Invoke(() =>
					{
						AlertDialog aDialog = _TopDialog() as AlertDialog;
						if (aDialog == null)
							throw new ArgumentException("no dialog is open");
						int nWhich;
						if (sVerb == "button")
							nWhich = Array.IndexOf(new[] { "positive", "negative", "neutral" }, sArg1) * -1 - 1;
						else if (!int.TryParse(sArg1, out nWhich) || nWhich < 0)
							throw new ArgumentException(Usage);
						if (sVerb == "button" && nWhich == 0)
							throw new ArgumentException(Usage);
						aDialog.Click(nWhich);
					});
					break;
				case "back":
					Invoke(_Back);
					break;
				case "screen off":
					// Only receivers hear this; unlike Android, the top activity is not paused and
					// stopped when the screen goes off.
					Invoke(() => _Broadcast(Intent.ActionScreenOff));
					break;
				case "screen on":
					Invoke(() => _Broadcast(Intent.ActionScreenOn));
					break;
				case "network on":
				case "network off":
					// Only the flag changes; unlike Android, no connectivity broadcast reaches
					// receivers.
					NetworkOn = (sArg1 == "on");
					break;
				case "finger good":
				case "finger bad":
					Invoke(() => { if (FingerTouched != null) FingerTouched(sArg1 == "good"); });
					break;
				case "wait":
					int nMs;
					if (!int.TryParse(sArg1, out nMs))
						throw new ArgumentException(Usage);
					Thread.Sleep(nMs);
					break;
				default:
					throw new ArgumentException(Usage);
			}
			WaitIdle();
			return Screen();
		}

		private void _Back()
		{
			Dialog aDialog = _TopDialog();
			if (aDialog != null)
			{
				// A showing dialog takes the key; only a cancelable one closes.
				if (aDialog.m_fCancelable)
					aDialog.Cancel();
				return;
			}
			Activity aTop = TopActivity;
			if (aTop != null)
				aTop.OnBackPressed();
		}

		// The first visible view with this id name in the top activity, in tree order.
		private View _FindView(string sIdName)
		{
			int nId;
			if (sIdName == null || !m_vResIds["Id"].TryGetValue(sIdName, out nId))
				throw new ArgumentException("unknown view id " + sIdName);
			Activity aTop = TopActivity;
			View aFound = null;
			if (aTop != null)
				_Walk(aTop.m_aContent, aView => { if (aFound == null && aView.Id == nId) aFound = aView; });
			if (aFound == null)
				throw new ArgumentException("no visible view " + sIdName);
			return aFound;
		}

		private static void _Walk(View aView, Action<View> fnVisit)
		{
			if (aView.Visibility != ViewStates.Visible)
				return;
			fnVisit(aView);
			ViewGroup aGroup = aView as ViewGroup;
			if (aGroup != null)
				foreach (View aChild in aGroup.m_vChildren.ToArray())
					_Walk(aChild, fnVisit);
		}

		//---------------------------------------------------------------------
		//	Screen
		//---------------------------------------------------------------------
		public string Screen()
		{
			string sScreen = null;
			Invoke(() => sScreen = _Screen());
			return sScreen;
		}

		private string _Screen()
		{
			Activity aTop = TopActivity;
			if (aTop == null)
				return "(no activity)\n";
			StringBuilder sb = new StringBuilder("[" + aTop.GetType().Name + "]\n");
			_Walk(aTop.m_aContent, aView =>
			{
				string sId = GetResourceName("Id", aView.Id);
				string sText = aView.ScreenText;
				if (sId == null && sText == null)
					return;
				sb.Append((sId ?? "-") + " " + aView.GetType().Name);
				if (sText != null)
					sb.Append(" " + sText);
				if (!aView.Enabled)
					sb.Append(" (disabled)");
				sb.Append("\n");
				ListView aList = aView as ListView;
				if (aList != null)
					for (int i = 0; i < aList.ItemCount; i++)
						sb.Append("  " + i + ". " + aList.ItemText(i) + "\n");
			});
			Dialog aDialog = _TopDialog();
			if (aDialog != null)
				aDialog.AppendScreen(sb);
			return sb.ToString();
		}
	}
}
