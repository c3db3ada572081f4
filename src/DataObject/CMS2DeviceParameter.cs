/*
 * Builds parameter-command payloads for port 41472. A fixed block of port, destination type and
 * sub-type, command, data type, length and address always comes first. A value follows only for
 * ReceiveFromMPC001 with Text, ValueRange or Option data. Text may have its digits widened, then
 * is encoded as GB2312 after simplified mapping or as Big5 after traditional mapping, depending on
 * eDeviceLanguage. Numeric values are written in hex, sized by iLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CMSWinService.DataObject
{
    internal class CMS2DeviceParameter : CMS2Device
    {
        public CMS2DeviceParameter()
        {
            iCanbusPort = 41472;
            // With the default length of 1, a numeric value takes two hex digits unless the caller
            // changes iLength.
            iLength = 1;
        }

        public override int iCanbusPort { get; set; }

        private int CanbusMachineType { get; set; }

        public enum CmdType
        {
            ReceiveFromMPC001 = 0,
            ParameterRequest = 1,
            Reboot = 2,
            ResetToDefault = 3,
            DeleteRecord = 4,
            DeleteTalkRecord = 5,
            LoadSystemInfo = 6,
            SystemInformation = 7,
            ForamtSDCard = 8,
            LoadStatusFromFile = 9,
            LanguageSet = 10,
            SaveSystemStatus = 11
        };

        public enum DataType
        {
            Text = 0,
            ValueRange = 1,
            Option = 2,
            OptionValue = 3,
            Checked = 4,
            ArrayHalfByteValue = 5
        }

        public enum Language
        {
            TraditionalChinese = 0,
            SimplifiedChinese = 1
        };

        public CmdType eCmdType { get; set; }

        public DataType eDataType { get; set; }

        public int iLength { get; set; }

        public int iAddress { get; set; }

        public string sValue { get; set; }

        public Language eDeviceLanguage { get; set; }

        public bool Convert2Wide { get; set; }

        public override byte[] getPacketData()
        {
            List<string> _packet = new List<string>();
            _packet.Add(Convert.ToString(iCanbusPort, 16).PadLeft(4, '0'));
            _packet.Add(Convert.ToString(iDestanceType, 16).PadLeft(2, '0'));
            _packet.Add(Convert.ToString(iDestanceSubType, 16).PadLeft(2, '0'));
            // Every defined CmdType and DataType value is below 16, so each gives one unpadded hex
            // digit and together they fill one byte. For example, Reboot with Option gives "22". A
            // value of 16 or more would add a digit and misalign every later field.
            _packet.Add(Convert.ToString((int)eCmdType, 16));
            _packet.Add(Convert.ToString((int)eDataType, 16));
            _packet.Add(Convert.ToString(iLength, 16).PadLeft(2, '0'));
            // Length (2 digits) and address (4 digits) complete the fixed block of 16 digits,
            // which is 8 bytes.
            _packet.Add(Convert.ToString(iAddress, 16).PadLeft(4, '0'));

            // Only ReceiveFromMPC001 adds a value. Other commands, and the OptionValue, Checked
            // and ArrayHalfByteValue data types, send just the fixed block followed by zeros.
            switch (eCmdType)
            {
                case CmdType.ReceiveFromMPC001:
                    switch (eDataType)
                    {
                        case DataType.Text:
                            var _enc = new Byte[0];
                            var _halfWide = sValue;
                            // With Convert2Wide set, only characters that char.IsNumber accepts
                            // become full width, so "A1" becomes "A１" and letters stay narrow.
                            if (Convert2Wide)
                            {
                                var _wideString = "";
                                for (int i = 0; i < _halfWide.Length; i++)
                                {
                                    string _item = _halfWide.Substring(i, 1);
                                    _wideString += char.IsNumber(_item, 0) ? Microsoft.VisualBasic.Strings.StrConv(_item, Microsoft.VisualBasic.VbStrConv.Wide) : _item;
                                }
                                _halfWide = _wideString;
                            }

                            // SimplifiedChinese uses GB2312 after simplified mapping. Every other
                            // value, including the default TraditionalChinese, uses Big5 after
                            // traditional mapping.
                            switch (eDeviceLanguage)
                            {
                                case Language.SimplifiedChinese:
                                    if ((iDestanceType == 0x65 && iDestanceSubType == 0x01))
                                    {//DeviceName需要特別處理
                                        // For destination type 0x65 sub-type 0x01, each character
                                        // is encoded separately and appended straight to the
                                        // packet. Characters outside U+4E00 to U+9FFF get a "01"
                                        // prefix when iAddress is below 0xF000, so "A" at address
                                        // 0x10 gives "01" then "41". _enc stays empty here, so the
                                        // later append adds nothing.
                                        int u4e00 = Convert.ToInt32("4e00", 16);
                                        int u9fff = Convert.ToInt32("9fff", 16);
                                        for (int i = 0; i < _halfWide.Length; i++)
                                        {
                                            string _item = _halfWide.Substring(i, 1);
                                            int unicode = char.ConvertToUtf32(_item, 0);
                                            if (unicode < u4e00 || unicode > u9fff)
                                            {
                                                if(iAddress<0xf000)
                                                    _packet.Add("01");
                                            }
                                            _packet.Add(BitConverter.ToString(Encoding.GetEncoding("gb2312").GetBytes(ToSimplified(_item))).Replace("-", ""));
                                        }
                                    }
                                    else
                                    {
                                        _enc = Encoding.GetEncoding("gb2312").GetBytes(ToSimplified(_halfWide));
                                    }
                                    break;

                                default:
                                    _enc = Encoding.GetEncoding("big5").GetBytes(ToTraditional(_halfWide));
                                    break;
                            }

                            _packet.Add(BitConverter.ToString(_enc).Replace("-", ""));
                            break;

                        case DataType.ValueRange:
                        case DataType.Option:
                            // Parses sValue as decimal and writes it in hex, left-padded to
                            // iLength bytes, so "300" with iLength 2 gives "012c". A value too
                            // wide for iLength is not truncated, and non-numeric text makes
                            // Int32.Parse throw.
                            _packet.Add(Convert.ToString(Int32.Parse(sValue), 16).PadLeft(iLength * 2, '0'));
                            break;
                    }
                    break;
            }

            string _data = String.Join("", _packet).PadRight(100, '0');
            return GetBytes(_data);
        }

        internal const int LOCALE_SYSTEM_DEFAULT = 0x0800;
        internal const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        internal const int LCMAP_TRADITIONAL_CHINESE = 0x04000000;
        [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal static extern int LCMapString(int Locale, int dwMapFlags, string lpSrcStr, int cchSrc, [System.Runtime.InteropServices.Out()] string lpDestStr, int cchDest);

        private static string ToSimplified(string pSource)
        {
            string target = new string(' ', pSource.Length);
            // Fills a space-filled buffer of the input's length using the simplified-Chinese flag,
            // in the same way as the helper in CMS2DeviceMessage.
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_SIMPLIFIED_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }

        //简体转繁体
        private static string ToTraditional(string pSource)
        {
            // Same buffer scheme, using the traditional-Chinese mapping flag.
            string target = new string(' ', pSource.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_TRADITIONAL_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }

        /// <summary>
        /// Hides rather than overrides the base Dispose, so a call through a CMS2Device reference
        /// reaches the base method. Both bodies are empty.
        /// </summary>
        public new void Dispose()
        {
        }
    }
}
