using System;
using System.Data;
using System.IO;
using System.Linq;
using AppServerBase.Utils;
using Newtonsoft.Json.Linq;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.SNMP;
using SNMPAgent.Utils;
using Xunit;
using static SNMPAgent.Tests.Agent;

namespace SNMPAgent.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Exposes TonersTable's replacement and percent rules so they can be run on hand-built
        /// tables.
        /// </summary>
        private class Toners : TonersTable
        {
            public Toners(SNMPDevice device) : base(device, SNMPConfigControl.GetConfigParam("Supplies"), null)
            {
            }

            public void Compare(DataTable oldTable, DataTable newTable) => ProcessToners(oldTable, newTable);

            public void Percent(DataTable table) => ProcessTable(table);
        }

        private static SNMPDevice Printer(string serial, string ip, string group) =>
            new SNMPDevice(new Device { Serial = serial, IP = ip, ProtocolVersion = 2, Group = group }, "public");

        /// <summary>
        /// Supply rows of toner: (colorant, description, capacity, level).
        /// </summary>
        private static DataTable Supplies(params string[][] rows)
        {
            // All columns hold strings; five values for six columns leave SuppliesPercentValue
            // DBNull for ProcessTable to fill.
            DataTable table = new DataTable();
            foreach (string column in new[] { "ColorantIndex", "SuppliesDescription", "SuppliesMaxCapacity", "SupplyLevel", "SuppliesType", "SuppliesPercentValue" })
                table.Columns.Add(column);
            foreach (string[] row in rows)
                table.Rows.Add(row[0], row[1], row[2], row[3], "toner");
            return table;
        }

        private static JArray Replacements(string serial) => (JArray)Call("device/getReplacementList", new { token = Token, serial })["replacements"];

        [Fact]
        public void AddedDeviceIsPolledAndListed()
        {
            Reset();
            // Protocol 3 is refused even with a login and password.
            Assert.Equal("UNSUPPORTED_PROTOCOL", Code(Call("device/addDevice", new { token = Token, protocol = 3, ip = "127.0.0.2", login = "u", password = "p", connection_string = "" })));
            Assert.Equal("DEVICE_NOT_FOUND", Code(AddDevice("127.0.0.4")));
            Assert.Equal("OK", Code(AddDevice("127.0.0.2")));

            // Waits until both the computed percent and the status are listed before checking the
            // values.
            JToken device = WaitForDevice("SN-0001", d => Value(d, "Supplies.SuppliesPercentValue") != null && Value(d, "Status") != null);
            Assert.Equal("Model A", (string)device["Model"]);
            Assert.Equal("1200", Value(device, "PageCount"));
            Assert.Equal("idle", Value(device, "Status"));
            Assert.Equal("toner", Value(device, "Supplies.SuppliesType"));
            Assert.Equal("40", Value(device, "Supplies.SuppliesPercentValue"));
            DataTableEx statistics = new DBBase().Query("SELECT DISTINCT prop_name FROM value_statistics WHERE Serial = @p0 ORDER BY prop_name", "SN-0001");
            // Only PageCount and the supply level reach value_statistics; status, type and percent
            // do not.
            Assert.Equal(new[] { "PageCount", "Supplies.SupplyLevel" }, statistics.Rows.Cast<DataRow>().Select(r => (string)r[0]));
        }

        [Fact]
        public void EditDeviceChangesLocationAndGroup()
        {
            Reset();
            AddDevice("127.0.0.2");
            // An unknown serial gives ERROR rather than a not-found code.
            Assert.Equal("ERROR", Code(Call("device/editDevice", new { token = Token, serial = "NOPE", location = "x" })));
            Assert.Equal("OK", Code(Call("device/editDevice", new { token = Token, serial = "SN-0001", location = "Room 7" })));
            // Location and group go in separate calls, and the second must not clear the location
            // set by the first.
            Assert.Equal("OK", Code(Call("device/editDevice", new { token = Token, serial = "SN-0001", group = "important" })));
            JToken device = WaitForDevice("SN-0001", d => true);
            Assert.Equal("Room 7", (string)device["Location"]);
            Assert.Equal("important", (string)device["Group"]);
        }

        [Fact]
        public void DeviceInfoHoldsValuesAndReplacements()
        {
            Reset();
            AddDevice("127.0.0.2");
            WaitForDevice("SN-0001", d => Value(d, "PageCount") != null);
            // Writes a replacement in slot 0 straight to the database.
            new DBDevice().WriteReplacement("SN-0001", "Black Toner", 0);
            JObject info = Call("device/getDeviceInfo");
            Assert.Equal("OK", Code(info));
            // The token is the only field sent, and the one device left after Reset is listed.
            JToken device = Assert.Single(info["devices"]);
            Assert.Equal("1200", Value(device, "PageCount"));
            Assert.Equal("Black Toner", (string)device["replacements"][0]["name"]);
        }

        [Fact]
        public void RaisedTonerLevelIsAReplacement()
        {
            Reset();
            SNMPDevice printer = Printer("SN-0001", "127.0.0.2", "usual");
            // The first poll sets the baseline. Raising row 1.1 from 400 to 900 before the second
            // poll makes the rise a replacement.
            printer.UpdateAll();
            SetLevel("127.0.0.2", "1.1", 900);
            try
            {
                printer.UpdateAll();
            }
            finally
            {
                // Restored even if polling throws, since the other tests rely on level 400.
                SetLevel("127.0.0.2", "1.1", 400);
            }
            JToken replacement = Assert.Single(Replacements("SN-0001"));
            Assert.Equal("Black Toner", (string)replacement["name"]);
            Assert.Equal(0, (int)replacement["slot"]);
            // Only the day is compared, so the time of the write does not matter.
            Assert.Equal(DateTime.Today, ((DateTime)replacement["date"]).Date);
            // An unknown serial gives an empty list, not an error.
            Assert.Empty(Replacements("NOPE"));
        }

        [Fact]
        public void ReplacementRules()
        {
            Reset();
            Toners toners = new Toners(Printer("RULES", "127.0.0.9", "usual"));
            // In the first round Black falls from 50 to 40, and a second row with an empty
            // description appears at 80. In the second round Black rises from -2 to 50, and Cyan
            // rises from 10 to 90.
            toners.Compare(Supplies(new[] { "1", "Black", "100", "50" }), Supplies(new[] { "1", "Black", "100", "40" }, new[] { "2", "", "100", "80" }));
            toners.Compare(Supplies(new[] { "1", "Black", "100", "-2" }, new[] { "2", "Cyan", "100", "10" }), Supplies(new[] { "1", "Black", "100", "50" }, new[] { "2", "Cyan", "100", "90" }));
            // Two replacements are expected, both in slot 1: one for Cyan and one named 1. None is
            // named Black, despite its rise from -2. Joining and sorting makes the write order
            // irrelevant.
            Assert.Equal(new[] { "1 1", "Cyan 1" }, Replacements("RULES").Select(r => r["name"] + " " + r["slot"]).OrderBy(r => r));
        }

        [Fact]
        public void PercentNeedsCapacityAndALevel()
        {
            DataTable table = Supplies(new[] { "1", "Black", "1000", "400" }, new[] { "2", "Cyan", "-2", "30" }, new[] { "3", "Magenta", "500", "-3" });
            new Toners(Printer("RULES", "127.0.0.9", "usual")).Percent(table);
            // 400 of capacity 1000 gives 40; with capacity -2 the level 30 is copied as is; a
            // level of -3 stays -3.
            Assert.Equal(new[] { "40", "30", "-3" }, table.Rows.Cast<DataRow>().Select(r => (string)r["SuppliesPercentValue"]));
        }

        [Fact]
        public void SupplyPastTheGroupsThresholdIsLogged()
        {
            // SN-0002 is polled directly, without Reset or the HTTP API. Its group is switched
            // between polls to change the threshold.
            SNMPDevice printer = Printer("SN-0002", "127.0.0.3", "important");
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // The threshold messages are read from console output.
            Console.SetOut(log);
            try
            {
                printer.UpdateAll();
                printer.Device.Group = "usual";
                printer.UpdateAll();
            }
            finally
            {
                // Restored in finally so that later output does not go into this StringWriter.
                Console.SetOut(console);
            }
            // Level 10 is an error under important and a warning under usual; Cyan is logged in
            // neither group.
            Assert.Contains("SN-0002 (127.0.0.3): Supplies Black Toner = 10, уровень error", log.ToString());
            Assert.Contains("SN-0002 (127.0.0.3): Supplies Black Toner = 10, уровень warning", log.ToString());
            Assert.DoesNotContain("Cyan", log.ToString());
        }

        [Fact]
        public void DecodesEachValueTypeFromSnmpd()
        {
            // The OIDs below return, in turn, a string, an integer, a counter, an object
            // identifier, a gauge, an IP address, time ticks and a 64-bit counter, each as text.
            string Get(string oid) => SnmpClient.Get("127.0.0.2", "public", 2, oid);
            Assert.Equal("SN-0001", Get(".1.3.6.1.2.1.43.5.1.1.17.1"));
            Assert.Equal("3", Get(".1.3.6.1.2.1.25.3.5.1.1.1"));
            Assert.Equal("1200", Get(".1.3.6.1.2.1.43.10.2.1.4.1.1"));
            Assert.StartsWith(".1.3.6.1.4.1.8072.", Get(".1.3.6.1.2.1.1.2.0"));
            Assert.Equal("10000000", Get(".1.3.6.1.2.1.2.2.1.5.1"));
            Assert.Equal("127.0.0.1", Get(".1.3.6.1.2.1.4.20.1.1.127.0.0.1"));
            // Uptime changes between runs, so the time ticks are only checked to be positive.
            Assert.True(long.Parse(Get(".1.3.6.1.2.1.1.3.0")) > 0);
            Assert.True(ulong.TryParse(Get(".1.3.6.1.2.1.31.1.1.1.6.1"), out _));
            // Null for an OID with no value, for protocol 1 on the same host, and for a host with
            // no agent.
            Assert.Null(Get(".1.3.6.1.2.1.99.0"));
            Assert.Null(SnmpClient.Get("127.0.0.2", "public", 1, ".1.3.6.1.2.1.99.0"));
            Assert.Null(SnmpClient.Get("127.0.0.4", "public", 2, ".1.3.6.1.2.1.1.1.0"));
            Assert.Equal(new[] { ".1.3.6.1.2.1.43.11.1.1.9.1.1", ".1.3.6.1.2.1.43.11.1.1.9.1.2" },
                SnmpClient.Walk("127.0.0.3", "public", 2, ".1.3.6.1.2.1.43.11.1.1.9").Select(pair => pair.Key));
        }
    }
}
