/*
 * Static helpers for the service: conversion between simplified and traditional Chinese through
 * the Win32 LCMapString call, DES encryption of strings to and from Base64, a self-pruning MySQL
 * debug log, and device messaging. The TCP exchange sends one UTF-8 command, waits, and reads back
 * whatever reply arrives. The broadcast methods first send a JSON envelope through
 * Service1.Broadcaster on the local segment. They then start a thread in which
 * SendToBroadcastProxy asks one device in each other segment listed in system_device_tree to
 * rebroadcast it, using that same TCP exchange.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CMSWinService
{
    public class Common
    {
        internal const int LOCALE_SYSTEM_DEFAULT = 2048;   //系统默认
        internal const int LCMAP_SIMPLIFIED_CHINESE = 33554432;  //转为简体中文
        internal const int LCMAP_TRADITIONAL_CHINESE = 67108864; //转为繁体中文
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int LCMapString(int Locale, int dwMapFlags, string lpSrcStr, int cchSrc, [Out] String lpDestStr, int cchDest);

        #region 转简体中文，简直是神技 （二）
        /// <summary>
        /// 转为简体中文
        /// </summary>
        /// <param name="pSource">源文本</param>
        public static string ToSimplified(string pSource)
        {
            // target is a buffer of spaces as long as the source, and LCMapString writes the
            // converted characters into it through the [Out] string; the return value is not
            // checked, and a null pSource throws at pSource.Length.
            string target = new string(' ', pSource.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_SIMPLIFIED_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }
        #endregion
        #region 转繁体中文，简直是神技 （一）
        /// <summary>
        /// 转为繁体中文
        /// </summary>
        /// <param name="pSource">源文本</param>
        public static string ToTraditional(string pSource)
        {
            string target = new string(' ', pSource.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_TRADITIONAL_CHINESE, pSource, pSource.Length, target, pSource.Length);
            return target;
        }
        #endregion

        #region 密碼
        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string desEncryptBase64(string source)
        {
            // Uses the provider's default CBC mode and PKCS7 padding; key and IV are 8 ASCII bytes
            // each, the size DES needs, and must match those in desDecryptBase64 for a round trip.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            byte[] key = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
            byte[] iv = System.Text.Encoding.ASCII.GetBytes("CHANGEIV");

            //這個是源要加密的字
            byte[] dataByteArray = System.Text.Encoding.UTF8.GetBytes(source);

            des.Key = key;
            des.IV = iv;
            string encrypt = "";
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(dataByteArray, 0, dataByteArray.Length);
                    // FlushFinalBlock writes the padded last block before ms is read; for example,
                    // a 5-byte UTF-8 input pads to 8 bytes of ciphertext, which Base64 turns into
                    // 12 characters.
                    cs.FlushFinalBlock();
                    encrypt = Convert.ToBase64String(ms.ToArray());
                }
            }
            return encrypt;
        }

        public static string desDecryptBase64(string encrypt)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            byte[] key = System.Text.Encoding.ASCII.GetBytes("CHANGEME");
            byte[] iv = System.Text.Encoding.ASCII.GetBytes("CHANGEIV");

            des.Key = key;
            des.IV = iv;
            // Invalid Base64 throws here, and input whose padding does not check out after
            // decryption can throw a CryptographicException at FlushFinalBlock; nothing is caught.
            byte[] encryptByteArray = System.Convert.FromBase64String(encrypt);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(encryptByteArray, 0, encryptByteArray.Length);
                    cs.FlushFinalBlock();
                    return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
        #endregion

        /// <summary>
        /// Inserts logInfo and then deletes rows whose LogTime is more than one month old, so the
        /// table is trimmed on every write; any database error is swallowed, so logging never
        /// throws.
        /// </summary>
        public static void WriteDebugLog(string logInfo)
        {
            try
            {
                MySqlParameter[] mySqlParameter = { new MySqlParameter("@logInfo", logInfo) };
                SqlTools.ExecuteNonQuery("Insert Into system_debug_log (LogInfo) Values(@logInfo)", false, mySqlParameter);
                SqlTools.ExecuteScalar("Delete From system_debug_log Where DATE_ADD(LogTime, INTERVAL 1 Month)<Now();", false);
            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Writes the UTF-8 bytes with no length prefix or terminator, so the receiver finds the
        /// end of the message by timing; if the stream is not writable, nothing is sent and no
        /// error is raised.
        /// </summary>
        public static void SendMsg(string msg, TcpClient tmpTcpClient)
        {
            NetworkStream nwStream = tmpTcpClient.GetStream();
            if (nwStream.CanWrite)
            {
                byte[] sendData = Encoding.UTF8.GetBytes(msg);
                nwStream.Write(sendData, 0, sendData.Length);

                sendData = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// The first Read blocks for up to the 2-second ReadTimeout and throws an IOException if
        /// nothing comes. Later chunks are appended while more data is already buffered. The bytes
        /// are decoded only at the end, so a UTF-8 character split across reads stays intact.
        /// </summary>
        public static string ReceiveMsg(TcpClient tmpTcpClient)
        {
            string data = string.Empty;
            byte[] bb = new byte[tmpTcpClient.ReceiveBufferSize];

            int k = 0;

            NetworkStream nwStream = tmpTcpClient.GetStream();
            nwStream.ReadTimeout = 2000;
            System.IO.MemoryStream received = new System.IO.MemoryStream();

            if (nwStream.CanRead)
            {
                do
                {
                    k = nwStream.Read(bb, 0, tmpTcpClient.ReceiveBufferSize);
                    received.Write(bb, 0, k);
                } while (nwStream.DataAvailable);
                data = Encoding.UTF8.GetString(received.ToArray());
            }

            bb = null;
            GC.Collect();

            return data;
        }


        public static void ThreadSleep(int ms)
        {
            Thread.Sleep(ms);

        }

        public static void ThreadSleep(TimeSpan ts)
        {
            Thread.Sleep(ts);

        }

        /// <summary>
        /// Returns the device's reply, or an empty string when no reply is obtained; connection and
        /// read errors are caught, but an unparsable ip throws from IPAddress.Parse, and the
        /// connection-failure message is logged even when showLog is false.
        /// </summary>
        public static string SendToDeviceByTCP(string ip, string command, bool showLog = true, int port = 53504)
        {
            string rtn = "";
            //測試佈機
            if (ip == "127.0.0.3")
            {
                return rtn;
            }



            IPEndPoint ipEnd = new IPEndPoint(IPAddress.Parse(ip), port);
            using (TcpClient client = new TcpClient())
            {
                if (showLog)
                {
                    Service1.ConsoleLog(true, "SendToDeviceByTCP@" + ip + "=>" + command);
                }
                try
                {

                    client.Connect(ipEnd);
                    if (client.Connected)
                    {
                        if (showLog)
                        {
                            Service1.ConsoleLog(true, "SendCommandToDevice@" + ip);
                        }

                        Common.SendMsg(command, client);
                        try
                        {
                            // The 300 ms pause gives the device time to answer before ReceiveMsg
                            // stops at the first gap in incoming data.
                            Common.ThreadSleep(300);
                            rtn = Common.ReceiveMsg(client);
                            if (showLog)
                            {
                                Service1.ConsoleLog(true, "ReceiveResultFromDevice@" + ip + "=>" + rtn);
                            }
                        }
                        catch (Exception)
                        {
                            //TimeOut連不到設備
                        }

                    }
                    else
                    {
                        Service1.ConsoleLog(true, ip + "連線失敗!");
                    }


                }
                catch (Exception)
                {
                    //TimeOut連不到設備
                }
            }
            return rtn;

        }

        /// <summary>
        /// Like BroadcastToDeviceByUDP, except that on the local segment only broadcasters whose Ip
        /// string equals vip send, with 300 ms between rounds and 500 ms after; with the default
        /// cnt of 2 that is 1.1 s of sleeping. The proxy step ignores vip.
        /// </summary>
        public static void BroadcastToDeviceByUDPIP(string action, string jsonData = "{}", int cnt = 2, string vip = "")
        {

            if (jsonData == "")
            { jsonData = "{}"; }
            // jsonData is spliced in as raw JSON and action as an unescaped quoted string, so both
            // must already be valid; the serial is drawn once, so every round carries the same
            // serial.
            string data = "{\"action\":\"" + action + "\",\"serial\":\"" + new RealRandom().Next(1, int.MaxValue) + "\",\"data\":" +jsonData+ "}";
            Service1.ConsoleLog(true, "發送跟CMS同網段廣播 action = " + action);
            try { 
                for (int i = 0; i < cnt; i++)
                {
                    foreach (var socketSender in Service1.Broadcaster)
                    {
                        if (vip == socketSender.Ip.ToString())
                        {
                            Service1.ConsoleLog(true, "設備掃描 Broadcaster IP = " + socketSender.Ip.ToString());
                            socketSender.Send(data);
                        }
                    }
                    Thread.Sleep(300);
                }
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                Service1.ConsoleLog(true, "廣播錯誤！==>" + ex.Message);
            }
            Service1.ConsoleLog(true, "發送給與CMS不同網段廣播 action = " + action);
            new Thread(() =>
            {
                try
                {
                    new SendToBroadcastProxy(data);
                }
                catch (Exception)
                { }
            }).Start();

        }

        /// <summary>
        /// Does all its work in its constructor. For each segment in system_device_tree that is not
        /// one of the CMS broadcast addresses, it asks that segment's devices with the listed Code
        /// values over TCP, in IP order, to rebroadcast data, and it stops at the first device that
        /// reports success.
        /// </summary>
        class SendToBroadcastProxy
        {
            public SendToBroadcastProxy(string data)
            {
                bool flag = false; string cmsip = "(";
                List<MySqlParameter> ipParameters = new List<MySqlParameter>();
                foreach (var item in Service1.CMS_BroadcastIP)
                {
                    if (item.Trim() != "")
                    {
                        // Builds a parameterised NOT IN list and skips blank entries: two
                        // non-blank addresses give "(@ip0,@ip1)", and none give "('')", so the SQL
                        // stays valid.
                        string paramName = "@ip" + ipParameters.Count;
                        cmsip += paramName + ",";
                        ipParameters.Add(new MySqlParameter(paramName, item));
                        flag = true;
                    }


                }
                if (flag)
                {
                    cmsip = cmsip.Substring(0, cmsip.Length - 1);
                }
                cmsip += flag ? ")" : "'')";

                using (var mygroup = SqlTools.ExecuteReader("SELECT DISTINCT NetSeg From system_device_tree Where NetSeg not in " + cmsip + " And NetSeg<>''", false, ipParameters.ToArray()))
                    while (mygroup.Read())
                    {
                        string gr = mygroup["NetSeg"].ToString();

                        using (var mydevices = SqlTools.ExecuteReader("SELECT * From system_device_tree Where Code IN ('210','220','230') And NetSeg=@netSeg Order By IP", false, new MySqlParameter[] { new MySqlParameter("@netSeg", gr) }))
                            while (mydevices.Read())
                            {
                                try
                                {
                                    string result = Common.SendToDeviceByTCP(mydevices["IP"].ToString(), "{\"action\":\"broadcastProxy\",\"data\":{\"broadcastAddress\":\"" + gr + "\",\"content\":" + data + "}}",false);

                                    try
                                    {
                                        dynamic vs = JToken.Parse(result);

                                        // break leaves only the device loop, so the next segment
                                        // is still handled; an empty or non-JSON reply makes
                                        // JToken.Parse throw, and the next device is tried.
                                        if (vs.success == "True")
                                        {
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                }
                                catch (Exception)
                                { }
                            }

                    }
            }
        }
        /// <summary>
        /// Sends cnt rounds through every local broadcaster, 450 ms apart, then pauses 600 ms,
        /// which is 1.5 s of sleeping on the caller's thread with the default cnt of 2. Other
        /// segments are then reached on a background thread that is not awaited. An exception ends
        /// the remaining local rounds, but the proxy step still runs.
        /// </summary>
        public static void BroadcastToDeviceByUDP(string action, string jsonData = "{}", int cnt = 2)
        {
            
            if (jsonData == "")
            { jsonData = "{}"; }
            string data = "{\"action\":\"" + action + "\",\"serial\":\"" + new RealRandom().Next(1, int.MaxValue) + "\",\"data\":" + jsonData + "}";
            Service1.ConsoleLog(true,"發送跟CMS同網段廣播 action = "+action);
            try
            {
                for (int i = 0; i < cnt; i++)
                {
                    foreach (var socketSender in Service1.Broadcaster)
                    {
                        Service1.ConsoleLog(true, "設備掃描 Broadcaster IP = " + socketSender.Ip.ToString());
                        socketSender.Send(data);
                    }
                    Thread.Sleep(450);
                }
                Thread.Sleep(600); 
            }
            catch (Exception ex)
            {
                Service1.ConsoleLog(true, "廣播錯誤！==>" + ex.Message);
            }
            Service1.ConsoleLog(true,"發送給與CMS不同網段廣播 action = "+action);
            new Thread(() =>
            {
                try
                {
                    new SendToBroadcastProxy(data);
                }
                catch (Exception)
                { }
            }).Start();

        }

        public static void ConsoleLog(bool newLine,string msg)
        {
            msg = "[" + DateTime.Now.ToString("HH:mm:ss.ffff") + "]　" + msg;      
            Console.Write(newLine ? msg + Environment.NewLine : msg);
        }

    }
}
