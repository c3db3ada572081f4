/*
 * File-request payload for port 41232. It holds the port ("a110"), destination type and sub-type,
 * file ID, then the file name as ASCII hex, padded to at least 100 digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceFileTransRequest : CMS2Device
    {
        public CMS2DeviceFileTransRequest()
        {
            iCanbusPort = 41232;
        }

        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        public int iFileID { get; set; }

        public string sFileName { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iFileID, 16).PadLeft(4, '0'));
            // The fixed fields take 12 digits, so names of up to 44 characters stay within the
            // 100-digit block. Non-ASCII characters are encoded as "?" by Encoding.ASCII.
            Byte[] _enc = Encoding.ASCII.GetBytes(sFileName);
            _packet.Add(BitConverter.ToString(_enc).Replace("-", ""));
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
