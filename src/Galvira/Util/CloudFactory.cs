/*
 * Turns a cloud service name into a driver instance, reading that driver's client credentials from
 * the app manifest. The manifest entry under "WalletManager_" plus the name is decrypted and split
 * on '&' into client ID, secret and optional auth URL. AppSupportsDropbox only checks whether the
 * "WalletManager_Dropbox" entry exists. GetAvailableCloudNames lists the names that Create's
 * switch accepts.
 */
using Galvira.AppBase;
using Galvira.Crypto;
using System;

namespace Galvira.Util {
    /// <summary>Static grund class for generating of cloud servicess</summary>
    public static class CloudFactory {
        /// <summary>No available cloud service</summary>
        public const string SERVICENAME_NONE = "NONE";
        /// <summary>Is App login for Drobox</summary>
        public static bool AppSupportsDropbox() {

            return App.Singleton.Manifest.AppParameters.ContainsKey("WalletManager_Dropbox");
        }

        /// <summary>Get a list of all Service names that are available</summary>
        public static string[] GetAvailableCloudNames() {
            // Each name here matches one case in Create's switch, so adding a service means
            // changing both.
            string[] availableServices = {
                 "Dropbox2",
                 CloudGoogle.SERVICENAME,
                 "Microsoft",
                 "Magenta"

            };
            return availableServices;
        }

        /// <summary>
        /// Creates a instance of a cloud service driver based on the requested service name.
        /// </summary>
        public static ICloudService Create(string strServiceName)
        {
            // These empty defaults remain when the entry is missing or reading it fails; Create
            // then returns null for every service except Dropbox2.
            string clientId     = "";
            string clientSecret = "";
            string authUrl      = "";
            ICloudService newCloud = null;
            try {
                AppManifest manifest = App.Singleton.Manifest;

                string sManifestEntryKey = "WalletManager_" + strServiceName;
                if (manifest.AppParameters.ContainsKey(sManifestEntryKey)) // client IDs and Secrets are stored in the manifest
                {
                    string sEncryptedBase64 = manifest.AppParameters[sManifestEntryKey];
                    
                    CrySimpleCrypt crypto = new CrySimpleCrypt();
                    // The password is the manifest key itself, for example "WalletManager_Google"
                    // for the Google entry.
                    crypto.SetPassword(sManifestEntryKey);
                    sEncryptedBase64 = crypto.Decrypt(sEncryptedBase64);

                    // format is "<ClientId>&<ClientSecret>&<optional AuthUrl>"
                    string[] sCredentials = sEncryptedBase64.Split('&');
                    // Missing parts leave the later values empty, so "id&secret" gives an empty
                    // authUrl.
                    if (sCredentials != null)
                    {
                        if (sCredentials.Length > 0)
                            clientId = sCredentials[0];
                        if (sCredentials.Length > 1)
                            clientSecret = sCredentials[1];
                        if (sCredentials.Length > 2)
                            authUrl = sCredentials[2];
                    }
                }

            } catch (Exception exception) {
                // The error is only logged, so the switch below still runs with whatever values
                // were read before the failure.
                App.Singleton.Logging.Message(exception.Message, true, false);
            }

            // A name that matches no case returns null.
            switch (strServiceName) {
                case "Dropbox2":
                    // Dropbox2 is created even when clientId is empty.
                    newCloud = new CloudDropbox2(clientId, clientSecret);
                    break;
                case CloudGoogle.SERVICENAME:
                    if (clientId != "")
                        newCloud = new CloudGoogle(clientId, clientSecret);
                    break;
                case "Microsoft":
                    if (clientId != "")
                        newCloud = new CloudMicrosoft(clientId, clientSecret);
                    break;
                case "Magenta":
                    if (clientId != "")
                        newCloud = new CloudMagenta(clientId, authUrl, clientSecret);
                    break;
            }

            return newCloud;
        }
    }
}
