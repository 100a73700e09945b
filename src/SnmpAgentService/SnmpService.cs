/*
 * Windows service that runs a Java jar from PATH's java.exe in the service executable's directory.
 * Each non-empty stdout line from the jar goes to the Application event log with event id 100.
 * Each non-empty stderr line goes there with event id 200. On stop, a WMI query finds every direct
 * child process of the service and kills it. The event log source is the ServiceName, so
 * InitializeComponent has to set that name before the log is created.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Management;
using System.IO;

namespace SnmpAgent
{
  public class SnmpService : ServiceBase
  {
    private System.ComponentModel.IContainer components = null;
    private EventLog eventLog;

    public SnmpService()
    {
      InitializeComponent();
      // Automatic logging is off; start and stop entries are written explicitly with event id
      // 1000.
      this.AutoLog = false;
      eventLog = new EventLog("Application");
      eventLog.Source = this.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
      // PATH is split on ';' and directories that do not exist are skipped. The first file whose
      // lowercased path ends in \java.exe is taken, so with "C:\Tools;C:\Java\bin" a
      // C:\Java\bin\java.exe is found unless C:\Tools holds one first.
      var javaPath =
        ((Environment.GetEnvironmentVariable("PATH")
          .Split(";".ToCharArray())
          .Where(path => Directory.Exists(path))
          .SelectMany(path => Directory.GetFiles(path)))
          .Where(exe => exe.ToLower().EndsWith(@"\java.exe")))
          .FirstOrDefault();
      // Without java.exe, an error is logged and the service still reports a successful start.
      if (javaPath == null)
      {
        eventLog.WriteEntry("java.exe not found in system PATH", EventLogEntryType.Error);
      }
      else
      {
        var pInfo = new ProcessStartInfo() {
          FileName = javaPath,
          Arguments = "-jar SnmpAgent-jar-with-dependencies.jar",
          WorkingDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName,
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true };

        // Disposing the Process object does not end the java process; OnStop finds that process
        // later by its parent id.
        using (var p = Process.Start(pInfo)) {
          p.OutputDataReceived +=
            (sendingProcess, line) => {
              if (!string.IsNullOrEmpty(line.Data))
                eventLog.WriteEntry(line.Data, EventLogEntryType.Information, 100);
            };
          p.ErrorDataReceived +=
            (sendingProcess, line) => {
              if (!string.IsNullOrEmpty(line.Data))
                eventLog.WriteEntry(line.Data, EventLogEntryType.Information, 200);
            };
          p.BeginOutputReadLine();
          p.BeginErrorReadLine();
        }
        eventLog.WriteEntry("Service OnStart complete", EventLogEntryType.Information, 1000);
      }
    }

    /// <summary>
    /// On stop, terminate child processes.
    /// </summary>
    protected override void OnStop()
    {
      // Only processes whose ParentProcessID equals this service's id are matched, so
      // grandchildren started by the jar are not killed here.
      foreach (ManagementObject childProcess
        in new ManagementObjectSearcher(""
          + "Select * "
          + "From Win32_Process "
          + "Where ParentProcessID=" + Process.GetCurrentProcess().Id).Get()) {
        Process.GetProcessById(Convert.ToInt32(childProcess["ProcessID"])).Kill();
      }
      eventLog.WriteEntry("Service OnStop complete", EventLogEntryType.Information, 1000);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "Draberia SNMP Agent";
    }
  }
}
