/*
 * Card-key payload for port 41488. It is a fixed "0B07", then two zero bytes and twelve 0xFF
 * bytes, then sKey inserted as raw text, padded to at least 100 digits. sKey is parsed in pairs,
 * so it must be an even-length hex string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceCardKey : CMS2Device
    {
        public CMS2DeviceCardKey()
        {
            iCanbusPort = 41488;
        }

        public override int iCanbusPort { get; set; }

        public string sKey { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add("0B07");
            _packet.Add("00 00 ff ff ff ff ff ff ff ff ff ff ff ff".Replace(" ", ""));
            _packet.Add(sKey);
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
