/*
 * End-of-transfer payload for port 41218. It carries only the port, destination type and sub-type
 * and the file ID, which makes 12 hex digits followed by zeros up to 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceFileTransEnd : CMS2Device
    {
        public CMS2DeviceFileTransEnd()
        {
            iCanbusPort = 41218;
        }

        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        public int iFileID { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            // The port goes first as four hex digits, so 41218 gives "a102". Lowercase is accepted
            // because GetBytes parses hex case-insensitively.
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iFileID, 16).PadLeft(4, '0'));
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
