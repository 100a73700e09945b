/*
 * Turns a polled SNMP table into stored values and threshold checks. Update fetches the table
 * through the supplied function, lets ProcessTable adjust it, runs the triggers for each watchable
 * column of each row, and hands it to PostProcess, which saves every cell and becomes Value. The
 * virtual steps let subclasses reshape rows, change trigger rules or describe rows differently.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AppServerBase.Utils;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.Utils;

namespace SNMPAgent.SNMP
{
    /// <summary>
    /// A table parameter: a row per SNMP index, a column per configured column.
    /// </summary>
    public class TableParam : IParam<DataTableEx>
    {
        protected SNMPDevice device;
        protected ConfigParam configParam;
        private readonly IParam<DataTableEx>.ValueFunction valueFunction;
        /// <summary>
        /// Set per row before that row's triggers run, so RunTriggers can name the row a value came
        /// from.
        /// </summary>
        private string rowDescription = "";

        public DataTableEx Value { get; private set; }

        public TableParam(SNMPDevice device, ConfigParam configParam, IParam<DataTableEx>.ValueFunction valueFunction)
        {
            this.device = device;
            this.configParam = configParam;
            this.valueFunction = valueFunction;
        }

        /// <summary>
        /// A device that does not answer keeps its last table.
        /// </summary>
        public void Update()
        {
            DataTableEx table = valueFunction(configParam);
            // An empty table counts as no answer too, so nothing is saved or checked.
            if (table == null || table.Rows.Count == 0)
                return;
            ProcessTable(table);
            List<string> watchCols = configParam.GetWatchableColumns();
            foreach (DataRow row in table.Rows)
            {
                rowDescription = GetDescription(row);
                foreach (string column in watchCols)
                    RunTableTrigger(row, column);
            }
            // Value is assigned last, only after saving through PostProcess succeeds.
            Value = PostProcess(table);
        }

        protected virtual void ProcessTable(DataTable table)
        {
        }

        protected virtual void RunTableTrigger(DataRow dr, string ColumnName)
        {
            // A database null becomes an empty string, which fails to parse and is skipped by the
            // trigger check.
            RunTriggers(dr[ColumnName].ToString(), null);
        }

        protected virtual DataTableEx PostProcess(DataTableEx processedParam)
        {
            FormSavingParams(processedParam);
            return processedParam;
        }

        protected virtual string GetDescription(DataRow dr)
        {
            // By default a row is described by its index suffix.
            return dr[SNMPDevice.IndexColumn].ToString();
        }

        /// <summary>
        /// Every cell goes to the values table as "param.column"; with statistics, the watchable
        /// columns of each row also get a statistics row.
        /// </summary>
        protected void FormSavingParams(DataTableEx table)
        {
            List<string> watchCols = configParam.GetWatchableColumns();
            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                // The row position i is saved as Index in statistics rows.
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    DataRow row = table.Rows[i];
                    foreach (ConfigTableColumn column in configParam.Columns)
                    {
                        string propName = configParam.Name + "." + column.name;
                        string value = row[column.name].ToString();
                        // The stored OID is parameter, column and index joined, e.g. .1.2 and .3
                        // with index .1 give .1.2.3.1; value and raw value are the same text.
                        SNMPValue snmpValue = new SNMPValue(configParam.OID + column.oid + row[SNMPDevice.IndexColumn], value, value);
                        device.SaveValue(db, propName, snmpValue);
                        if (configParam.Statistics && watchCols.Contains(column.name))
                            db.DeviceStatisticsValues.Add(new DeviceStatisticsValue
                            {
                                Serial = device.Serial, PropName = propName, Description = GetDescription(row), Index = i,
                                OID = snmpValue.OID, Value = value, RawValue = value, Created = DBBase.Now()
                            });
                    }
                }
                // One save for the whole table.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// With percent, a known maximum and a non-negative level: the level in percent of the maximum.
        /// </summary>
        protected string ProcessScalarParam(string value, int maxLevel, bool percent)
        {
            if (percent && maxLevel > 0 && long.TryParse(value, out long level) && level >= 0)
                return (level * 100 / maxLevel).ToString();
            return value;
        }

        protected void RunTriggers(string value, Func<double, bool> invalid)
        {
            device.RunTriggers(configParam, rowDescription, value, invalid);
        }
    }
}
