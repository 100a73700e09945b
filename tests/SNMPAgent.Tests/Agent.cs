/*
 * Shared fixture for every test class. Its static constructor runs once, on first use of Agent,
 * and signs in as admin to keep one token. Helpers post JSON bodies and parse replies, clear
 * device state, poll the device list until a condition holds, set a supply level over SNMP and
 * receive uploads. The assembly attribute runs the test classes one at a time because they all
 * share this agent, its database, its config files and its devices.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AppServerBase.HttpServer;
using AppServerBase.Utils;
using Newtonsoft.Json.Linq;
using SNMPAgent.DeviceControl;
using SNMPAgent.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SNMPAgent.Tests
{
    /// <summary>
    /// Starts the agent once as its service does (Program.Init, on a new database), plus a second
    /// HTTP server with the program's modules and the tests' own licence delegate.
    /// </summary>
    static class Agent
    {
        public const string Url = "http://localhost:18085/";
        public const string ReceiverDomain = "http://127.0.0.1:18090";
        public static readonly HttpClient Client = new HttpClient();
        public static readonly string Token;

        static Agent()
        {
            // File.Delete does nothing when the file is missing, so a first run works too.
            File.Delete(ServerConfig.GetServerDir() + "snmpagent.db");
            Program.Init();
            HTTPServer server = new HTTPServer(typeof(Program).Assembly);
            server.SetCheckLicenseMethod(() => true);
            server.Start(Url);
            // Every test reuses this token; a reply without one leaves Token null.
            Token = (string)Call("auth/auth", new { login = "admin", passhash = Hash("admin") })["token"];
        }

        public static string Hash(string password) => HashMethods.SHA256Hash(password);

        public static string Code(JObject reply) => (string)reply["SymbCode"];

        public static JObject Call(string path, object body, string url = Url)
        {
            // The .Result calls block until the reply arrives; a reply that is not a JSON object
            // makes Parse throw. Passing url sends the call to another server, such as the
            // program's own.
            HttpResponseMessage response = Client.PostAsync(url + path, new StringContent(JObject.FromObject(body).ToString())).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Shorthand for methods whose only body field is the token.
        /// </summary>
        public static JObject Call(string path) => Call(path, new { token = Token });

        /// <summary>
        /// Stops every polled device and forgets the devices, their values and replacements.
        /// </summary>
        public static void Reset()
        {
            // "values" is quoted because VALUES is an SQL keyword.
            new DBBase().Execute("DELETE FROM Devices; DELETE FROM \"values\"; DELETE FROM replacements");
            DevicesModel.InitData();
        }

        public static JObject AddDevice(string ip) =>
            Call("device/addDevice", new { token = Token, protocol = 2, ip, login = "", password = "", connection_string = "public" });

        public static string Value(JToken device, string prop) =>
            (string)device["values"].FirstOrDefault(v => (string)v["PropName"] == prop)?["Value"];

        public static void WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times at 100 ms intervals, so for about ten seconds, then asserts
            // once more so that a late success still passes.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public static JToken WaitForDevice(string serial, Func<JToken, bool> condition)
        {
            JToken Find() => Call("device/deviceList")["devices"].FirstOrDefault(d => (string)d["Serial"] == serial);
            // Find reads the list afresh on each try, so a device that appears late is still seen.
            WaitFor(() => Find() is JToken device && condition(device));
            // Returns a new read, which may differ from the one that met the condition.
            return Find();
        }

        /// <summary>
        /// Sets the level of a supply row on a printer stand-in.
        /// </summary>
        public static void SetLevel(string ip, string row, int level)
        {
            // Writes an integer to the Printer MIB supply-level column with SNMP v2c and community
            // private. The row is given as in 1.1. Blocks until snmpset exits and does not look at
            // its exit code.
            System.Diagnostics.Process.Start("snmpset", "-v2c -c private " + ip + " .1.3.6.1.2.1.43.11.1.1.9." + row + " i " + level).WaitForExit();
        }

        /// <summary>
        /// Stands in for the central server on ReceiverDomain until disposed.
        /// </summary>
        public static HttpListener Receive(Action<string> onUpload)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(ReceiverDomain + "/");
            listener.Start();
            // The loop ends when disposing the listener makes GetContext throw.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // Each body goes to onUpload on this background thread, and the reply is an
                    // empty 200 response.
                    onUpload(new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
