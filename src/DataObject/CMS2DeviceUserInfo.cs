/*
 * User-info payload for port 41488. It is laid out like the pass-result payload up to the zero
 * byte after the time. Then come the name as ASCII hex padded to at least 50 digits and three
 * four-character decimal fields, iOL, iRL and iPK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceUserInfo : CMS2Device
    {
        public CMS2DeviceUserInfo()
        {
            iCanbusPort = 41488;
        }

        public override int iCanbusPort { get; set; }

        public string sCardNo { get; set; }

        public DateTime dActionDateTime { get; set; }

        public string sName { get; set; }

        public int iOL { get; set; }

        public int iRL { get; set; }

        public int iPK { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add("0B02");
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add("ff ff ff ff ff ff ff ff ff ff ff ff".Replace(" ", ""));
            _packet.Add(BitConverter.ToString(Encoding.ASCII.GetBytes(sCardNo)).Replace("-", ""));
            _packet.Add(Convert.ToString(dActionDateTime.Year - 2000, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Month, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Day, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Hour, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Minute, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Second, 16).PadLeft(2, '0'));
            _packet.Add("00");
            _packet.Add(BitConverter.ToString(Encoding.ASCII.GetBytes(sName)).Replace("-", "").PadRight(50, '0'));
            // These three values are written in decimal but then parsed in pairs by GetBytes as
            // hex, so 1234 becomes the bytes 0x12 0x34. A value over 9999 adds digits, and a
            // negative value puts "-" into the string, which makes GetBytes throw.
            _packet.Add(iOL.ToString().PadLeft(4, '0'));
            _packet.Add(iRL.ToString().PadLeft(4, '0'));
            _packet.Add(iPK.ToString().PadLeft(4, '0'));
            // The fields already reach at least 108 digits (32 + 12 + 2 + 50 + 12, plus the card
            // number), so this padding never adds anything.
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
