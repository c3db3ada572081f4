/*
 * File-chunk payload for port 41217. It holds the port, destination type and sub-type, file ID,
 * packet number (8 digits), the chunk length as two hex digits, then the chunk bytes as hex,
 * padded to at least 100 digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceFileTransContent : CMS2Device
    {
        public CMS2DeviceFileTransContent()
        {
            iCanbusPort = 41217;
        }

        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        public int iFileID { get; set; }

        public int iPacketNo { get; set; }

        public Byte[] bContent { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iFileID, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iPacketNo, 16).PadLeft(8, '0'));
            // The fixed fields take 22 digits (4+2+2+4+8+2), leaving room for 39 content bytes in
            // the 100-digit block. A chunk over 255 bytes needs more than two length digits and
            // shifts the content. A null bContent throws here.
            _packet.Add(Convert.ToString(bContent.Length, 16).PadLeft(2, '0'));
            _packet.Add(BitConverter.ToString(bContent).Replace("-", ""));
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
