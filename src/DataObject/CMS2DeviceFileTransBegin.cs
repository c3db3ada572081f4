/*
 * Start-of-transfer payload for port 41216. It holds the port, destination type and sub-type, file
 * ID (4 hex digits), packet count and file length (8 each), then the file name as ASCII hex. The
 * whole payload is padded to at least 100 digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceFileTransBegin : CMS2Device
    {
        public CMS2DeviceFileTransBegin()
        {
            iCanbusPort = 41216;
        }

        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        public int iFileID { get; set; }

        public int iPacketCount { get; set; }

        public int iFileLength { get; set; }

        public string sFileName { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iFileID, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iPacketCount, 16).PadLeft(8, '0'));
            _packet.Add(Convert.ToString(iFileLength, 16).PadLeft(8, '0'));
            // Each name character becomes two hex digits, and Encoding.ASCII turns non-ASCII
            // characters into "?". The fixed fields take 28 digits, so names of up to 36
            // characters stay within the 100-digit block, and longer names lengthen the packet.
            Byte[] _enc = Encoding.ASCII.GetBytes(sFileName);
            _packet.Add(BitConverter.ToString(_enc).Replace("-", ""));
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
