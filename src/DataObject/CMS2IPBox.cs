/*
 * Builds a binary request packet for an IP box. getPacketData appends every field to a list as hex
 * text in wire order and joins the list into one string. GetBytes then turns each pair of hex
 * digits into one byte through HexToByte. Callers can set only the serial number, the MAC strings,
 * the sub IDs and the command; the other fields keep the values the constructor gives them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CMSWinService.DataObject
{
    class CMS2IPBox
    {
        public CMS2IPBox()
        {
            this.eACK = ACK.C;
            this.eType = Type.MAC;
            this.iVersion = 0;
            this.iDestanceType = 0;
            // Private fields set here are not assigned anywhere else in this class, so every
            // packet carries these values. The 4 equals the byte count of the two-byte command
            // plus the two one-byte type fields appended after DataLength.
            this.iDataLength = 4;
            this.iIMmType = 0;
            this.iIMsType = 0;
        }

        #region [ Proerpty ]
        private ACK eACK { get; set; }
        public int iSerialNo { get; set; }
        private Type eType { get; set; }
        /// <summary>
        /// Hex text with optional '-' separators, e.g. "00-11-22-33-44-55"; a null value makes
        /// getPacketData throw NullReferenceException when it calls Replace.
        /// </summary>
        public string sSourceMAC { get; set; }
        public string sDestanceMAC { get; set; }
        private int iVersion { get; set; }
        private int iDestanceType { get; set; }
        public int iSourceSubID { get; set; }
        public int iDestanceSubID { get; set; }
        private int iDataLength { get; set; }
        public Cmd eCmd { get; set; }
        private int iIMmType { get; set; }
        private int iIMsType { get; set; }
        #endregion

        #region [ Method ]
        /// <summary>
        /// Reads two characters per byte, and the byte count is Length / 2, so with an odd length
        /// the last character is dropped.
        /// </summary>
        protected byte[] GetBytes(string HexString)
        {
            byte[] bytes = new byte[HexString.Length / 2];
            string hex;
            int oddIndex = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                hex = new String(new Char[] { HexString[oddIndex], HexString[oddIndex + 1] });
                bytes[i] = HexToByte(hex);
                oddIndex += 2;
            }
            return bytes;
        }

        private byte HexToByte(string hex)
        {
            if (hex.Length > 2 || hex.Length <= 0)
                throw new ArgumentException("hex must be 1 or 2 characters in length");
            // Throws FormatException for non-hex text, e.g. a MAC written with ':' separators,
            // since only '-' is stripped before parsing.
            byte newByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return newByte;
        }

        /// <summary>
        /// With the default values and in-range inputs the result is 31 bytes:
        /// 1+4+1+8+8+1+1+1+1+1+2+1+1.
        /// </summary>
        public byte[] getPacketData()
        {
            #region [ 組資料 ]
            // The length of each field's hex text fixes its byte width. Convert.ToString(x, 16)
            // gives lowercase digits, e.g. serial 300 becomes "12c" and then "0000012c". A value
            // wider than its pad, such as a sub ID over 255, is not truncated and shifts every
            // later field.
            List<string> lst = new List<string>();

            // ACK : 1 byte
            switch (this.eACK)
            {
                case ACK.YES:
                    lst.Add("59");
                    break;
                case ACK.NO:
                    lst.Add("4E");
                    break;
                case ACK.C:
                default:
                    lst.Add("43");
                    break;
            }
            
            // SerialNo : 4 Byte
            lst.Add(Convert.ToString( this.iSerialNo , 16 ).PadLeft( 8 , '0'));

            // Type : 1 Byte
            switch (this.eType)
            {
                case Type.MAC:
                    lst.Add("00");
                    break;
                case Type.DeviceID:
                    lst.Add("08");
                    break;
            }
            
            // SourceMAC : 8 Bytes
            lst.Add( this.sSourceMAC.Replace("-", "").PadLeft( 16 ,'0') );
            
            // DestanceMAC : 8 Bytes
            if (this.eType == Type.MAC || this.sDestanceMAC == "*" )
            {
                // A "*" destination becomes all zeros: "*" turns into "0" and is padded to sixteen
                // '0' characters. A MAC such as "00-11-22-33-44-55" becomes "0000001122334455".
                lst.Add(this.sDestanceMAC.Replace("-", "").Replace("*","0").PadLeft( 16 , '0'));
            }
            else
            {
                // Emits the hex of each character's code, e.g. '5' gives "35", and a '*' gives
                // "00". Padding to at least 8 characters makes at least 8 bytes.
                foreach (char c in this.sDestanceMAC.PadLeft( 8 , '0').ToCharArray())
                {
                    if (c.Equals('*'))
                    {
                        lst.Add("00");
                    }
                    else
                    {
                        int iNum = Convert.ToInt32( c );
                        String sHex = String.Format("{0:X}", iNum);
                        lst.Add( sHex );
                    }
                }
            }

            // Verion<1byte>
            lst.Add( Convert.ToString( this.iVersion , 16 ).PadLeft( 2 , '0'));

            // DestanceType<1byte>
            lst.Add(Convert.ToString(this.iDestanceType, 16).PadLeft(2, '0'));

            // SourceSubID<1byte>
            lst.Add(Convert.ToString(this.iSourceSubID, 16).PadLeft(2, '0'));

            // DestanceSubID<1byte>
            lst.Add(Convert.ToString(this.iDestanceSubID, 16).PadLeft(2, '0'));

            // DataLength<1byte>
            lst.Add(Convert.ToString(this.iDataLength, 16).PadLeft(2, '0'));

            // IMCmd <2byte>
            switch (this.eCmd)
            {
                // A Cmd value not listed here appends nothing, so the packet is two bytes shorter.
                case Cmd.GetIPBox:
                    lst.Add("0D01");
                    break;
                case Cmd.GetIPBoxChilds:
                    lst.Add("0D02");
                    break;
            }

            // IMmType <1byte>
            lst.Add(Convert.ToString(this.iIMmType, 16).PadLeft(2, '0'));

            // IMsType <1byte>
            lst.Add(Convert.ToString(this.iIMsType, 16).PadLeft(2, '0'));

            // 組資料
            string sData = string.Join("", lst);
            #endregion

            return (GetBytes(sData));
        }
        #endregion

        #region [ enum ]
        /// <summary>
        /// The switch cases in getPacketData, not these numeric values, decide the bytes that are
        /// emitted.
        /// </summary>
        private enum ACK { YES = 0 , NO = 1 , C = 2 }
        private enum Type { MAC = 0 , DeviceID = 1}
        public enum  Cmd { GetIPBox = 0 , GetIPBoxChilds = 1 }
        #endregion
    }
}
