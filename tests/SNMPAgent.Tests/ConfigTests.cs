/*
 * Checks the global settings round trip, the device parameter list read and written through
 * config/getDevice and config/setDevice, and how a brand's parameters merge with the defaults.
 * Each test that changes stored settings puts back in a finally block what it read first, since
 * all tests share one agent and its config files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SNMPAgent.Configuration;
using Xunit;
using static SNMPAgent.Tests.Agent;

namespace SNMPAgent.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void GlobalSettingsAreStored()
        {
            JObject before = Call("config/getGlobal");
            try
            {
                // UploadHours accepts a fraction, and 12.5 is read back unchanged.
                Assert.Equal("OK", Code(Call("config/setGlobal", new { token = Token, AppServerDomain = "http://127.0.0.1:9", WebAppPort = 8080, UploadHours = 12.5 })));
                JObject after = Call("config/getGlobal");
                Assert.Equal("http://127.0.0.1:9", (string)after["AppServerDomain"]);
                Assert.Equal(8080, (int)after["WebAppPort"]);
                Assert.Equal(12.5, (double)after["UploadHours"]);
                // SystemConfigs is not sent, yet it reads back as the two groups usual and
                // important.
                Assert.Equal(new[] { "usual", "important" }, after["SystemConfigs"].ToObject<string[]>());
                // Rereading the file shows that setGlobal wrote cfg/config.json, not just memory.
                ServerConfig.ReadMainConf();
                Assert.Equal("http://127.0.0.1:9", ServerConfig.ConfData.AppServerDomain);
            }
            finally
            {
                Call("config/setGlobal", new { token = Token, AppServerDomain = before["AppServerDomain"], WebAppPort = 0, UploadHours = before["UploadHours"] });
            }
        }

        [Fact]
        public void DeviceSettingsAreTheNonSystemParams()
        {
            JArray list = (JArray)Call("config/getDevice")["params"];
            // Exactly these three names come back, in this order.
            Assert.Equal(new[] { "PageCount", "Status", "Supplies" }, list.Select(p => (string)p["name"]));
            // Supplies is third, and its first log setting belongs to group usual.
            Assert.Equal("usual", (string)list[2]["log_settings"][0]["group"]);
        }

        [Fact]
        public void NewDeviceSettingsAreWrittenAndReschedulePolling()
        {
            // A call without params gets a message rather than an exception.
            Assert.Equal("Отсутсвуют параметры", (string)Call("config/setDevice")["Message"]);
            Reset();
            AddDevice("127.0.0.2");
            // Waiting for level 400 makes sure polling has started before the settings change.
            WaitForDevice("SN-0001", d => Value(d, "Supplies.SupplyLevel") == "400");
            JArray original = (JArray)Call("config/getDevice")["params"];
            JArray changed = (JArray)original.DeepClone();
            // Supplies is now logged every 1 s, so the next level should be seen within WaitFor's
            // ten seconds.
            changed[2]["log_settings"][0]["log_period"] = 1;
            changed[2]["log_settings"][0]["log_units"] = "s";
            try
            {
                Assert.Equal("OK", Code(Call("config/setDevice", new { token = Token, @params = changed })));
                JObject file = JObject.Parse(File.ReadAllText(ServerConfig.GetServerDir() + "cfg/default.json"));
                // In the file Supplies sits at index 6 of param_list, because the file also holds
                // the parameters that getDevice leaves out.
                Assert.Equal("s", (string)file["param_list"][6]["log_settings"][0]["log_units"]);
                SetLevel("127.0.0.2", "1.1", 300);
                // Seeing 300 shows that polling took up the new period.
                WaitForDevice("SN-0001", d => Value(d, "Supplies.SupplyLevel") == "300");
            }
            finally
            {
                // The level and the settings are restored even when the wait fails.
                SetLevel("127.0.0.2", "1.1", 400);
                Call("config/setDevice", new { token = Token, @params = original });
            }
        }

        [Fact]
        public void BrandParamReplacesTheDefaultOfTheSameName()
        {
            // pagecount differs from the default PageCount only in case, and BrandOnly has no
            // default.
            SNMPConfigControl.PrinterConf["testbrand"] = JObject.Parse(
                "{'param_list':[{'name':'pagecount','oid':'.1.2.3'},{'name':'BrandOnly','oid':'.1.2.4'}]}").ToObject<ParamSet>();
            try
            {
                List<ConfigParam> list = SNMPConfigControl.GetParamList("testbrand");
                // Compared in lower case, the brand list has the same names in the same order as
                // the defaults, so BrandOnly is dropped and the brand's pagecount takes
                // PageCount's place.
                Assert.Equal(SNMPConfigControl.GetParamList().Select(p => p.Name.ToLower()), list.Select(p => p.Name.ToLower()));
                Assert.Equal(".1.2.3", list.Single(p => p.Name == "pagecount").OID);
            }
            finally
            {
                // Removing the entry keeps the shared PrinterConf as the other tests expect.
                SNMPConfigControl.PrinterConf.Remove("testbrand");
            }
        }
    }
}
