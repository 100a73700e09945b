/*
 * Records network scans in the database: one scans row per run and one scan_items row per address
 * range, each stamped when started and when finished, plus listing and clearing that history.
 */
using System;
using AppServerBase.Logger;
using AppServerBase.Utils;
using SNMPAgent.Utils;

namespace SNMPAgent.NetworkScan
{
	public class DBScan : DBBase
	{
		public DataTableEx GetScanItemsList()
		{
			// Newest ranges first, by descending id.
			return QueryOrNull("SELECT FromIP, ToIP, started, finished FROM scan_items ORDER BY id DESC");
		}

		public bool CleanScanHistory()
		{
			try
			{
				// Items are deleted before the scans they refer to.
				Execute("DELETE FROM scan_items; DELETE FROM scans");
				return true;
			}
			catch (Exception e)
			{
				ServerLog.LogError(e.Message);
				return false;
			}
		}

		public long WriteScan()
		{
			// Scanner uses the value returned here as the new row's id when it calls FinishScan.
			return Execute("INSERT INTO scans (started) VALUES (@p0)", Now());
		}

		public void FinishScan(long scanId)
		{
			Execute("UPDATE scans SET finished = @p0 WHERE id = @p1", Now(), scanId);
		}

		public long WriteScanItem(long scanId, ScanItem item)
		{
			return Execute("INSERT INTO scan_items (scan_id, FromIP, ToIP, started) VALUES (@p0, @p1, @p2, @p3)", scanId, item.FromIP, item.ToIP, Now());
		}

		public void FinishScanItem(long itemId)
		{
			Execute("UPDATE scan_items SET finished = @p0 WHERE id = @p1", Now(), itemId);
		}
	}
}
