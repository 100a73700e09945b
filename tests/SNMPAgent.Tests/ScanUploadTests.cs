/*
 * Drives the agent's scan and upload endpoints end to end through the statically imported Agent
 * helpers, with each test calling Reset first and then checking result codes and JSON fields. Scan
 * tests start a range scan and poll the scan status until it starts and stops, then inspect
 * results, approval and scan history. Upload tests point AppServerDomain at ReceiverDomain and
 * capture posted bodies with Receive. They restore the previous configuration in finally blocks so
 * later tests see the original settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static SNMPAgent.Tests.Agent;

namespace SNMPAgent.Tests
{
    public class ScanUploadTests
    {
        /// <summary>
        /// Reads the scanning flag from the scan status; it serves as the WaitFor predicate both
        /// for a scan starting and for it ending.
        /// </summary>
        private static bool Scanning() => (bool)Call("scan/getScanStatus")["scanning"];

        /// <summary>
        /// Sends ip_list with a single FromIP to ToIP range.
        /// </summary>
        private static JObject Scan(string from, string to) =>
            Call("scan/startScan", new { token = Token, ip_list = new[] { new { FromIP = from, ToIP = to } } });

        [Fact]
        public void ScanFindsTheStandInPrinters()
        {
            Reset();
            Call("scan/clearScanHistory");
            // An empty ip_list is rejected with INVALID_IP_ADDRESS.
            Assert.Equal("INVALID_IP_ADDRESS", Code(Call("scan/startScan", new { token = Token, ip_list = new object[0] })));
            Assert.Equal("OK", Code(Scan("127.0.0.1", "127.0.0.4")));
            WaitFor(Scanning);
            // The test first waits for the scanning flag to turn true, so this second start
            // request lands while the first scan is running and must be refused.
            Assert.Equal("SCANNING_IN_PROGRESS", Code(Scan("127.0.0.1", "127.0.0.4")));
            WaitFor(() => !Scanning());

            JArray found = (JArray)Call("scan/getScanResult")["devices"];
            Assert.Equal(new[] { "SN-0001", "SN-0002" }, found.Select(d => (string)d["Serial"]).OrderBy(s => s));
            JToken printer = found.Single(d => (string)d["Serial"] == "SN-0001");
            Assert.Equal(new object[] { "Model A", "Laser Printer Model A", "127.0.0.2", 0 },
                new object[] { (string)printer["Model"], (string)printer["ManufacturerFull"], (string)printer["IP"], (int)printer["Approved"] });

            JToken range = Assert.Single(Call("scan/getScansHistory")["scans"]);
            Assert.Equal("127.0.0.4", (string)range["ToIP"]);
            // Finished must be a real date rather than null, and it must be no earlier than
            // Started.
            Assert.True(range["Finished"].Type == JTokenType.Date && (DateTime)range["Finished"] >= (DateTime)range["Started"]);
            Assert.Equal("OK", Code(Call("scan/clearScanHistory")));
            Assert.Empty(Call("scan/getScansHistory")["scans"]);
        }

        [Fact]
        public void ApprovedFindIsPolled()
        {
            Reset();
            // Each single-address scan uses an empty ToIP, and the test waits for each scan to end
            // because a start during a scan is refused.
            Scan("127.0.0.2", "");
            WaitFor(() => !Scanning());
            Scan("127.0.0.3", "");
            WaitFor(() => !Scanning());
            Assert.Equal("SN-0002", (string)Assert.Single(Call("scan/getScanResult")["devices"])["Serial"]);

            Assert.Equal("INVALID_SERIAL", Code(Call("scan/setDeviceApproval", new { token = Token, serial = "NOPE", approval = true })));
            Assert.Equal("OK", Code(Call("scan/setDeviceApproval", new { token = Token, serial = "SN-0002", approval = true })));
            // After approval, the device is polled until its Status is non-null, and it then no
            // longer appears in the scan results.
            Assert.Equal("printing", Value(WaitForDevice("SN-0002", d => Value(d, "Status") != null), "Status"));
            Assert.Empty(Call("scan/getScanResult")["devices"]);
        }

        [Fact]
        public void UploadPostsTheDataAndIsRecorded()
        {
            Reset();
            AddDevice("127.0.0.2");
            string domain = ServerConfig.ConfData.AppServerDomain;
            string received = null;
            ServerConfig.ConfData.AppServerDomain = ReceiverDomain;
            try
            {
                using (Receive(body => received = body))
                    Assert.Equal("OK", Code(Call("device/uploadDeviceInfo")));
                Assert.Equal("1200", Value(JObject.Parse(received)["devices"].Single(), "PageCount"));
                // This second upload runs after the using block has disposed the receiver, so it
                // is expected to fail with UPLOAD_ERROR.
                Assert.Equal("UPLOAD_ERROR", Code(Call("device/uploadDeviceInfo")));
            }
            finally
            {
                ServerConfig.ConfData.AppServerDomain = domain;
            }
            JArray history = (JArray)Call("device/getDeviceUploadHistory")["history_items"];
            // history[0] is the newest entry, the failed upload, and history[1] is the earlier
            // successful one.
            Assert.NotEqual("OK", (string)history[0]["Status"]);
            Assert.Equal("OK", (string)history[1]["Status"]);
            Assert.True((DateTime)history[0]["Date"] >= (DateTime)history[1]["Date"]);
        }

        [Fact]
        public void AgentUploadsEveryUploadHours()
        {
            Reset();
            string path = ServerConfig.GetServerDir() + "cfg/config.json";
            string saved = File.ReadAllText(path);
            JObject conf = JObject.Parse(saved);
            conf["HttpServerDomain"] = "http://localhost:18086/";
            conf["AppServerDomain"] = ReceiverDomain;
            // 0.0005 hours is 1.8 seconds, so an upload is due well within the 15-second wait.
            conf["UploadHours"] = 0.0005;
            File.WriteAllText(path, conf.ToString());
            ManualResetEventSlim uploaded = new ManualResetEventSlim();
            try
            {
                // On the first received body, the handler sets UploadHours to 0 and then signals
                // the event.
                using (Receive(body => { ServerConfig.ConfData.UploadHours = 0; uploaded.Set(); }))
                {
                    Program.Init();
                    Assert.True(uploaded.Wait(TimeSpan.FromSeconds(15)));
                }
            }
            finally
            {
                // Writes the saved file back and rereads it, so ConfData again matches the
                // original configuration.
                File.WriteAllText(path, saved);
                ServerConfig.ReadMainConf();
            }
        }
    }
}
