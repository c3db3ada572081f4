/*
 * Builds display-message payloads whose layout depends on iCanbusPort, which the constructor
 * leaves at 0 for the caller to set. For the text-display ports, the sValue setter does the
 * preparation. It splits the text on "|", widens characters outside the CJK ideograph range, and
 * cuts each line into 15-character rows padded with ideographic spaces in sValueList.
 * getPacketData then encodes those rows as GB2312 after simplified-Chinese mapping through the
 * Windows LCMapString call. Other ports either copy sValue verbatim or send only the leading
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceMessage : CMS2Device
    {
        public CMS2DeviceMessage()
        {
        }

        /// <summary>
        /// A port left at 0 matches no case in getPacketData, so only the port and destination
        /// fields are sent.
        /// </summary>
        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        /// <summary>
        /// Holds the 15-character rows that getPacketData encodes. Only the sValue setter fills it.
        /// </summary>
        private List<string> sValueList = new List<string>();
        private string _value = "";

        public string sValue
        {
            get
            {
                return _value;
            }
            set
            {
                // Rows are built only if iCanbusPort already equals 41729 or 0xa110 when sValue is
                // assigned, so set the port first. sValueList is never cleared, so each assignment appends
                // more rows.
                if (iCanbusPort == 41729 || iCanbusPort == 0xa110)
                {
                    // Each "|"-separated segment starts a new row. An empty segment still produces
                    // one row of fifteen U+3000 spaces, because its row count of 0 takes the else
                    // branch.
                    foreach (var _rowValue in value.Split('|'))
                    {
                        var _halfWide = "";
                        int u4e00 = Convert.ToInt32("4e00", 16);
                        int u9fff = Convert.ToInt32("9fff", 16);
                        for (int i = 0; i < _rowValue.Length; i++)
                        {
                            // A surrogate pair is taken as one two-character item, and i is
                            // advanced past its low half so that ConvertToUtf32 sees a whole code
                            // point.
                            string _item = char.IsSurrogatePair(_rowValue, i) ? _rowValue.Substring(i++, 2) : _rowValue.Substring(i, 1);
                            int unicode = char.ConvertToUtf32(_item, 0);
                            // Characters outside U+4E00 to U+9FFF, such as "A" or "1", are
                            // converted by VB StrConv Wide to their full-width forms, for example
                            // "Ａ". CJK ideographs are kept as they are.
                            if (unicode < u4e00 || unicode > u9fff)
                            {
                                _halfWide += Microsoft.VisualBasic.Strings.StrConv(_item, Microsoft.VisualBasic.VbStrConv.Wide);
                            }
                            else
                            {
                                _halfWide += _item;
                            }
                        }
                        var _rowWideValue = _halfWide;
                        // The row count is the length divided by 15, rounded up. A 20-character
                        // line gives 2 rows: the first 15 characters, then the last 5 followed by
                        // ten U+3000 spaces.
                        Int16 _rowCnt = Convert.ToInt16(Math.Ceiling(((double)_rowWideValue.Length) / 15));
                        if (_rowCnt > 1)
                        {
                            for (int i = 0; i < _rowCnt; i++)
                            {
                                sValueList.Add(_rowWideValue.Substring((i * 15), ((i + 1) == _rowCnt && (_rowWideValue.Length % 15) > 0 ? _rowWideValue.Length % 15 : 15)).PadRight(15, '　'));
                            }
                        }
                        else
                        {
                            sValueList.Add(_rowWideValue.PadRight(15, '　'));
                        }
                    }

                    // Sets iDataLength to the number of rows now in sValueList, which the header
                    // sends as two hex digits.
                    iDataLength = sValueList.Count;
                }

                // The raw text is kept for the 0xa320 and 0xa330 cases, which send it unchanged.
                _value = value;
            }
        }

        public enum Language
        {
            TraditionalChinese = 0,
            SimplifiedChinese = 1
        };

        public Language eDeviceLanguage { get; set; }

        public bool Convert2Wide { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            switch (iCanbusPort)
            {
                case 0xa301://41729
                case 0xa110:
                    _packet.Add("01");//延長顯示裝置數
                    // Each row is encoded one character at a time as GB2312 after simplified
                    // mapping, followed by a "0000" separator, and a final "0000" ends the list.
                    // GB2312 gives two bytes per full-width character it contains, so a full row
                    // takes 64 digits. Two or more rows therefore push the payload past the
                    // 100-digit pad.
                    foreach (var _item in sValueList)
                    {
                        var _enc = "";
                        for (int i = 0; i < _item.Length; i++)
                        {
                            string _char = _item.Substring(i, 1);
                            _enc += BitConverter.ToString(Encoding.GetEncoding("gb2312").GetBytes(ToSimplified(_char))).Replace("-", "");
                        }
                        _packet.Add(_enc);
                        _packet.Add("0000");
                    }
                    _packet.Add("0000");
                    break;

                // sValue is inserted as raw text and parsed in pairs, so it must already be an
                // even-length hex string.
                case 0xa320://41760
                    _packet.Add(sValue);
                    break;

                case 0xa330://41776
                    _packet.Add(sValue);
                    break;

                // These ports, and any port not listed, send only the port and destination fields
                // followed by zero padding.
                case 0xa300://41728
                    break;

                case 0xa340://41792
                    break;

                case 0xa370://41840
                    break;
            }
            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }

        /// <summary>
        /// Returns true when the first GB2312 byte is 176 to 247 (0xB0 to 0xF7) and the second is
        /// 160 to 254 (0xA0 to 0xFE). Only the first two bytes are checked, and input encoding to
        /// one byte or none, such as an ASCII letter, gives false.
        /// </summary>
        public bool IsGBCode(String word)
        {
            byte[] bytes = Encoding.GetEncoding("GB2312").GetBytes(word);
            if (bytes.Length <= 1)//如果表示为null或一个字符，也是非汉字
            {
                return false;
            }
            else
            {
                byte byte1 = bytes[0];
                byte byte2 = bytes[1];
                if (byte1 >= 176 && byte1 <= 247 && byte2 >= 160 && byte2 <= 254)
                {//判断是否是GB2312
                    return true;
                }
                else
                {//如果不是GB2312字符那么也是非汉字
                    return false;
                }
            }
        }

        internal const int LOCALE_SYSTEM_DEFAULT = 0x0800;
        internal const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        internal const int LCMAP_TRADITIONAL_CHINESE = 0x04000000;
        /// <summary>
        /// LCMapString writes the mapped text into the buffer passed as lpDestStr. Both helpers
        /// ignore its return value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal static extern int LCMapString(int Locale, int dwMapFlags, string lpSrcStr, int cchSrc, [System.Runtime.InteropServices.Out()] string lpDestStr, int cchDest);

        /// <summary>
        /// Allocates a string of spaces with the input's length, lets LCMapString fill it using the
        /// simplified-Chinese flag, and returns it. The result therefore always has the input's
        /// length.
        /// </summary>
        private static string ToSimplified(string pSource)
        {
            string target = new string(' ', pSource.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_SIMPLIFIED_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }

        //简体转繁体
        private static string ToTraditional(string pSource)
        {
            // Uses the same buffer scheme as ToSimplified, with the traditional-Chinese mapping
            // flag instead.
            string target = new string(' ', pSource.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_TRADITIONAL_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }
    }
}
