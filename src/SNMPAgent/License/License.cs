/*
 * Exposes licence actions as HTTP server methods and checks licence keys tied to this machine.
 * Each request method first passes its token to SessionCache, then calls the static License class.
 * License builds the machine's temporary key, checks a key's date and signature through Sign, and
 * keeps the accepted key in ServerConfig. CheckLicense reads that stored key back on each call.
 */
using AppServerBase.HttpServer;
using AppServerBase.Utils;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;
using SNMPAgent.DeviceControl;
using System;
using System.Globalization;


namespace SNMPAgent.License
{
    [ServerModule("license")]
    class LicenseModule : HttpServerModule
    {
        /// <summary>
        /// Получение ключа устройства
        /// </summary>
        [ServerMethod("getTempKey")]
        public JObject GetTempKey([JSONParam("token")] string token)
        {
            // The returned session is unused; the call is made only for its check of the token.
            SessionCache.GetValidSession(token);

            string key = License.GetTempKey();
             
            JObject result = new JObject(
                    new JProperty("SymbCode", "OK"),
                    new JProperty("validationKey", key)
                );
           
            return result;
        }

        [ServerMethod("getLicenseKey")]
        public JObject GetLicenseKey([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            String key;
            DateTime expiration_date;
            // The key is returned even when it fails validation. For a stored "" the length test
            // fails, so expiration stays DateTime.MinValue and is sent as "01.01.0001".
            key = License.GetLicenseKey(out expiration_date);

            JObject result = new JObject(
                    new JProperty("SymbCode", "OK"),
                    new JProperty("Key", key),
                    new JProperty("org", ""),
                    new JProperty("address", ""),
                    new JProperty("ExpirationDate", expiration_date.ToString("dd.MM.yyyy"))
            );

            return result;
        }
        [ServerMethod("activate")]
        public JObject Activate([JSONParam("token")] string token, [JSONParam("key")]string key)
        {
            SessionCache.GetValidSession(token);
            // A null or empty key gets a plain Exception here, while a non-empty invalid key gets
            // the INVALID_KEY error below.
            if (String.IsNullOrEmpty(key))
            {
                throw new Exception("Неверный ключ");
            }

            if(!License.SetKey(key))
            {
                throw new ServerException(ClientMsg.GetErrorMsgJson("Invalid license key", "INVALID_KEY"));
            }
            // Runs only after the key has been stored and the config written.
            DevicesModel.InitData();
            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("deactivate")]
        public JObject Deactivate([JSONParam("token")] string token)
        {
            SessionCache.GetValidSession(token);
            License.ClearKey();
            return ClientMsg.GetOKMessage();
        }

        /// <summary>
        /// Overrides the base check so it always passes for this module.
        /// </summary>
        protected override bool CheckLicense()
        {
            return true;
        }
    }

    static class Sign
    {
        public static  bool ValidateSign(String data, String sign)
        {
            // Ordinal string comparison, so the sign's hex casing must match exactly.
            return GetSign(data) == sign;
        }

        public static String GetSign(String data)
        {
            // Nested SHA-256 hashes of the data, with a fixed salt in the middle.
            return HashMethods.SHA256Hash(HashMethods.SHA256Hash(data) + "SIGN_SALT_PLACEHOLDER" + HashMethods.SHA256Hash(data + HashMethods.SHA256Hash(data)));
        }
    }

    /// <summary>
    /// A licence key is "dd.MM.yyyy-sign", where sign is Sign.GetSign of this machine's temporary
    /// key followed by the date; it holds until that date.
    /// </summary>
    static class License
    {
        public static string GetTempKey()
        {
            return HashMethods.SHA256Hash(Environment.MachineName);
        }

        private static bool IsValid(string key, out DateTime expiration)
        {
            expiration = DateTime.MinValue;
            // For "31.12.2030-ab", key[10] is '-', the first ten characters parse as the date, and
            // the sign is "ab". A length of at least 12 means the sign has at least one character.
            if (key == null || key.Length < 12 || key[10] != '-' ||
                !DateTime.TryParseExact(key.Substring(0, 10), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiration))
                return false;
            // The comparison with DateTime.Today makes the key valid through the whole of its
            // expiry day.
            return expiration >= DateTime.Today && Sign.ValidateSign(GetTempKey() + key.Substring(0, 10), key.Substring(11));
        }

        public static bool SetKey(string key)
        {
            // Invalid keys never overwrite the stored key.
            if (!IsValid(key, out _))
                return false;
            ServerConfig.ConfData.LicenseKey = key;
            ServerConfig.WriteMainConf();
            return true;
        }

        public static string GetLicenseKey(out DateTime expiration)
        {
            string key = ServerConfig.ConfData.LicenseKey ?? "";
            IsValid(key, out expiration);
            return key;
        }

        public static void ClearKey()
        {
            ServerConfig.ConfData.LicenseKey = "";
            ServerConfig.WriteMainConf();
        }

        public static bool CheckLicense()
        {
            return IsValid(ServerConfig.ConfData.LicenseKey, out _);
        }
    }
}
