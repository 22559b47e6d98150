// Stand-in of Xamarin.Auth (Account, AccountStore): the accounts live in one JSON file in the device's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Xamarin.Auth
{
	public partial class Account
	{
		public virtual string Username { get; set; }
		public virtual Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
	}

	//-------------------------------------------------------------------------
	//	AccountStore: DataDir/AccountStore.json, a list of (ServiceId, Account)
	//-------------------------------------------------------------------------
	public abstract partial class AccountStore
	{
		/// <summary>
		/// The context is ignored in this stub, and accounts are written to a plain JSON file,
		/// while Xamarin.Auth on Android keeps them in an encrypted key store file.
		/// </summary>
		public static AccountStore Create(Android.Content.Context aContext)
		{
			return new FileAccountStore();
		}

		public abstract void Save(Account aAccount, string sServiceId);
		public abstract IEnumerable<Account> FindAccountsForService(string sServiceId);
		public abstract void Delete(Account aAccount, string sServiceId);
	}

	internal class FileAccountStore : AccountStore
	{
		public class Entry
		{
			public string ServiceId { get; set; }
			public Account Account { get; set; }
		}

		static readonly object s_aLock = new object();

		static string _FileName()
		{
			return Path.Combine(Android.StandIn.Device.Current.DataDir, "AccountStore.json");
		}

		static List<Entry> _Load()
		{
			string sFile = _FileName();
			return File.Exists(sFile) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(sFile)) : new List<Entry>();
		}

		static void _Change(Action<List<Entry>> fnChange)
		{
			lock (s_aLock)
			{
				List<Entry> vEntries = _Load();
				fnChange(vEntries);
				Directory.CreateDirectory(Path.GetDirectoryName(_FileName()));
				File.WriteAllText(_FileName(), JsonSerializer.Serialize(vEntries));
			}
		}

		public override void Save(Account aAccount, string sServiceId)
		{
			_Change(vEntries =>
			{
				vEntries.RemoveAll(e => e.ServiceId == sServiceId && e.Account.Username == aAccount.Username);
				vEntries.Add(new Entry { ServiceId = sServiceId, Account = aAccount });
			});
		}

		public override IEnumerable<Account> FindAccountsForService(string sServiceId)
		{
			AccountList vAccounts = new AccountList();
			lock (s_aLock)
				vAccounts.AddRange(_Load().Where(e => e.ServiceId == sServiceId).Select(e => e.Account).OrderBy(a => a.Username, StringComparer.Ordinal));
			return vAccounts;
		}

		// As on Xamarin (Mono), the enumerator's Current is null after the end, also for an empty
		// list (.NET's List<T> gives an empty list a throwing array enumerator).
		class AccountList : List<Account>, IEnumerable<Account>
		{
			IEnumerator<Account> IEnumerable<Account>.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		public override void Delete(Account aAccount, string sServiceId)
		{
			_Change(vEntries => vEntries.RemoveAll(e => e.ServiceId == sServiceId && e.Account.Username == aAccount.Username));
		}
	}
}
