/*
 * Handles login, logout and password change requests: each method checks its required JSON
 * parameters, then hands the work to a new UserAuthorize instance. Login answers with the OK
 * message plus the session token.
 */
using System;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;

namespace SNMPAgent.Auth
{
    [ServerModule("auth")]
    class AuthorizeModule : HttpServerModule
    {
        [ServerMethod("auth")]
        public JObject Auth([JSONParam("login")]string login, [JSONParam("passhash")] string passhash)
        {
            // Client details from the request are passed to Authorize along with the credentials;
            // ip and address both hold UserHostAddress.
            string ip = Context.Request.UserHostAddress;
            string UA = Context.Request.UserAgent;
            string hostname = Context.Request.UserHostName;
            string address = Context.Request.UserHostAddress;

            // A null or empty login or hash throws before any authorization is attempted.
            if (string.IsNullOrEmpty(login)) throw new Exception("Логин не указан!");
            if (string.IsNullOrEmpty(passhash)) throw new Exception("Пароль не указан");

            UserAuthorize authorize = new UserAuthorize();
            Session session = authorize.Authorize(login, passhash,UA,ip,hostname,address);


            JObject contentJson = ClientMsg.GetOKMessage();

            // The reply is the standard OK message with the session's Token added under "token".
            contentJson.Add("token", session.Token);

            return contentJson;
        }

        [ServerMethod("logout")]
        public JObject Unregister([JSONParam("token")] string token)
        {
            if (string.IsNullOrEmpty(token)) throw new Exception("Токен не указан!");

            UserAuthorize authorize = new UserAuthorize();
            authorize.DeAuthorize(token);

            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("changePassword")]
        public JObject ChangePassword([JSONParam("token")] string token,[JSONParam("oldPassHash")] string oldPassHash, [JSONParam("newPassHash")] string newPassHash)
        {
            // Only the token is checked here; both hashes are passed through as given, and the
            // JObject built by UserAuthorize.ChangePassword is returned unchanged.
            if (string.IsNullOrEmpty(token)) throw new Exception("Токен не указан!");

            UserAuthorize authorize = new UserAuthorize();

            return authorize.ChangePassword(token, oldPassHash, newPassHash);
        }
        /// <summary>
        /// The license check passes unconditionally for this module.
        /// </summary>
        protected override bool CheckLicense()
        {
            return true;
        }
    }
}
