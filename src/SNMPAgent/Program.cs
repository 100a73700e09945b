/*
 * Runs a BRARITIAService until the process gets Ctrl+C or SIGTERM, then stops it. Init reads the
 * main and SNMP configuration, creates the database schema and starts the HTTP server with a
 * license check. When that check passes, it also loads the device data. Periodic uploads use one
 * shared one-shot timer: Init creates it unarmed, ScheduleUpload arms it, and UploadByTimer arms
 * it again after each upload. ScheduleUpload therefore must not run before Init has created
 * uploadTimer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using AppServerBase.HttpServer;
using AppServerBase.Logger;
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.Utils;

namespace SNMPAgent
{
    public class Program
    {
        private static HTTPServer httpServer;
        /// <summary>
        /// One-shot timer; it fires only after ScheduleUpload gives it a due time.
        /// </summary>
        private static Timer uploadTimer;

        /// <summary>
        /// The service host's part: start the service, wait for Ctrl+C or SIGTERM, stop it.
        /// </summary>
        static void Main(string[] args)
        {
            BRARITIAService service = new BRARITIAService();
            service.Start();
            // Setting context.Cancel to true stops the runtime's default termination on the
            // signal, so Wait returns and service.Stop still runs.
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            {
                stop.Wait();
            }
            service.Stop();
        }

        public static void Init()
        {
            ServerConfig.ReadMainConf();
            SNMPConfigControl.ReadConfiguraion();
            new DBBase().CreateSchema();

            httpServer = new HTTPServer(typeof(Program).Assembly);
            httpServer.SetCheckLicenseMethod(License.License.CheckLicense);
            httpServer.Start(ServerConfig.ConfData.HttpServerDomain);
            ServerLog.LogInfo("Сервер запущен: " + ServerConfig.ConfData.HttpServerDomain);

            // The HTTP server runs even without a valid license; only the device data load is
            // skipped.
            if (License.License.CheckLicense())
                DevicesModel.InitData();

            // No due time is given here, so the timer stays idle until ScheduleUpload calls
            // Change.
            uploadTimer = new Timer(UploadByTimer);
            ScheduleUpload();
        }

        /// <summary>
        /// UploadHours is read again before each wait, so a value set by config/setGlobal applies
        /// from the next upload on; 0 stops the uploads.
        /// </summary>
        private static void ScheduleUpload()
        {
            float hours = ServerConfig.ConfData.UploadHours;
            // An infinite period makes each arming fire once, counted from the end of the previous
            // upload, so uploads never overlap; for example, 0.5 hours means 30 minutes after the
            // last upload finished.
            if (hours > 0)
                uploadTimer.Change(TimeSpan.FromHours(hours), Timeout.InfiniteTimeSpan);
        }

        private static void UploadByTimer(object state)
        {
            try
            {
                DevicesModel.UploadData();
            }
            catch (Exception e)
            {
                ServerLog.LogError(e.Message);
            }
            // The timer is re-armed even after a failed upload, because an exception would
            // otherwise end the upload cycle.
            ScheduleUpload();
        }
    }
}
