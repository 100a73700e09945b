/*
 * Defines row types mapped to database columns, a holder for one SNMP reading, and TonersTable, a
 * table parameter for printer supplies. TonersTable overrides TableParam hooks: ProcessTable fills
 * each row's SuppliesPercentValue, RunTableTrigger passes column values to RunTriggers, and
 * PostProcess compares the table held in Value with the newly processed one to write toner
 * replacements to the database before calling FormSavingParams.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AppServerBase.Logger;
using AppServerBase.Utils;
using SNMPAgent.Configuration;
using SNMPAgent.SNMP;

namespace SNMPAgent.DeviceControl
{
    /// <summary>
    /// Maps statistics rows through the Column attributes description, value, raw_value and
    /// created, each read as a string.
    /// </summary>
    class SlotStatistics
    {
        [Column("description")]
        public string Name { get; set; }

        [Column("value")]
        public string Value { get; set; }
        [Column("raw_value")]
        public string RawValue { get; set; }

        [Column("created")]
        public string Created { get; set; }

    }

    /// <summary>
    /// Carries one reading: its OID together with the formatted and the raw value, all set by the
    /// constructor.
    /// </summary>
    public class SNMPValue
    {
        public string OID { get; set; }
        public string Value { get; set; }
        public string RawValue { get; set; }

        public SNMPValue(string OID, string Value, string RawValue)
        {
            this.OID = OID;
            this.Value = Value;
            this.RawValue = RawValue;
        }
    }

    public class TonersTable : TableParam
    {
        public TonersTable(SNMPDevice device, ConfigParam configParam, IParam<DataTableEx>.ValueFunction valueFunction) : base(device, configParam, valueFunction)
        {
        }

        protected override DataTableEx PostProcess(DataTableEx processedParam)
        {
            // Value still holds the earlier table here and is passed as the old side, so
            // replacements are written before FormSavingParams sees the new table.
            ProcessToners(Value, processedParam);
            FormSavingParams(processedParam);
            return processedParam;
        }

        protected override string GetDescription(DataRow dr)
        {
            return dr["SuppliesDescription"].ToString();
        }

        public void SaveReplacement(string name, int slot)
        {
            DBDevice d = new DBDevice();
            d.WriteReplacement(device.Serial, name, slot);
        }

        protected override void ProcessTable(DataTable table)
        {
            if (table == null)
                return;

            List<string> watchCols = configParam.GetWatchableColumns();
            if (watchCols == null || watchCols.Count == 0)
                return;
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (watchCols.Contains(column.ColumnName))
                    {
                        // An empty SuppliesMaxCapacity leaves the max at 0; if several watched
                        // columns are present, the last one processed sets SuppliesPercentValue.
                        int maxLevel = 0;
                        string maxLevelStr = row["SuppliesMaxCapacity"].ToString();
                        if (maxLevelStr != "")
                        {
                            maxLevel = Convert.ToInt32(maxLevelStr);
                        }
                        row["SuppliesPercentValue"] = ProcessScalarParam(row[column].ToString(), maxLevel, true);
                    }
                }
            }
        }

        protected override void RunTableTrigger(DataRow dr, string ColumnName)
        {
            string value = dr[ColumnName].ToString();
            if (ColumnName == "SupplyLevel")
            {
                value = dr["SuppliesPercentValue"].ToString(); // Override rawValue by processed value
                string maxLevel = dr["SuppliesMaxCapacity"].ToString();
                // The predicate is true when the percent is negative, or when the max capacity
                // parses and is negative: a percent of -2 or a max of "-3" gives true, while a
                // percent of 50 with an unparsable max gives false.
                RunTriggers(value, delegate (double vl)
                {
                    double maxVl;
                    return double.TryParse(maxLevel, out maxVl) ? vl < 0 || maxVl < 0 : vl < 0;
                });
            }
            else
                RunTriggers(value, null);
        }

        protected void ProcessToners(DataTable oldTable, DataTable newTable)
        {
            if (oldTable == null || newTable == null)
                return;

            for (int i = 0; i < newTable.Rows.Count; i++)
            {
                DataRow row = newTable.Rows[i];

                if (row["SuppliesType"].ToString() != "toner")
                    continue;

                // The old row is the first one with the same ColorantIndex; a toner with no match
                // is recorded as a replacement below.
                DataRow oldRow = oldTable.Rows.Cast<DataRow>().Where(oldDr => oldDr["ColorantIndex"].ToString() == row["ColorantIndex"].ToString()).FirstOrDefault();
                string slotName = row["SuppliesDescription"].ToString();

                if (String.IsNullOrEmpty(slotName))
                {
                    // With no description the slot is named by its row index, so row 2 becomes
                    // "2".
                    slotName = String.Format("{0}", i);
                }

                if (oldRow == null)
                {
                    SaveReplacement(slotName, i);
                    continue;
                }

                int currentLevel = 0;

                // Levels that don't parse count as 0.
                if (!int.TryParse(row["SupplyLevel"].ToString(), out currentLevel))
                {
                    currentLevel = 0;
                }

                int oldLevel = 0;

                if (!int.TryParse(oldRow["SupplyLevel"].ToString(), out oldLevel))
                {
                    oldLevel = 0;
                }

                // A negative level (unknown) in either poll skips this row only.
                if (currentLevel < 0 || oldLevel < 0)
                    continue;

                // Only a rise counts as a replacement: an old level of 20 and a new one of 95
                // records one, while equal or falling levels record nothing.
                if (oldLevel < currentLevel)
                {
                    SaveReplacement(slotName, i);
                }
            }
        }
    }

    /// <summary>
    /// Maps upload history rows through the id, date and status columns.
    /// </summary>
    public class UploadHistory
    {
        [Column("id")]
        public int ID { get; set; }

        [Column("date")]
        public DateTime Date { get; set; }

        [Column("status")]
        public string Status { get; set; }
    }
}
