/*
 * Exposes HTTP handlers under the "config" module for reading and changing the global server
 * settings and the device parameter list. Each handler first calls SessionCache.GetValidSession
 * with the caller's token, then works on the shared ServerConfig.ConfData or on SNMPConfigControl,
 * and answers with a message from ClientMsg.GetOKMessage.
 */
using System.Collections.Generic;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;

namespace SNMPAgent.Configuration
{
    [ServerModule("config")]
    public class ConfigModule : HttpServerModule
    {
        /// <summary>
        /// Returns the three editable settings plus SystemGroups as "SystemConfigs", which
        /// setGlobal never changes.
        /// </summary>
        [ServerMethod("getGlobal")]
        public JObject GetGlobalSettings([JSONParam("token")] string token)
        {
            // Поверка авторизации
            var session = SessionCache.GetValidSession(token);

            var msg = ClientMsg.GetOKMessage();

            msg.Add("AppServerDomain", ServerConfig.ConfData.AppServerDomain);
            msg.Add("WebAppPort", ServerConfig.ConfData.WebAppPort);
            msg.Add("UploadHours", ServerConfig.ConfData.UploadHours);
            msg.Add(new JProperty("SystemConfigs", ServerConfig.ConfData.SystemGroups));

            return msg;
        }

        [ServerMethod("setGlobal")]
        public JObject SetGlobalSettings([JSONParam("token")] string token,
            [JSONParam("AppServerDomain")] string AppServerDomain,
            [JSONParam("WebAppPort")] int WebAppPort,
            [JSONParam("UploadHours")] float UploadHours)
        {
            // Поверка авторизации
            var session = SessionCache.GetValidSession(token);

            // The new values go into the shared in-memory config before WriteMainConf, so the
            // written file holds them; no range check is made on the port or hours.
            ServerConfig.ConfData.AppServerDomain = AppServerDomain;
            ServerConfig.ConfData.WebAppPort = WebAppPort;
            ServerConfig.ConfData.UploadHours = UploadHours;

            ServerConfig.WriteMainConf();

            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("getDevice")]
        public JObject GetDeviceSettings([JSONParam("token")] string token)
        {
            // Поверка авторизации
            var session = SessionCache.GetValidSession(token);

            var msg = ClientMsg.GetOKMessage();

            // Only the non-system parameters of the "default" configuration are sent, as a JSON
            // array under "params".
            var nonSystemParams = SNMPConfigControl.GetNonSystemParamList("default");

            msg.Add("params", JArray.FromObject(nonSystemParams));

            return msg;
        }

        [ServerMethod("setDevice")]
        public JObject SetDeviceSettings([JSONParam("token")] string token,
            [NotRequired][JSONArrayParam("params")] JArray jParams)
        {
            // Поверка авторизации
            var session = SessionCache.GetValidSession(token);

            // Because params is marked NotRequired, a missing array reaches this check and raises
            // an exception instead of reaching SetParams.
            if (jParams == null)
            {
                throw new System.Exception("Отсутсвуют параметры");
            }

            SNMPConfigControl.SetParams(jParams.ToObject<List<ConfigParam>>());

            return ClientMsg.GetOKMessage();
        }
    }
}
