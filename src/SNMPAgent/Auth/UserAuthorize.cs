/*
 * Signs users in and out and changes the single stored password hash, issuing random session
 * tokens that it keeps in SessionCache. Authorize and ChangePassword both check the supplied hash
 * against the configured one and ignore the login. ChangePassword also requires a live token and
 * then persists the new hash to the main config.
 */
using System;
using System.Security.Cryptography;
using AppServerBase.HttpServer;
using AppServerBase.Logger;
using Newtonsoft.Json.Linq;

namespace SNMPAgent.Auth
{
    /// <summary>
    /// One account: any login with the password whose hash is stored in the main config.
    /// </summary>
    public class UserAuthorize
    {
        private static bool IsPassHash(string passHash)
        {
            // Case-insensitive, so the same hex hash in upper or lower case matches.
            return string.Equals(passHash, ServerConfig.ConfData.PassHash, StringComparison.OrdinalIgnoreCase);
        }

        public Session Authorize(string login, string passhash, string userAgent, string ip, string hostName, string address)
        {
            if (!IsPassHash(passhash))
                throw new ServerException(ClientMsg.GetErrorMsgJson("Неверный логин или пароль", "INVALID_LOGIN"));

            // The token is 32 random bytes written as 64 lowercase hex characters.
            Session session = new Session
            {
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
                Login = login,
                UserAgent = userAgent,
                IP = ip,
                HostName = hostName
            };
            SessionCache.Add(session);
            ServerLog.LogInfo("Вход: " + login + ", " + address + " (" + hostName + "), " + userAgent);
            return session;
        }

        public void DeAuthorize(string token)
        {
            SessionCache.Remove(token);
        }

        public JObject ChangePassword(string token, string oldPassHash, string newPassHash)
        {
            // Throws for a missing or unknown token; the returned session itself is not needed.
            SessionCache.GetValidSession(token);
            if (!IsPassHash(oldPassHash))
                throw new ServerException(ClientMsg.GetErrorMsgJson("Неверный пароль", "INVALID_PASSWORD"));
            if (string.IsNullOrEmpty(newPassHash))
                throw new Exception("Новый пароль не указан");

            // Updated in memory first so later sign-ins check against it, then written to the
            // config file.
            ServerConfig.ConfData.PassHash = newPassHash;
            ServerConfig.WriteMainConf();
            return ClientMsg.GetOKMessage();
        }
    }
}
