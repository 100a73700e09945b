/*
 * Exposes device operations as methods of the HTTP module "device". Every method first checks the
 * caller's token with SessionCache.GetValidSession and then hands the work to DevicesModel,
 * Scanner, DBGeneral or a short-lived DeviceEntityModel context. Successful replies are JObjects
 * built on ClientMsg's OK message, or carry a SymbCode of "OK". Known failures are raised as
 * ServerException with a readable message and a symbolic code.
 */
using AppServerBase.HttpServer;
using AppServerBase.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;
using SNMPAgent.NetworkScan;
using SNMPAgent.Settings;
using SNMPAgent.Utils;
using System.Data;
using System.Data.SQLite;
using System.Linq;


namespace SNMPAgent.DeviceControl
{
    /// <summary>
    /// Состояние моделей устройств 
    /// </summary>
    [ServerModule("device")]
    public class DeviceModule : HttpServerModule
    {
        /// <summary>
        /// Получение текущего состояния устройств
        /// </summary>
        [ServerMethod("deviceList")]
        public JObject GetDeviceList([JSONParam("token")]string token)
        {
            // The returned session is discarded. The call comes before any data access so that the
            // token check always runs first.
            SessionCache.GetValidSession(token);
            JObject result;

            result = DevicesModel.GetDevices();
            // JObject.Add throws if GetDevices has already put a SymbCode property in the result,
            // because property names in a JObject must be unique.
            result.Add(new JProperty("SymbCode", "OK"));
            return result;
        }
        /// <summary>
        /// Выгрузка данных с устройств
        /// </summary>
        /// <remarks>
        /// Запрос выполняется синхронно, поэтому выгружать значения в нескольких потоках запрещено
        /// </remarks>
        [ServerMethod("uploadDeviceInfo")]
        public JObject UploadDeviceInfo([JSONParam("token")]string token)
        {
            SessionCache.GetValidSession(token);
            DevicesModel.UploadData();
            return ClientMsg.GetOKMessage();
        }
        /// <summary>
        /// Выгрузка истории выгрузок с устройств
        /// </summary>
        [ServerMethod("getDeviceUploadHistory")]
        public JObject UploadDeviceHistory([JSONParam("token")]string token)
        {
            SessionCache.GetValidSession(token);
            DBGeneral dBGeneral = new DBGeneral();
            JObject result = ClientMsg.GetOKMessage();
            DataTableEx uploadHistory = dBGeneral.GetUploadHistory();
            // A null table signals that reading the history failed. It is turned into an error
            // with code UPLOAD_HISTORY_ERROR instead of an empty list.
            if (uploadHistory == null)
            {
                throw new ServerException(ClientMsg.GetErrorMsgJson("Не удалось получить историю выгрузок", "UPLOAD_HISTORY_ERROR"));
            }
            // Each table row becomes one JSON object shaped by the UploadHistory type.
            JArray history_items = uploadHistory.GetJSONObjectArray<UploadHistory>();
            result.Add(new JProperty("history_items", history_items));
            return result;
        }
        /// <summary>
        /// Возвращает расширенные данные по устройствам
        /// </summary>
        /// <remarks>Данные возвращаются в json формате</remarks>
        /// <param name="token">Токен авторизации сотрудника</param>
        [ServerMethod("getDeviceInfo")]
        public JObject GetDeviceInfo([JSONParam("token")]string token)
        {
            SessionCache.GetValidSession(token);
            return DevicesModel.GetUploadJson();
        }

        [ServerMethod("getReplacementList")]
        public JObject GetDeviceReplacements([JSONParam("token")]string token,[JSONParam("serial")]string serial)
        {
            SessionCache.GetValidSession(token);
            JObject result = ClientMsg.GetOKMessage();
            using (DeviceEntityModel deviceEntityModel = new DeviceEntityModel())
            {
                // ToList runs the query before the using block disposes the context. A serial with
                // no replacements gives an empty array, not an error.
                var re = deviceEntityModel.Replacements.Where(vl => vl.Serial == serial).ToList();
                // JArray.FromObject follows Replacement's opt-in JSON settings, so each item
                // carries only name, date and slot.
                result.Add(new JProperty("replacements", JArray.FromObject(re)));
            }

            return result;
        }

        [ServerMethod("addDevice")]
        public JObject AddDevice([JSONParam("token")]string token, [JSONParam("protocol")]int protocol, [JSONParam("ip")]string ip, [JSONParam("login")]string login, [JSONParam("password")]string password, [JSONParam("connection_string")]string connectionString)
        {
            SessionCache.GetValidSession(token);
            // The login, password and connection string are passed to Scanner unchanged. OK is
            // returned as soon as the call returns.
            Scanner.AddDevice(ip, connectionString, protocol, login, password);
            return ClientMsg.GetOKMessage();
        }

        [ServerMethod("editDevice")]
        public JObject EditDevice([JSONParam("token")]string token, [JSONParam("serial")]string serial, [NotRequired][JSONParam("location")]string location, [NotRequired][JSONParam("group")]string group)
        {
            SessionCache.GetValidSession(token);
            // Location and group are optional and may arrive as null. A false result from
            // EditDevice becomes the generic "ERROR" code.
            if (!DevicesModel.EditDevice(serial, location, group))
            {
                throw new ServerException(ClientMsg.GetErrorMsgJson("Не получилось отредактировать устройство.", "ERROR"));
            }
            return ClientMsg.GetOKMessage();
        }
    }
}
