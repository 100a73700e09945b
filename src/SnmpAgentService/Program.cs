/*
 * With no arguments, the process runs as a Windows service. "-i" installs it and "-u" uninstalls
 * it through the assembly's RunInstaller classes, and any other first argument does nothing. A
 * failed install is rolled back, and the error message is written to standard error.
 */
using System;
using System.Collections;
using Configuration = System.Configuration;

namespace SnmpAgent
{
  static class Program
  {
    static void Main(string[] args)
    {
      if (args.Length == 0) {
        System.ServiceProcess.ServiceBase.Run(new SnmpService());
      }
      else if (args[0] == "-i") {
        Install(true, args);
      }
      else if (args[0] == "-u") {
        Install(false, args);
      }
    }

    private static void Install(bool install, string[] args)
    {
      try {
        using (var inst = new Configuration.Install.AssemblyInstaller(typeof(Program).Assembly, args)) {
          IDictionary savedState = new Hashtable();
          // A new install context is used so that the command-line args are passed to the
          // installers.
          inst.UseNewContext = true;
          try {
            if (install) {
              inst.Install(savedState);
              inst.Commit(savedState);
            }
            else {
              inst.Uninstall(savedState);
            }
          }
          catch {
            // Errors from Rollback are ignored so that the original install error is the one
            // rethrown and reported.
            try {
              inst.Rollback(savedState);
            }
            catch { }
            throw;
          }
        }
      }
      catch (Exception ex) {
        Console.Error.WriteLine(ex.Message);
      }
    }
  }
}
