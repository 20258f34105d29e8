// Stand-in for HostedPackageMessage of the deployment agent (namespace ChilliAgent), the signal
// that the agent sends to a hosted package; the agent is not part of this project and no
// registry serves it. Only the members that Program.SetHostedPackageSignal uses.
using GIPC;

namespace ChilliAgent
{
    public class HostedPackageMessage
    {
        public enum MessageTypes
        {
            Text,
        }

        public string Identifier { get; set; }

        public GIPCBase.Protocols Protocol { get; set; }

        public MessageTypes MessageType { get; set; }

        /// <summary>
        /// The signal in plain text: protocol, message type and identifier joined by ':'
        /// </summary>
        public string Descriptor
        {
            get { return string.Join(":", Protocol, MessageType, Identifier); }
        }
    }
}
