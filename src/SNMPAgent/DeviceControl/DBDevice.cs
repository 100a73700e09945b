/*
 * Reads and writes device rows in the database: replacement history, and the SNMP community each
 * device is polled with.
 */
using SNMPAgent.Utils;

namespace SNMPAgent.DeviceControl
{
    public class DBDevice : DBBase
    {
        public void WriteReplacement(string serial, string name, int slot)
        {
            // Each call adds a row stamped with the current time; earlier rows are kept.
            Execute("INSERT INTO replacements (Serial, Name, Date, Slot) VALUES (@p0, @p1, @p2, @p3)", serial, name, Now(), slot);
        }

        /// <summary>
        /// The SNMP community stored with the device; "public" when none is stored.
        /// </summary>
        public string GetCommunity(string serial)
        {
            var table = Query("SELECT community FROM Devices WHERE Serial = @p0", serial);
            // The type test also covers a database null in the column.
            return table.Rows.Count > 0 && table.Rows[0][0] is string community ? community : "public";
        }

        public void SetCommunity(string serial, string community)
        {
            Execute("UPDATE Devices SET community = @p0 WHERE Serial = @p1", community, serial);
        }
    }
}
