/*
 * Pass-result payload for port 41488. It holds "0B01", destination type and sub-type, twelve 0xFF
 * bytes, the card number as ASCII hex, and the action time as six one-byte fields. A zero byte,
 * the action text and the reason text follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DevicePassResult : CMS2Device
    {
        public CMS2DevicePassResult()
        {
            iCanbusPort = 41488;
        }

        public override int iCanbusPort { get; set; }

        public string sCardNo { get; set; }

        public DateTime dActionDateTime { get; set; }

        public string sAction { get; set; }

        public string sReason { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add("0B01");
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            _packet.Add("ff ff ff ff ff ff ff ff ff ff ff ff".Replace(" ", ""));
            _packet.Add(BitConverter.ToString(Encoding.ASCII.GetBytes(sCardNo)).Replace("-", ""));
            // Each time part is written as a hex byte, so a year 24 past 2000 gives "18" and hour
            // 13 gives "0d". A year before 2000 gives a negative number, whose hex form has eight
            // digits.
            _packet.Add(Convert.ToString(dActionDateTime.Year - 2000, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Month, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Day, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Hour, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Minute, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(dActionDateTime.Second, 16).PadLeft(2, '0'));
            _packet.Add("00");
            // Action and reason are padded on the right only to 2 and 50 digits, and longer text
            // is not cut. With an n-character card number, the payload is at least 98 + 2n digits,
            // so the final pad to 100 matters only when the card number is empty.
            _packet.Add(BitConverter.ToString(Encoding.ASCII.GetBytes(sAction)).Replace("-", "").PadRight(2, '0'));
            _packet.Add(BitConverter.ToString(Encoding.ASCII.GetBytes(sReason)).Replace("-", "").PadRight(50, '0'));
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }
    }
}
