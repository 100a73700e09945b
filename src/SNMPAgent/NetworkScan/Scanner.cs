/*
 * Discovers SNMP devices across IPv4 address ranges and registers single devices by address. A
 * scan walks every address of each range with community public and SNMPv2c, stores each serial not
 * yet known, and records progress through DBScan. AddDevice reads one address with the given
 * settings, stores or updates the device and approves it so polling starts. Reading goes through
 * SNMPDevice.Read with the system parameters from SNMPConfigControl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using AppServerBase.HttpServer;
using AppServerBase.Logger;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.SNMP;
using SNMPAgent.Utils;

namespace SNMPAgent.NetworkScan
{
	/// <summary>
	/// Finds printers by SNMP: a device that reports a serial number is one.
	/// </summary>
	public static class Scanner
	{
		public static bool IsScanInProgress { get; private set; }

		public static void StartScan(List<ScanItem> items)
		{
			// Cleared in finally, so the flag drops even when a scan fails part way.
			IsScanInProgress = true;
			try
			{
				DBScan db = new DBScan();
				long scanId = db.WriteScan();
				foreach (ScanItem item in items)
				{
					long itemId = db.WriteScanItem(scanId, item);
					// Both ends are inclusive; a missing end scans one address, and an end below
					// the start scans none.
					ulong from = ToNumber(item.FromIP);
					ulong to = string.IsNullOrEmpty(item.ToIP) ? from : ToNumber(item.ToIP);
					for (ulong ip = from; ip <= to; ip++)
					{
						// Rebuilds dotted form from the low four bytes, e.g. 3232235786 gives
						// 192.168.1.10.
						Device device = ReadDevice(new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }).ToString(), "public", 2);
						if (device != null)
							StoreDevice(device, "public", false);
					}
					db.FinishScanItem(itemId);
				}
				db.FinishScan(scanId);
			}
			catch (Exception e)
			{
				// Any error ends the whole scan; the current range and the scan itself then keep
				// no finished time.
				ServerLog.LogError("Ошибка сканирования: " + e.Message);
			}
			finally
			{
				IsScanInProgress = false;
			}
		}

		public static void AddDevice(string ip, string connectionString, int protocol, string login, string password)
		{
			// SNMPv3 (protocol 3, login and password) is not supported by this client.
			if (protocol != 1 && protocol != 2)
				throw new ServerException(ClientMsg.GetErrorMsgJson("Протокол не поддерживается", "UNSUPPORTED_PROTOCOL"));

			string community = string.IsNullOrEmpty(connectionString) ? "public" : connectionString;
			Device device = ReadDevice(ip, community, protocol);
			if (device == null)
				throw new ServerException(ClientMsg.GetErrorMsgJson("Устройство не найдено", "DEVICE_NOT_FOUND"));

			// Unlike a scan, an already stored device gets its address, version and community
			// updated here.
			StoreDevice(device, community, true);
			DevicesModel.SetDeviceApproval(device.Serial, true);
		}

		private static ulong ToNumber(string ip)
		{
			return IPAddress.Parse(ip).GetAddressBytes().Aggregate(0UL, (number, b) => number << 8 | b);
		}

		/// <summary>
		/// The device's system parameters, or null when it reports no serial number.
		/// </summary>
		private static Device ReadDevice(string ip, string community, int version)
		{
			// Null when the parameter is not configured or none of its OIDs answers.
			string Read(string name)
			{
				ConfigParam configParam = SNMPConfigControl.GetConfigParam(name);
				return configParam == null ? null : SNMPDevice.Read(ip, community, version, configParam)?.Value;
			}

			string serial = Read("Serial");
			if (string.IsNullOrEmpty(serial))
				return null;
			string manufacturerFull = Read("ManufacturerFull") ?? "";
			// Manufacturer is the first configured brand key, other than default, found in the
			// full manufacturer string ignoring case; with no match it is default, which selects
			// the default parameter set.
			return new Device
			{
				Serial = serial,
				Model = Read("Model"),
				ManufacturerFull = manufacturerFull,
				Manufacturer = SNMPConfigControl.PrinterConf.Keys.FirstOrDefault(brand => brand != "default" &&
					manufacturerFull.Contains(brand, StringComparison.OrdinalIgnoreCase)) ?? "default",
				Location = Read("Location"),
				IP = ip,
				Group = "usual",
				Created = DBBase.Now(),
				ProtocolVersion = version
			};
		}

		/// <summary>
		/// A new serial is stored unapproved; a stored one is left alone unless update is set.
		/// </summary>
		private static void StoreDevice(Device device, string community, bool update)
		{
			using (DeviceEntityModel db = new DeviceEntityModel())
			{
				Device stored = db.Devices.Find(device.Serial);
				if (stored == null)
					db.Devices.Add(device);
				else if (update)
				{
					stored.IP = device.IP;
					stored.ProtocolVersion = device.ProtocolVersion;
				}
				else
					return;
				db.SaveChanges();
			}
			// During a scan an existing device returns before this line, so its stored community
			// stays as it was.
			new DBDevice().SetCommunity(device.Serial, community);
		}
	}
}
