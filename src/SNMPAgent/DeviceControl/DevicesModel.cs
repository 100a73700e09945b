/*
 * Keeps the in-memory map of running SNMPDevice pollers in step with the Devices table. InitData
 * rebuilds the map from approved rows; approval changes, edits and group-setting changes save the
 * database first and then stop, start or reschedule the matching pollers. The map is read and
 * changed only under a lock on the map itself, and StartDevice relies on its callers holding it.
 * The class also builds JSON device lists and runs the upload, which polls all devices and posts
 * the extended list to the central server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using AppServerBase.HttpServer;
using Newtonsoft.Json.Linq;
using SNMPAgent.Settings;
using SNMPAgent.SNMP;

namespace SNMPAgent.DeviceControl
{
    /// <summary>
    /// The live list of polled devices: every approved device.
    /// </summary>
    public static class DevicesModel
    {
        /// <summary>
        /// Keyed by serial; holds only approved devices that have a running poller.
        /// </summary>
        private static readonly Dictionary<string, SNMPDevice> devices = new Dictionary<string, SNMPDevice>();
        /// <summary>
        /// Separate from the map lock, which the upload holds only while copying, so a slow upload
        /// does not block approval or edit calls.
        /// </summary>
        private static readonly object uploadLock = new object();

        public static void InitData()
        {
            lock (devices)
            {
                // Existing pollers are stopped first so their timers do not keep firing after a
                // reload.
                foreach (SNMPDevice device in devices.Values)
                    device.Stop();
                devices.Clear();
                using (DeviceEntityModel db = new DeviceEntityModel())
                {
                    foreach (Device device in db.Devices.Where(d => d.Approved == 1).ToList())
                        StartDevice(device);
                }
            }
        }

        private static void StartDevice(Device device)
        {
            SNMPDevice snmpDevice = new SNMPDevice(device, new DBDevice().GetCommunity(device.Serial));
            // The caller must hold the map lock; an existing entry under the same serial is
            // overwritten without being stopped, so callers remove and stop it first.
            devices[device.Serial] = snmpDevice;
            snmpDevice.Schedule();
        }

        private static JObject GetDeviceList(int approved, bool extended)
        {
            JArray list = new JArray();
            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                // approved is 1 for the approved list and 0 for pending devices; every device
                // carries its stored values, and the extended form also its replacement history.
                foreach (Device device in db.Devices.Where(d => d.Approved == approved).ToList())
                {
                    JObject item = JObject.FromObject(device);
                    item.Add("values", JArray.FromObject(db.DeviceValues.Where(v => v.Serial == device.Serial).ToList()));
                    if (extended)
                        item.Add("replacements", JArray.FromObject(db.Replacements.Where(r => r.Serial == device.Serial).ToList()));
                    list.Add(item);
                }
            }
            return new JObject(new JProperty("devices", list));
        }

        public static JObject GetDevices()
        {
            return GetDeviceList(1, false);
        }

        public static JObject GetUnapprovedDevices()
        {
            return GetDeviceList(0, false);
        }

        public static void ClearNonApprovedDevices()
        {
            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                // Only pending rows are deleted; no poller is affected, since pollers exist only
                // for approved devices.
                db.Devices.RemoveRange(db.Devices.Where(d => d.Approved == 0));
                db.SaveChanges();
            }
        }

        public static bool SetDeviceApproval(string serial, bool approval)
        {
            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                Device device = db.Devices.Find(serial);
                if (device == null)
                    return false;
                device.Approved = approval ? 1 : 0;
                db.SaveChanges();
                lock (devices)
                {
                    // Any running poller is stopped and replaced, so re-approving an approved
                    // device restarts it with a freshly read community.
                    if (devices.Remove(serial, out SNMPDevice running))
                        running.Stop();
                    if (approval)
                        StartDevice(device);
                }
                return true;
            }
        }

        public static bool EditDevice(string serial, string location, string group)
        {
            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                Device device = db.Devices.Find(serial);
                if (device == null)
                    return false;
                // A null argument keeps the stored value, so callers can change location or group
                // alone.
                device.Location = location ?? device.Location;
                device.Group = group ?? device.Group;
                db.SaveChanges();
                lock (devices)
                {
                    if (devices.TryGetValue(serial, out SNMPDevice running))
                    {
                        // The running poller holds its own Device object from another context, so
                        // it is updated too; rescheduling picks up the periods of the new group.
                        running.Device.Location = device.Location;
                        running.Device.Group = device.Group;
                        running.Schedule();
                    }
                }
                return true;
            }
        }

        public static void UpdateDeviceGroupParams()
        {
            lock (devices)
            {
                // Rebuilds every poller's timers from the current group settings.
                foreach (SNMPDevice device in devices.Values)
                    device.Schedule();
            }
        }

        public static JObject GetUploadJson()
        {
            JObject result = ClientMsg.GetOKMessage();
            result.Merge(GetDeviceList(1, true));
            return result;
        }

        /// <summary>
        /// Polls every device now and posts the extended data to the central server; one upload
        /// at a time. Each attempt is written to the upload history.
        /// </summary>
        public static void UploadData()
        {
            lock (uploadLock)
            {
                List<SNMPDevice> running;
                lock (devices)
                    running = devices.Values.ToList();
                running.ForEach(device => device.UpdateAll());

                string status = "OK";
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        StringContent content = new StringContent(GetUploadJson().ToString(), Encoding.UTF8, "application/json");
                        // Blocks on the request; a failed connection or a non-success status ends
                        // up in the catch below.
                        client.PostAsync(ServerConfig.ConfData.AppServerDomain + "/upload", content).Result.EnsureSuccessStatusCode();
                    }
                }
                catch (Exception e)
                {
                    // The innermost message, since a blocked async call wraps its error in an
                    // AggregateException.
                    status = e.GetBaseException().Message;
                }
                // Written for success and failure alike, before the error is reported to the
                // caller.
                new DBGeneral().WriteUploadHistory(status);
                if (status != "OK")
                    throw new ServerException(ClientMsg.GetErrorMsgJson("Ошибка выгрузки данных: " + status, "UPLOAD_ERROR"));
            }
        }
    }
}
