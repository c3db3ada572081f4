using System;

namespace CMSWinService.UDPTools
{
    /// <summary>
    /// One datagram received by UdpSocketHoster.
    /// </summary>
    public class RecieveDataEventArgs : EventArgs
    {
        public RecieveDataEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
