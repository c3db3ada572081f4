using System.Net;

namespace GigaTech.CMS.Kernel.ExtensionMethod
{
    public static class IPAddressExtensions
    {
        /// <summary>
        /// The address with every host bit of the subnet mask set: 127.0.0.1 with 255.0.0.0 gives
        /// 127.255.255.255.
        /// </summary>
        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();
            byte[] broadcast = new byte[addressBytes.Length];
            for (int i = 0; i < broadcast.Length; i++)
            {
                broadcast[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
            }
            return new IPAddress(broadcast);
        }
    }
}
