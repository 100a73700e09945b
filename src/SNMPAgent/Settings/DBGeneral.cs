/*
 * Reads and appends upload_history rows through DBBase, stamping each new row with Now(); a failed
 * read gives null, while a failed write throws.
 */
using AppServerBase.Utils;
using SNMPAgent.Utils;

namespace SNMPAgent.Settings
{
    public class DBGeneral : DBBase
    {
        /// <summary>
        /// Newest first; null when the query fails.
        /// </summary>
        public DataTableEx GetUploadHistory()
        {
            return QueryOrNull("SELECT id, date, status FROM upload_history ORDER BY id DESC");
        }

        public void WriteUploadHistory(string status)
        {
            Execute("INSERT INTO upload_history (date, status) VALUES (@p0, @p1)", Now(), status);
        }
    }
}
