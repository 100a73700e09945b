/*
 * Makes the installed service process run under the LocalSystem account.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace SnmpAgent
{
  [RunInstaller(true)]
  public sealed class SnmpServiceInstallerProcess : ServiceProcessInstaller
  {
    public SnmpServiceInstallerProcess()
    {
      this.Account = ServiceAccount.LocalSystem;
    }
  }
}
