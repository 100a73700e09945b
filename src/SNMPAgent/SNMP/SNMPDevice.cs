/*
 * Polls one device: the constructor builds an update action for each non-system parameter of the
 * device's brand, Schedule starts a timer per action at its group's period, and UpdateAll runs
 * every action at once. Actions read values through GetValue or GetTable, store them with
 * SaveValue and check thresholds with RunTriggers. All actions of one device run one at a time
 * under a shared lock, and any error is logged instead of stopping the timer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using AppServerBase.Logger;
using AppServerBase.Utils;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.Utils;

namespace SNMPAgent.SNMP
{
    /// <summary>
    /// A polled device: one parameter per non-system parameter of its brand, each on a timer with
    /// its group's period.
    /// </summary>
    public class SNMPDevice
    {
        /// <summary>
        /// Name of the extra column holding each row's SNMP index suffix in tables built by
        /// GetTable.
        /// </summary>
        public const string IndexColumn = "index";

        private readonly string community;
        /// <summary>
        /// Pairs each parameter with its update action; Schedule needs the parameter to find its
        /// group.
        /// </summary>
        private readonly List<KeyValuePair<ConfigParam, Action>> parameters = new List<KeyValuePair<ConfigParam, Action>>();
        private readonly List<Timer> timers = new List<Timer>();
        private readonly object updateLock = new object();

        public Device Device { get; }
        public string Serial => Device.Serial;
        public string Group => Device.Group;

        public SNMPDevice(Device device, string community)
        {
            Device = device;
            this.community = community;
            // A device with no brand uses the default parameter set.
            foreach (ConfigParam configParam in SNMPConfigControl.GetNonSystemParamList(device.Manufacturer ?? "default"))
            {
                Action update = configParam.IsTable
                    ? new TonersTable(this, configParam, GetTable).Update
                    : new ScalarParam(this, configParam, GetValue).Update;
                parameters.Add(new KeyValuePair<ConfigParam, Action>(configParam, update));
            }
        }

        /// <summary>
        /// The first of oid and alt_oids that answers, with the parameter's aliases applied.
        /// </summary>
        public static SNMPValue Read(string ip, string community, int version, ConfigParam configParam)
        {
            // The primary OID is tried before the alternates, in list order; the first that
            // answers wins, and the returned value records which OID it was.
            foreach (string oid in new[] { configParam.OID }.Concat(configParam.OIDS ?? new List<string>()))
            {
                string raw = SnmpClient.Get(ip, community, version, oid);
                if (raw != null)
                    return new SNMPValue(oid, configParam.GetAliasesValue(raw), raw);
            }
            return null;
        }

        public SNMPValue GetValue(ConfigParam configParam)
        {
            return Read(Device.IP, community, Device.ProtocolVersion, configParam);
        }

        public DataTableEx GetTable(ConfigParam configParam)
        {
            DataTableEx table = new DataTableEx();
            table.Columns.Add(IndexColumn);
            configParam.Columns.ForEach(column => table.Columns.Add(column.name));
            foreach (ConfigTableColumn column in configParam.Columns.Where(column => !string.IsNullOrEmpty(column.oid)))
            {
                // Joins parameter and column OIDs into one dotted root with a single leading dot.
                string root = "." + (configParam.OID + column.oid).Trim('.');
                foreach (var cell in SnmpClient.Walk(Device.IP, community, Device.ProtocolVersion, root))
                {
                    // The index is the OID suffix past the root, e.g. root .1.2.3 and cell
                    // .1.2.3.4.1 give .4.1.
                    string index = cell.Key.Substring(root.Length);
                    // Rows are matched by index, so the same index from different columns fills
                    // one row; cells a column did not return stay null.
                    DataRow row = table.Rows.Cast<DataRow>().FirstOrDefault(r => (string)r[IndexColumn] == index);
                    if (row == null)
                    {
                        row = table.NewRow();
                        row[IndexColumn] = index;
                        table.Rows.Add(row);
                    }
                    // An alias lookup that gives null is stored as a database null.
                    row[column.name] = (object)column.GetAliasesValue(cell.Value) ?? DBNull.Value;
                }
            }
            return table;
        }

        internal void SaveValue(DeviceEntityModel db, string propName, SNMPValue value)
        {
            // Keyed by serial, name and OID, so an answer from another alternate OID makes a
            // separate row. The caller saves the changes.
            DeviceValue row = db.DeviceValues.Find(Serial, propName, value.OID);
            if (row == null)
            {
                row = new DeviceValue { Serial = Serial, PropName = propName, OID = value.OID };
                db.DeviceValues.Add(row);
            }
            row.Value = value.Value;
            row.RawValue = value.RawValue;
            row.Changed = DBBase.Now();
        }

        /// <summary>
        /// Logs a value past the error, else the warning threshold of the device's group.
        /// Unparsable values and those that invalid rejects are skipped.
        /// </summary>
        public void RunTriggers(ConfigParam configParam, string description, string value, Func<double, bool> invalid)
        {
            // Parsed with the invariant culture, so a dot is the decimal separator.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || (invalid != null && invalid(number)))
                return;
            ConfigGroup group = configParam.GetGroup(Group);
            if (group == null || !group.TriggerEnabled)
                return;
            // The error threshold is checked first; e.g. with error < 5 and warning < 20, 3 is an
            // error, 10 a warning and 30 neither.
            string level = Passes(number, group.SignNotifyError, group.ValueNotifyError) ? "error"
                : Passes(number, group.SignNotifyWarning, group.ValueNotifyWarning) ? "warning" : null;
            if (level != null)
                ServerLog.LogError("Устройство " + Serial + " (" + Device.IP + "): " + configParam.Name + " " + description + " = " + value + ", уровень " + level);
        }

        private static bool Passes(double value, string sign, float limit)
        {
            switch (sign)
            {
                case "<": return value < limit;
                case "<=": return value <= limit;
                case ">": return value > limit;
                case ">=": return value >= limit;
                case "=": return value == limit;
                // An unknown or empty sign never triggers.
                default: return false;
            }
        }

        public void Schedule()
        {
            // Old timers are disposed first, so rescheduling never doubles the polling.
            Stop();
            lock (timers)
            {
                foreach (var parameter in parameters)
                {
                    ConfigGroup group = parameter.Key.GetGroup(Group);
                    // A parameter whose group is missing, has unknown units or has no positive
                    // period gets no timer, though UpdateAll still runs it.
                    LogUnits units = LogUnits.Values.FirstOrDefault(unit => group != null && unit.StringValues.Contains(group.LogUnits));
                    if (units == null || group.LogPeriod <= 0)
                        continue;
                    Action update = parameter.Value;
                    // Due time zero polls right away; the period in seconds is LogPeriod times the
                    // units' IntValue, e.g. 5 with an IntValue of 60 gives 300 seconds.
                    timers.Add(new Timer(_ => Run(update), null, TimeSpan.Zero, TimeSpan.FromSeconds(group.LogPeriod * units.IntValue)));
                }
            }
        }

        public void Stop()
        {
            lock (timers)
            {
                timers.ForEach(timer => timer.Dispose());
                timers.Clear();
            }
        }

        public void UpdateAll()
        {
            parameters.ForEach(parameter => Run(parameter.Value));
        }

        private void Run(Action update)
        {
            // Serialises timer callbacks and UpdateAll for this device, so two reads of it never
            // overlap.
            lock (updateLock)
            {
                try
                {
                    update();
                }
                catch (Exception e)
                {
                    ServerLog.LogError("Устройство " + Serial + ": " + e.Message);
                }
            }
        }
    }
}
