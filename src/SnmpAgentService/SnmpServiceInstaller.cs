/*
 * Registers the service under the same name that SnmpService uses, with automatic start. It starts
 * the service right after installation. AssemblyInstaller finds it through RunInstaller(true).
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace SnmpAgent
{
  [RunInstaller(true)]
  public sealed class SnmpServiceInstaller : ServiceInstaller
  {
    public SnmpServiceInstaller()
    {
      this.ServiceName = "Draberia SNMP Agent";
      this.DisplayName = "Draberia SNMP Agent";
      this.Description = "Sends SNMP traps for System Status errors";
      this.StartType = ServiceStartMode.Automatic;

      this.AfterInstall += (sender, e) => {
        // The controller looks the service up by ServiceName, so this name must match the one
        // SnmpService sets.
        using (var sc = new ServiceController(this.ServiceName)) {
          sc.Start();
        }
      };
    }
  }
}
