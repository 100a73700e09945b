/*
 * Exposes the network-scan operations as server methods, and each one checks the session token
 * before doing anything else. startScan validates the request, clears non-approved devices and
 * launches Scanner in a background task. Clients then poll getScanStatus until scanning is false,
 * and read the result through getScanResult. setDeviceApproval marks a found device by serial. The
 * history methods read or clear the scan records through a fresh DBScan each call.
 */
using AppServerBase.HttpServer;
using AppServerBase.Utils;
using Newtonsoft.Json.Linq;
using SNMPAgent.Auth;
using SNMPAgent.DeviceControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SNMPAgent.NetworkScan
{
	class Scan
	{
		[Column("id")]
		public int ID { get; set; }
		[Column("started")]
		public DateTime? Started { get; set; }
		[Column("finished")]
		public DateTime? Finished { get; set; }
		public List<ScanItem> Items { get; set; }
	}

	public class ScanItem
	{
		[Column("FromIP")]
		public string FromIP { get; set; }
		[Column("ToIP")]
		public string ToIP { get; set; }
		[Column("started")]
		public DateTime? Started { get; set; }
		[Column("finished")]
		public DateTime? Finished { get; set; }
	}

	[ServerModule("scan")]
	class ScanModule : HttpServerModule
	{
		[ServerMethod("startScan")]
		public JObject StartScan([JSONParam("token")] string token,
			[JSONArrayParam("ip_list")] JArray jIpList)
		{
			SessionCache.GetValidSession(token);

			// Only one scan may run at a time, so a second request is refused with
			// SCANNING_IN_PROGRESS.
			if (Scanner.IsScanInProgress)
				throw new ServerException(ClientMsg.GetErrorMsgJson("Сканирование устройств уже запущено", "SCANNING_IN_PROGRESS"));

			if (jIpList == null || jIpList.Children().Count() == 0)
				throw new ServerException(ClientMsg.GetErrorMsgJson("Список IP пуст", "INVALID_IP_ADDRESS"));

			// Each element of ip_list is mapped by property name onto a ScanItem, which gives a
			// FromIP and ToIP range per entry.
			List<ScanItem> ips = jIpList.ToObject<List<ScanItem>>();
			DevicesModel.ClearNonApprovedDevices();
			// The scan runs on the thread pool, so the OK reply returns before any device is
			// found.
			Task.Run(() => Scanner.StartScan(ips));
			return ClientMsg.GetOKMessage();
		}

		[ServerMethod("getScanStatus")]
		public JObject GetScanStatus([JSONParam("token")] string token)
		{
			SessionCache.GetValidSession(token);
			var reply = ClientMsg.GetOKMessage();
			reply.Add(new JProperty("scanning", Scanner.IsScanInProgress));
			return reply;
		}

		[ServerMethod("getScanResult")]
		public JObject GetScanResult([JSONParam("token")] string token)
		{
			SessionCache.GetValidSession(token);
			var result = DevicesModel.GetUnapprovedDevices();
			// The unapproved-device object itself becomes the reply, with SymbCode set to OK.
			result.Add(new JProperty("SymbCode", "OK"));
			return result;
		}

		[ServerMethod("setDeviceApproval")]
		public JObject ApproveDevice([JSONParam("token")] string token,
			[JSONParam("serial")] string serial,
			[JSONParam("approval")] bool approval)
		{
			SessionCache.GetValidSession(token);

			// A false result means the serial was not found, which leads to INVALID_SERIAL.
			if (DevicesModel.SetDeviceApproval(serial, approval))
				return ClientMsg.GetOKMessage();

			throw new ServerException(ClientMsg.GetErrorMsgJson("Серийный номер не найден", "INVALID_SERIAL"));
		}

		[ServerMethod("getScansHistory")]
		public JObject GetScanList([JSONParam("token")] string token)
		{
			SessionCache.GetValidSession(token);
			var reply = ClientMsg.GetOKMessage();
			DBScan scanDB = new DBScan();
			// If no list is returned, scanHistory is null and "scans" is sent as null.
			var scanHistory = scanDB.GetScanItemsList()?.GetJSONObjectArray<ScanItem>();
			reply.Add(new JProperty("scans", scanHistory));
			return reply;
		}

		[ServerMethod("clearScanHistory")]
		public JObject CleanScanList([JSONParam("token")] string token)
		{
			SessionCache.GetValidSession(token);

			DBScan scanDB = new DBScan();
			if (scanDB.CleanScanHistory())
				return ClientMsg.GetOKMessage();

			throw new ServerException(ClientMsg.GetErrorMsgJson("Ошибка при очистке истории сканирования", "CLEAR_SCAN_LIST_ERROR"));
		}
	}
}
