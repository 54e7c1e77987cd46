/*
 * Holds one network interface's IP address, Ethernet flag and liveness flag.
 */
using System.Net.NetworkInformation;

namespace SolvoNo
{
    public class DeviceNetInfo
    {
        public string _IP = string.Empty;
        public bool _IsEthernet;
        public bool _IsAlive;
    }
}
