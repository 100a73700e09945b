// Stand-in for the PeterKottas.DotNetCore.WindowsService package (not served): only the service
// interface that BRARITIAService implements. Its host is not rebuilt; SNMPAgent.Program does its part.
namespace PeterKottas.DotNetCore.WindowsService.Interfaces
{
    public interface IMicroService
    {
        void Start();
        void Stop();
    }
}
