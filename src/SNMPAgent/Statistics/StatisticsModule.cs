/*
 * Serves method "global" of server module "statistics", taking a JSON "token" parameter and
 * returning ClientMsg's OK message.
 */
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;

namespace SNMPAgent.Statistics
{
    [ServerModule("statistics")]
    internal class StatisticsModule : HttpServerModule
    {
        [ServerMethod("global")]
        public JObject GetGlobalStatistics([JSONParam("token")] string token)
        {
            return ClientMsg.GetOKMessage();
        }
    }
}
