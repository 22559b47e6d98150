/*
 * Saves, reads and deletes one password per user in the Xamarin.Auth account store of the given
 * Activity. All three operations use the same service name, built from the app's product ID and
 * the user name, so changing UserName switches which stored entry they touch.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Hardware.Fingerprints;
using Android.OS;
using Android.Security.Keystore;
using Android.Widget;
using Javax.Crypto;

using Java.Security;

using Galvira.AppBase;

using Quatetec.BotWallet;
using Quatetec.BW6;

namespace Quatetec
{
	class QuatetecPasswordStore
	{
		Activity m_context;
		string m_userName;

		internal Activity Context
		{
			set { m_context = value;  }
		}

		internal string UserName
		{
			set { m_userName = value; }
		}

		internal QuatetecPasswordStore(string userName, Activity context)
		{
			m_userName = userName;
			m_context = context;
		}

		string GetAccountName()
		{
			// Product ID P1 and user name user1 give the service name P1:user1.
			return App.Singleton.Manifest.AppProductID + ":" + m_userName;
		}

		public void SaveCredentials(string password)
		{
			// A blank user name or password means nothing is saved, and no error is raised.
			if (!string.IsNullOrWhiteSpace(m_userName) &&
				!string.IsNullOrWhiteSpace(password))
			{
				var item = new Xamarin.Auth.Account { Username = m_userName };
				item.Properties.Add("Password", password);

				Xamarin.Auth.AccountStore.Create(m_context).Save(item, GetAccountName());
			}
		}

		public string GetCredentials()
		{
			var existingItems = Xamarin.Auth.AccountStore.Create(m_context).FindAccountsForService(GetAccountName());

			var item = First(existingItems);

			// Reads the Password property of the first account found for this service, or returns
			// null when First yields no item.
			return item == null ? null : item.Properties["Password"];
		}

		public void DeleteCredentials()
		{
			var existingItems = Xamarin.Auth.AccountStore.Create(m_context).FindAccountsForService(GetAccountName());

			var item = First(existingItems);

			if (item != null)
			{
				// Only the first account found for the service is deleted.
				Xamarin.Auth.AccountStore.Create(m_context).Delete(item, GetAccountName());
			}
		}

		static T First<T>(System.Collections.Generic.IEnumerable<T> items)
		{
			using (var enumerator = items.GetEnumerator())
			{
				enumerator.MoveNext();
				return enumerator.Current;
			}
		}
	}
}
