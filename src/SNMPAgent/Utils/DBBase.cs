/*
 * Runs SQL against the SQLite file named by ConfData.DBLocation under the base directory. Each
 * call opens its own connection and disposes it before returning. Command binds the i-th value as
 * @p{i}, the numbering that Query, QueryOrNull and Execute share. QueryOrNull turns any failure
 * into a logged null, while Query and Execute let it throw.
 */
using System;
using System.Data.SQLite;
using System.IO;
using AppServerBase.Logger;
using AppServerBase.Utils;

namespace SNMPAgent.Utils
{
    /// <summary>
    /// SQL access to the agent's SQLite file; values are bound as @p0, @p1, ... in order.
    /// </summary>
    public class DBBase
    {
        public static string Now()
        {
            // Local time with no zone; the fixed-width, year-first text sorts in the same order as
            // the times it holds.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] values)
        {
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            // Two values give @p0 and @p1, so the SQL must use exactly those names in that order.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        private static SQLiteConnection Open()
        {
            // Every call has its own connection, so the busy timeout is what lets concurrent calls
            // wait on a locked file rather than fail at once.
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + ServerConfig.GetServerDir() + ServerConfig.ConfData.DBLocation + ";BusyTimeout=30000");
            connection.Open();
            return connection;
        }

        public DataTableEx Query(string sql, params object[] values)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(Command(connection, sql, values)))
            {
                DataTableEx table = new DataTableEx();
                // The table is filled before the connection is disposed and remains usable after
                // return.
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Null, with the error logged, when the query fails.
        /// </summary>
        public DataTableEx QueryOrNull(string sql, params object[] values)
        {
            try
            {
                return Query(sql, values);
            }
            catch (Exception e)
            {
                // Only the message is logged; the SQL and stack trace are dropped.
                ServerLog.LogError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the rowid of the last row inserted on this connection.
        /// </summary>
        public long Execute(string sql, params object[] values)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteCommand command = Command(connection, sql, values))
            {
                command.ExecuteNonQuery();
                // The connection is fresh, so this is the rowid inserted by this command text, or
                // 0 when it inserted nothing.
                return connection.LastInsertRowId;
            }
        }

        public void CreateSchema()
        {
            // schema.sql may hold several statements, which run as one command text.
            Execute(File.ReadAllText(ServerConfig.GetServerDir() + "schema.sql"));
        }
    }
}
