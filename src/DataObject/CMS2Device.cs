/*
 * Builds UDP command packets with a fixed layout and broadcasts them. Each derived class supplies
 * its port and a payload from getPacketData, and Send appends that payload to a header built from
 * the shared addressing fields. Both parts are assembled as strings of hex digits, padded on the
 * right and turned into bytes by GetBytes. The header is at least 27 bytes, and the payloads in
 * these files are at least 50. The packet is built only inside Send, so every property must be set
 * before calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMSWinService.DataObject
{
    internal abstract class CMS2Device : IDisposable
    {
        public enum ACK
        {
            YES = 0,
            NO = 1
        };

        public enum Type
        {
            MAC = 0,
            DeviceID = 1
        };

        /// <summary>
        /// Defaults are the no-ack marker, MAC addressing, source ID "0", source type 0 and a data
        /// length of 30. The serial number is drawn once per object, from 1 up to int.MaxValue - 1.
        /// </summary>
        public CMS2Device()
        {
            eACK = ACK.NO;
            iSerialNo = new RealRandom().Next(1, int.MaxValue);
            eType = Type.MAC;
            sSourceMACorID = "0";
            iSourceType = 0;
            iDataLength = 30;
        }

        public ACK eACK { get; set; }

        private int iSerialNo { get; set; }

        public Type eType { get; set; }

        private string sSourceMACorID { get; set; }

        public string sDestanceMACorID { get; set; }

        private int iSourceType { get; set; }

        public int iDestanceType { get; set; }

        public int iSourceSubID { get; set; }

        public int iDestanceSubID { get; set; }

        public int iDestanceSubType { get; set; }

        /// <summary>
        /// Written into the header as two hex digits, so the default 30 becomes "1e". A value over
        /// 255 produces more digits and shifts every later header field.
        /// </summary>
        public int iDataLength { get; set; }

        /// <summary>
        /// Copies the header first and then the payload into a new array, without modifying either
        /// input.
        /// </summary>
        private byte[] Combine(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }

        /// <summary>
        /// Builds the packet once and sends the same bytes cnt times. It pauses via
        /// Common.ThreadSleep(300) after each send and ThreadSleep(500) at the end, so a cnt of 0
        /// sends nothing but still waits. An empty Service1.BroadcastIP falls back to the limited
        /// broadcast address.
        /// </summary>
        public void Send(int cnt = 1)
        {
            var _ip = string.IsNullOrEmpty(Service1.BroadcastIP) ? "255.255.255.255" : Service1.BroadcastIP;
            var _packet = Combine(getPacketHead(), getPacketData());
            var _uss = new UDPTools.UdpSocketSender(_ip, iCanbusPort);
            for (int i = 0; i < cnt; i++)
            {
                _uss.Send(_packet);
                Common.ThreadSleep(300);
            }
            Common.ThreadSleep(500);
        }

        /// <summary>
        /// Used as the UDP destination port. Several payloads also write it as their first four hex
        /// digits, for example 41216 as "a100".
        /// </summary>
        public abstract int iCanbusPort { get; set; }

        /// <summary>
        /// Throws ArgumentException for an empty string or one longer than two characters. Non-hex
        /// characters make byte.Parse throw FormatException.
        /// </summary>
        private byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }

        /// <summary>
        /// Reads the string two characters at a time, so "0B07" becomes { 0x0B, 0x07 }. The length
        /// is halved with integer division, so an odd trailing character is dropped.
        /// </summary>
        protected byte[] GetBytes(string HexString)
        {
            HexString = HexString.Replace(":", "-");

            byte[] bytes = new byte[HexString.Length / 2];
            string hex;
            int j = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                hex = new String(new Char[] { HexString[j], HexString[j + 1] });
                bytes[i] = HexToByte(hex);
                j = j + 2;
            }
            return bytes;
        }

        /// <summary>
        /// Header order is ack marker, serial (8 digits), addressing type, source (16 digits),
        /// destination, then source type, destination type, source sub-ID, destination sub-ID and
        /// data length at two digits each.
        /// </summary>
        private byte[] getPacketHead()
        {
            List<string> _packet = new List<string>();
            // The default branch is reached only when eACK holds an integer outside the two
            // defined values.
            switch (eACK)
            {
                case ACK.YES:
                    _packet.Add("59");
                    break;

                case ACK.NO:
                    _packet.Add("4E");
                    break;

                default:
                    _packet.Add("43");
                    break;
            }
            // The serial is written as 8 hex digits, so 305419896 gives "12345678".
            _packet.Add(Convert.ToString(iSerialNo, 16).PadLeft(8, '0'));

            switch (eType)
            {
                case Type.MAC:
                    _packet.Add("00");
                    break;

                case Type.DeviceID:
                    _packet.Add("08");
                    break;
            }

            // Dashes are stripped and the ID is left-padded to 16 digits, so the default "0"
            // becomes sixteen zeros.
            _packet.Add(sSourceMACorID.Replace("-", "").PadLeft(16, '0'));

            // With MAC addressing, or the "*" wildcard, the destination goes out as 16 hex digits
            // with dashes removed and "*" turned into zeros. For example, "*" alone becomes
            // sixteen zeros.
            if (eType == Type.MAC || (sDestanceMACorID == "*"))
            {
                _packet.Add(sDestanceMACorID.Replace("-", "").Replace("*", "0").PadLeft(16, '0'));
            }
            else
            {
                // Otherwise the ID is left-padded to 8 characters and each character is written as
                // its character code in hex, while a "*" becomes "00". For example, "12" becomes
                // "00000012" and then "3030303030303132".
                foreach (Char c in sDestanceMACorID.PadLeft(8, '0').ToCharArray())
                {
                    if (c.Equals('*'))
                    {
                        _packet.Add("00");
                    }
                    else
                    {
                        int a = Convert.ToInt32(c);
                        string hexValue = String.Format("{0:X}", a);
                        _packet.Add(hexValue);
                    }
                }
            }

            _packet.Add(Convert.ToString(iSourceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iSourceSubID, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubID, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDataLength, 16).PadLeft(2, '0'));
            // PadRight only extends the string, so a header longer than 54 digits is not cut and
            // pushes the payload further along.
            string _data = String.Join("", _packet).PadRight(54, '0');
            return GetBytes(_data);
        }

        public abstract byte[] getPacketData();

        public void Dispose()
        {
        }
    }
}
