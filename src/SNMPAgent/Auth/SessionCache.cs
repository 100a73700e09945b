/*
 * Keeps signed-in sessions keyed by their token in a thread-safe map shared by all requests.
 * Sign-in adds a session, sign-out removes it, and every protected call looks its token up,
 * failing with an INVALID_TOKEN error when the token is null or absent.
 */
using System.Collections.Concurrent;
using AppServerBase.HttpServer;

namespace SNMPAgent.Auth
{
    public class Session
    {
        public string Token { get; set; }
        public string Login { get; set; }
        public string UserAgent { get; set; }
        public string IP { get; set; }
        public string HostName { get; set; }
    }

    /// <summary>
    /// Sessions live in memory only, so a restart signs everybody out.
    /// </summary>
    public static class SessionCache
    {
        private static readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();

        public static void Add(Session session)
        {
            // Indexer assignment, so a session with a token already present replaces the stored
            // one instead of failing.
            sessions[session.Token] = session;
        }

        public static void Remove(string token)
        {
            sessions.TryRemove(token, out _);
        }

        public static Session GetValidSession(string token)
        {
            if (token != null && sessions.TryGetValue(token, out Session session))
                return session;
            throw new ServerException(ClientMsg.GetErrorMsgJson("Недействительный токен", "INVALID_TOKEN"));
        }
    }
}
