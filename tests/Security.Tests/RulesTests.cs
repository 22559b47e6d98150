using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Galvira;
using Galvira.Crypto;
using Galvira.SubFileSystem;
using Galvira.Util;
using Quatetec.Helper;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The rules the jobs rest on, below the screens: the sync state, the keychain file names the
	/// merge reads, JSON, the simple crypt, the wallet file's checks, the OAuth url and query, and
	/// the stored tokens.
	/// </summary>
	public class RulesTests
	{
		private const string GUID = "7f97dc40-bc7f-489a-8e31-a5a30b375562";

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Only a difference beyond 17 s counts; within it a local save newer than the cloud copy still
		/// needs a push (RemoteOutdated), a time taken from the cloud listing does not.
		/// </summary>
		[Theory]
		[InlineData(18, true, WalletSyncState.LocalOutdated)]
		[InlineData(16, true, WalletSyncState.SynchronizedNeedsPush)]
		[InlineData(-18, false, WalletSyncState.RemoteOutdated)]
		[InlineData(-5, true, WalletSyncState.RemoteOutdated)]
		[InlineData(-5, false, WalletSyncState.SynchronizedNeedsPush)]
		public void SyncStateFollowsTheToleranceAndTheLocalSave(int nCloudAhead, bool fLocalSave, WalletSyncState nExpected)
		{
			using (TestApp aApp = new TestApp().Launch())
			{
				string sFile = Path.Combine(aApp.DocumentsDir, "Home.wlt");
				File.WriteAllText(sFile, "");
				DateTime dtLocal = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
				WalletSyncState nState = WalletSyncState.LocalOnly;
				aApp.Device.Invoke(() =>
				{
					// A time the listed cloud file has came from a pull; any other is a local save.
					CloudFile aListed = new CloudFile { FileName = "Home.wlt", Modified = fLocalSave ? DateTime.MinValue : dtLocal };
					Main.WalletManager.ModifiedTimes.CloudFiles = new Dictionary<string, CloudFile> { { "Home.wlt", aListed } };
					WalletInfo aInfo = new WalletInfo(Main.WalletManager, sFile);
					aInfo.ModifiedTime = dtLocal;
					aInfo.CloudFile = new CloudFile { FileName = "Home.wlt", Modified = dtLocal.AddSeconds(nCloudAhead) };
					nState = aInfo.SyncState;
				});
				Assert.Equal(nExpected, nState);
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// What the merge takes as an entry (guid .spe), an attachment (guid .bin) and a container (ten
		/// digit time .entries, 0 for the old format) of keychain "Keys", and what it leaves alone.
		/// </summary>
		[Theory]
		[InlineData("Keys_" + GUID + ".spe", GUID, "", null)]
		[InlineData("Keys_" + GUID + ".bin", "", GUID, null)]
		[InlineData("Keys_webserver.spe", "", "", null)]
		[InlineData("Keys_2_" + GUID + ".spe", "", "", null)]
		[InlineData("Other_" + GUID + ".bin", "", "", null)]
		[InlineData("Keys_" + GUID + "x.bin", "", "", null)]
		[InlineData("Keys_1566132394.entries", "", "", 1566132394L)]
		[InlineData("Keys_old_1566132394.entries", "", "", 0L)]
		[InlineData("Keys_156613239.entries", "", "", null)]
		[InlineData("Keys_15661323x4.entries", "", "", null)]
		[InlineData("Other_1566132394.entries", "", "", null)]
		[InlineData("Keys.spm", "", "", null)]
		public void KeychainFileNamesAreReadAsTheMergeNeedsThem(string sFileName, string sEntryGuid, string sAttachmentGuid, long? nTimestamp)
		{
			Assert.Equal(sEntryGuid, WalletManager.GetEntryGuidFromFilename(sFileName, "Keys"));
			Assert.Equal(sAttachmentGuid, WalletManager.GetAttachmentGuidFromFilename(sFileName, "Keys"));
			Assert.Equal(sAttachmentGuid != "", WalletManager.IsKeychainAttachmentFile(sFileName, "Keys"));
			Assert.Equal(nTimestamp, KeychainContainerFile.GetTimestampFromFilename(sFileName, "Keys"));
		}

		/// <summary>
		/// The container name written for a time reads back as that time (also a small, padded one);
		/// seconds stamps (the container and MagentaCLOUD's mtime) go both ways in UTC.
		/// </summary>
		[Fact]
		public void ContainerNamesAndSecondStampsRoundTrip()
		{
			DateTime dtTime = new DateTime(2019, 8, 18, 12, 46, 34, 123, DateTimeKind.Utc);
			long nSeconds = TimeHelper.GetTimestamp(dtTime, false);
			Assert.Equal(1566132394L, nSeconds);
			Assert.Equal(dtTime.AddMilliseconds(-123), TimeHelper.GetDateTime(nSeconds, false));
			Assert.Equal(nSeconds, KeychainContainerFile.GetTimestampFromFilename(KeychainContainerFile.GetFileName("Keys", nSeconds), "Keys"));
			Assert.Equal(42L, KeychainContainerFile.GetTimestampFromFilename(KeychainContainerFile.GetFileName("Keys", 42), "Keys"));
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Nested objects and arrays, escapes, numbers read as text (MagentaCLOUD's mtime) and the text
		/// written back reads the same.
		/// </summary>
		[Fact]
		public void JsonReadsNestedValuesEscapesAndNumbersAndWritesThemBack()
		{
			string sName = "a\"b\\c\n\t\u00e9\u0001";
			string sJson = " { \"members\" : [ { \"name\": \"a\\\"b\\\\c\\n\\t\\u00e9\\u0001\", \"mtime\": 1566132394, \"size\": 2.5e1 } ], \"ok\": true, \"none\": null, \"empty\": [] }";
			JsonValue aRoot = JsonValue.Parse(sJson);
			JsonValue aFile = aRoot["members"].ValueAsArray[0];
			Assert.Equal(sName, aFile["name"].ValueAsString);
			Assert.Equal("1566132394", aFile["mtime"].ValueAsString);
			Assert.Equal(25.0, aFile["size"].ValueAsNumber);
			Assert.Equal("true", aRoot["ok"].ValueAsString);
			Assert.Equal(JsonType.Null, aRoot["none"].Type);
			Assert.Empty(aRoot["empty"].ValueAsArray);

			string sText = aRoot.ToString();
			JsonValue aBack = JsonValue.Parse(sText);
			Assert.Equal(sText, aBack.ToString());
			Assert.Equal(sName, aBack["members"].ValueAsArray[0]["name"].ValueAsString);
		}

		/// <summary>A date in a container header reads back with its ticks and kind.</summary>
		[Theory]
		[InlineData(DateTimeKind.Utc)]
		[InlineData(DateTimeKind.Local)]
		[InlineData(DateTimeKind.Unspecified)]
		public void JsonDateKeepsTicksAndKind(DateTimeKind nKind)
		{
			DateTime dtTime = new DateTime(637000000001234567, nKind);
			JsonValue aHeader = new JsonValue(JsonType.Array, new[] { new JsonValue(dtTime) });
			DateTime dtRead = JsonValue.Parse(aHeader.ToString()).ValueAsArray[0].ValueAsDateTime;
			Assert.Equal(dtTime.Ticks, dtRead.Ticks);
			Assert.Equal(nKind, dtRead.Kind);
		}

		[Theory]
		[InlineData("")]
		[InlineData("{\"a\":1,}")]
		[InlineData("[1 2]")]
		[InlineData("{\"a\" 1}")]
		[InlineData("{a:1}")]
		[InlineData("\"open")]
		[InlineData("[tru]")]
		[InlineData("[-]")]
		[InlineData("{} x")]
		[InlineData("\"\\u12\"")]
		public void JsonRefusesMalformedText(string sJson)
		{
			Assert.Throws<FormatException>(() => JsonValue.Parse(sJson));
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>Stored tokens open with their own key only.</summary>
		[Fact]
		public void SimpleCryptOpensOnlyWithItsOwnKey()
		{
			CrySimpleCrypt aGoogle = new CrySimpleCrypt(), aOther = new CrySimpleCrypt();
			aGoogle.SetPassword("WalletManager_Google_Tokens");
			aOther.SetPassword("WalletManager_Magenta_Tokens");
			string sCipher = aGoogle.Encrypt("access&refresh");
			Assert.Equal("access&refresh", aGoogle.Decrypt(sCipher));
			string sOther = null;
			try
			{
				sOther = aOther.Decrypt(sCipher);
			}
			catch (CryptographicException)
			{
			}
			Assert.NotEqual("access&refresh", sOther);
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// A wallet file is never overwritten by Create; no password, a file that is no wallet (e.g. a
		/// foreign file pulled from the cloud), a wrong password and a changed byte are each refused with
		/// their result, and the file still opens with its password.
		/// </summary>
		[Fact]
		public void WalletFileRefusesWhatItCannotTrust()
		{
			string sDir = Path.Combine(Path.GetTempPath(), "rules-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			try
			{
				string sFile = Path.Combine(sDir, "Home.wlt"), sOther = Path.Combine(sDir, "Other.wlt");
				SubFile aFile = new SubFile(sFile);
				Assert.Equal(SubFileResult.OK, aFile.Create("secret"));
				aFile.Content = "money";
				aFile.Save();
				Assert.Equal(SubFileResult.ErrorArgument, new SubFile(sFile).Create("other"));
				Assert.Equal(SubFileResult.ErrorArgument, new SubFile(sFile).Open(""));
				Assert.Equal(SubFileResult.ErrorWrongPassword, new SubFile(sFile).Open("wrong"));
				File.WriteAllText(sOther, "x");
				Assert.Equal(SubFileResult.ErrorFileFormat, new SubFile(sOther).Open("secret"));
				byte[] vData = File.ReadAllBytes(sFile);
				vData[4 + 16 + 16] ^= 1;		// the first byte of the cipher text
				File.WriteAllBytes(sOther, vData);
				SubFile aTampered = new SubFile(sOther);
				Assert.Equal(SubFileResult.ErrorWrongPassword, aTampered.Open("secret"));
				Assert.Null(aTampered.Content);

				aFile = new SubFile(sFile);
				Assert.Equal(SubFileResult.NoError, aFile.Open("secret"));
				Assert.Equal("money", aFile.Content);
			}
			finally
			{
				Directory.Delete(sDir, true);
			}
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// The authorization url goes to the service itself, or with WalletManager_CloudServer set to
		/// SERVER/HOST/PATH?QUERY, the query unchanged.
		/// </summary>
		[Theory]
		[InlineData("", "https://accounts.google.com/o/oauth2/auth?")]
		[InlineData("http://127.0.0.1:9/", "http://127.0.0.1:9/accounts.google.com/o/oauth2/auth?")]
		public void AuthorizationUrlGoesToTheCloudServerWhenOneIsSet(string sServer, string sStart)
		{
			using (TestApp aApp = new TestApp())
			{
				aApp.WriteSettings("{\"WalletManager_CloudServer\": \"" + sServer + "\"}");
				aApp.Launch();
				string sUrl = null, sRedirect = null;
				aApp.Device.Invoke(() =>
				{
					OAuth2CloudService aCloud = (OAuth2CloudService)CloudFactory.Create("Google");
					sUrl = aCloud.BuildAuthorizationUrl();
					sRedirect = aCloud.RedirectUrl;
				});
				Assert.StartsWith(sStart, sUrl);
				Assert.Equal(sRedirect, WebHelper.ParseQueryStringDictionary(sUrl)["redirect_uri"]);
			}
		}

		/// <summary>
		/// Values with reserved characters (a code, a state) go through the query and back unchanged;
		/// the unreserved ones stay as they are.
		/// </summary>
		[Fact]
		public void QueryCarriesReservedCharactersBothWays()
		{
			Dictionary<string, string> vParams = new Dictionary<string, string> { { "code", "4/0A b&c=d+\u00e9%?#" }, { "state", "" }, { "scope", "-._~" } };
			string sQuery = WebHelper.GetQueryString(vParams);
			Assert.Equal(2, sQuery.Split('&').Length - 1);
			Assert.EndsWith("scope=-._~", sQuery);
			Assert.Equal(vParams, WebHelper.ParseQueryStringDictionary("https://host/cb?" + sQuery));
			Assert.Equal("4/0A b&c=d+\u00e9%?#", UrlQueryParam.PercentDecode(UrlQueryParam.PercentEncode("4/0A b&c=d+\u00e9%?#")));
		}

		//------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Stored tokens that do not decrypt (a damaged settings file) leave the created service signed
		/// out; those stored under the service's key sign it in.
		/// </summary>
		[Theory]
		[InlineData("not base64!", CloudState.NONE)]
		[InlineData("AAAA", CloudState.NONE)]
		[InlineData(null, CloudState.Authorized)]
		public void StoredTokensAreRestoredOnlyWhenTheyDecrypt(string sStored, CloudState nExpected)
		{
			CrySimpleCrypt aCrypt = new CrySimpleCrypt();
			aCrypt.SetPassword("WalletManager_Google_Tokens");
			using (TestApp aApp = new TestApp())
			{
				aApp.WriteSettings("{\"WalletManager_Google_Tokens\": \"" + (sStored ?? aCrypt.Encrypt("access&refresh")) + "\"}");
				aApp.Launch();
				CloudState nState = CloudState.Authorizing;
				aApp.Device.Invoke(() => nState = ((OAuth2CloudService)CloudFactory.Create("Google")).State);
				Assert.Equal(nExpected, nState);
			}
		}
	}
}
