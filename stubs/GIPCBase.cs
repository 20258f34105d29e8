// Stand-in for GIPCBase of the inter-process messaging library (namespace GIPC) that the
// deployment agent uses; that library is not part of this project and no registry serves it.
// Only what Program.SetHostedPackageSignal names: the protocols a hosted package is signalled by.
namespace GIPC
{
    public abstract class GIPCBase
    {
        public enum Protocols
        {
            NamedPipe,
        }
    }
}
