/*
 * Lists the wallets of StartActivity's WalletManager and routes taps to StartActivity. A tap pulls
 * or opens a wallet depending on its sync state, and a long press offers a menu of rename,
 * password change, delete and upload. The view subscribes to the manager's list-change and
 * completion events when it is made and unsubscribes when it goes. m_aListView is null after that,
 * so a refill posted or started by a delete later is skipped. m_vWallets is copied with each
 * adapter fill, so a click's position indexes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Galvira.BotUtil;

namespace Galvira
{
	//---------------------------------------------------------------------
	/// <summary>
	/// The wallet list with the new wallet, cloud and about buttons.
	/// </summary>
	public class StartActivityListFragment : BotFragment
	{
		private StartActivity		m_aStartActivity;
		private WalletManager		m_aWalletManager;
		private ListView			m_aListView;
		/// <summary>
		/// Replaced together with the adapter in _FillList; a click's Position is only valid
		/// against the copy that filled the current adapter.
		/// </summary>
		private List<WalletInfo>	m_vWallets;

		public StartActivityListFragment(StartActivity aStartActivity)
		{
			m_aStartActivity = aStartActivity;
		}

		//---------------------------------------------------------------------
		public override View OnCreateView(LayoutInflater aInflater, ViewGroup aContainer, Bundle aBundle)
		{
			View aView = aInflater.Inflate(Resource.Layout.startactivity_list, aContainer, false);
			m_aListView = aView.FindViewById<ListView>(Resource.Id.startactivity_walletlist);
			m_aListView.ItemClick += ListView_ItemClick;
			m_aListView.ItemLongClick += ListView_ItemLongClick;
			// The buttons forward straight to StartActivity; this fragment never changes the
			// screen's state itself.
			aView.FindViewById<Button>(Resource.Id.startactivity_newwallet).Click += (x, y) => { m_aStartActivity.NewWallet(); };
			aView.FindViewById<Button>(Resource.Id.startactivity_cloud).Click += (x, y) => { m_aStartActivity.ShowCloudMenu(); };
			aView.FindViewById<Button>(Resource.Id.startactivity_about).Click += (x, y) => { m_aStartActivity.ShowAbout(); };

			// Kept, because StartActivity drops its manager in OnDestroy, before this view goes.
			m_aWalletManager = m_aStartActivity.WalletManager;
			// Both must be removed in OnDestroyView, because the manager outlives the view and
			// would otherwise keep calling into a fragment without a list.
			m_aWalletManager.WalletListChanged += WalletManager_WalletListChanged;
			m_aWalletManager.AsyncCompleted += WalletManager_AsyncCompleted;
			_FillList();
			return aView;
		}

		public override void OnDestroyView()
		{
			m_aWalletManager.WalletListChanged -= WalletManager_WalletListChanged;
			m_aWalletManager.AsyncCompleted -= WalletManager_AsyncCompleted;
			// A null list view tells the posted refill and _Delete that there is no list to fill
			// any more.
			m_aListView = null;
			base.OnDestroyView();
		}

		//---------------------------------------------------------------------
		private void WalletManager_WalletListChanged(object aSender, EventArgs aEventArgs)
		{
			// RefreshWalletList raises the event before it sorts the list, so the list is read
			// after the handler has returned.
			SynchronizationContext.Current.Post(x => { if (m_aListView != null) _FillList(); }, null);
		}

		private void WalletManager_AsyncCompleted(object aSender, System.ComponentModel.AsyncCompletedEventArgs aEventArgs)
		{
			// CloudRefresh shows the spinner while the cloud's file list is searched.
			m_aStartActivity.ShowProgressSpinner(false);
		}

		private void _FillList()
		{
			// Copies the manager's enumeration now, so later changes to it cannot shift click
			// positions before the next fill.
			m_vWallets = new List<WalletInfo>(m_aWalletManager);
			List<string> vsItems = new List<string>();
			foreach (WalletInfo aInfo in m_vWallets)
				vsItems.Add(aInfo.WalletName + " (" + aInfo.SyncState + ")");
			m_aListView.Adapter = new ArrayAdapter<string>(m_aStartActivity, Android.Resource.Layout.SimpleListItem1, vsItems);
		}

		//---------------------------------------------------------------------
		private void ListView_ItemClick(object aSender, AdapterView.ItemClickEventArgs aArgs)
		{
			WalletInfo aInfo = m_vWallets[aArgs.Position];
			WalletSyncState nSyncState = aInfo.SyncState;
			// A wallet with a newer cloud copy is pulled like one only in the cloud, and the next click
			// opens it; a keychain merges with the cloud when it is opened.
			if (nSyncState == WalletSyncState.RemoteOnly
				|| (nSyncState == WalletSyncState.LocalOutdated && !(aInfo is Quatetec.KeychainInfo)))
				m_aStartActivity.CloudPullWallet(aInfo);
			else
				m_aStartActivity.Select(aInfo);
		}

		private void ListView_ItemLongClick(object aSender, AdapterView.ItemLongClickEventArgs aArgs)
		{
			WalletInfo aInfo = m_vWallets[aArgs.Position];
			WalletSyncState nSyncState = aInfo.SyncState;
			BotMenu aMenu = new BotMenu(m_aStartActivity);
			aMenu.MenuTitle = aInfo.WalletName;
			// The resource ids are collected first, so that a clicked index maps back to its
			// action whichever items were left out.
			List<int> vnItems = new List<int>();
			// Keychains are neither renamed nor have their password changed here.
			if (!(aInfo is Quatetec.KeychainInfo))
			{
				vnItems.Add(Resource.String.startactivity_menu_rename);
				vnItems.Add(Resource.String.startactivity_menu_changepassword);
			}
			vnItems.Add(Resource.String.startactivity_menu_delete);
			// Upload appears only with cloud authorization and only in the LocalOnly or
			// RemoteOutdated state.
			if (m_aWalletManager.CloudAuthorized
				&& (nSyncState == WalletSyncState.LocalOnly || nSyncState == WalletSyncState.RemoteOutdated))
				vnItems.Add(Resource.String.startactivity_menu_upload);
			foreach (int nResID in vnItems)
				_AddMenuItem(aMenu, nResID);

			aMenu.Choose(delegate(object aMenuSender, DialogClickEventArgs aClick)
			{
				// Which is the item's position. For example, for a keychain with upload offered,
				// vnItems is [delete, upload], so Which 1 means upload.
				switch (vnItems[aClick.Which])
				{
					case Resource.String.startactivity_menu_rename:
						m_aStartActivity.ShowRename(aInfo);
						break;
					case Resource.String.startactivity_menu_changepassword:
						m_aStartActivity.StartChangePassword(aInfo);
						break;
					case Resource.String.startactivity_menu_delete:
						_ConfirmDelete(aInfo);
						break;
					case Resource.String.startactivity_menu_upload:
						m_aStartActivity.CloudPushWallet(aInfo);
						break;
				}
			});
		}

		/// <summary>
		/// Only the text is set; the choice is told apart by its position, not by the item.
		/// </summary>
		private void _AddMenuItem(BotMenu aMenu, int nResID)
		{
			BotMenuItem aItem = new BotMenuItem();
			aItem.Text = m_aStartActivity.GetString(nResID);
			aMenu.AddItem(aItem);
		}

		//---------------------------------------------------------------------
		/// <summary>
		/// Asks before deleting; where the cloud copy can be deleted too, the user picks whether.
		/// </summary>
		private void _ConfirmDelete(WalletInfo aInfo)
		{
			AlertDialog.Builder aBuilder = new AlertDialog.Builder(m_aStartActivity);
			aBuilder.SetTitle(aInfo.WalletName);
			// There are two delete buttons only when the manager allows deleting the cloud copy;
			// otherwise the single button deletes locally.
			if (m_aWalletManager.CanDeleteWalletFromCloud(aInfo))
			{
				aBuilder.SetMessage(Resource.String.startactivity_delete_cloudquestion);
				aBuilder.SetPositiveButton(Resource.String.startactivity_delete_everywhere, (x, y) => { _Delete(aInfo, true); });
				aBuilder.SetNeutralButton(Resource.String.startactivity_delete_local, (x, y) => { _Delete(aInfo, false); });
			}
			else
			{
				aBuilder.SetMessage(Resource.String.startactivity_delete_question);
				aBuilder.SetPositiveButton(Resource.String.startactivity_menu_delete, (x, y) => { _Delete(aInfo, false); });
			}
			// A null handler lets Cancel just close the dialog; the cast picks the overload.
			aBuilder.SetNegativeButton(Android.Resource.String.Cancel, (EventHandler<DialogClickEventArgs>)null);
			aBuilder.Show();
		}

		private void _Delete(WalletInfo aInfo, bool fAlsoFromCloud)
		{
			m_aWalletManager.DeleteWallet(aInfo, fAlsoFromCloud);
			// The list is refilled here directly rather than relying on WalletListChanged, unless
			// the view is gone.
			if (m_aListView != null)
				_FillList();
		}
	}
}
