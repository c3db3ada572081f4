// Stand-in for the building's intercom devices, the eHome (FBGW) gateway and the CMS web page,
// which are other machines: a plain program that lets CMSWinService run here, on 127.0.0.x only.
// It prints what it gets and gives the answers the service reads.
//   Devices.exe <devices' UDP port> <CMS web address:port> <gateway IP> <device IP>...
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public static class StandIn
    {
        /// <summary>
        /// Every line printed so far.
        /// </summary>
        public static readonly List<string> Lines = new List<string>();

        private static readonly Dictionary<string, JObject> configs = new Dictionary<string, JObject>();
        private static readonly Dictionary<string, byte[]> lampStates = new Dictionary<string, byte[]>();

        public static void Main(string[] args)
        {
            ListenUdp(int.Parse(args[0]));
            ServeWeb(args[1]);
            ServeGateway(args[2]);
            for (int i = 3; i < args.Length; i++)
            {
                ServeDevice(args[i]);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Print(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.WriteLine(line);
        }

        /// <summary>
        /// Prints each datagram on the devices' port; other listeners on the port get them too.
        /// </summary>
        public static void ListenUdp(int port)
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    Print("UDP " + Encoding.UTF8.GetString(udp.Receive(ref from)));
                }
            });
        }

        /// <summary>
        /// The CMS web page: answers RUCMS with IAMCMS.
        /// </summary>
        public static void ServeWeb(string address)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    Print("WEB " + context.Request.RawUrl);
                    byte[] answer = Encoding.UTF8.GetBytes(context.Request.QueryString["action"] == "RUCMS" ? "IAMCMS" : "");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// A device on its JSON (53504) and eHome (54528) ports: getConfig answers with what the
        /// setConfigs of that configName set, anything else with success.
        /// </summary>
        public static void ServeDevice(string ip)
        {
            foreach (int port in new[] { 53504, 54528 })
            {
                Accept(ip, port, client =>
                {
                    var stream = client.GetStream();
                    string text = ReadJson(stream);
                    Print("TCP " + ip + ":" + port + " " + text);
                    JObject command = JObject.Parse(text);
                    var answer = new JObject { { "action", command["action"] }, { "success", true } };
                    if (command["data"] is JObject data && data["configName"] != null)
                    {
                        string key = ip + "/" + data["configName"];
                        lock (configs)
                        {
                            if (!configs.ContainsKey(key)) configs[key] = new JObject();
                            if ((string)command["action"] == "setConfig") configs[key].Merge(data["content"]);
                            answer["data"] = new JObject { { "configName", data["configName"] }, { "content", configs[key].DeepClone() } };
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                    stream.Write(bytes, 0, bytes.Length);
                    client.Close();
                });
            }
        }

        /// <summary>
        /// The eHome gateway on TCP 8001. It keeps each lamp's switch (FE82), lightness (FE83) and
        /// hue and saturation (FE84), and answers the questions FE85 to FE88 with the status packet
        /// 07, 08, 09 or 0A: code, length 4, short address, end point, value.
        /// </summary>
        public static void ServeGateway(string ip)
        {
            Accept(ip, 8001, client =>
            {
                var stream = client.GetStream();
                byte[] buffer = new byte[1024];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Print("FBGW " + BitConverter.ToString(buffer, 0, n).Replace("-", ""));
                    if (n < 19 || buffer[6] != 0xFE) continue;
                    string lamp = buffer[10] + "_" + buffer[11] + "_" + buffer[18];
                    byte[] state;
                    lock (lampStates)
                    {
                        if (!lampStates.TryGetValue(lamp, out state)) lampStates[lamp] = state = new byte[4];
                    }
                    switch (buffer[7])
                    {
                        case 0x82: state[0] = (byte)(buffer[21] & 0x0F); break;
                        case 0x83: state[1] = buffer[21]; break;
                        case 0x84: state[2] = buffer[21]; state[3] = buffer[22]; break;
                        case 0x85: case 0x86: case 0x87: case 0x88:
                            int question = buffer[7] - 0x85;
                            byte[] status = { (byte)(buffer[7] - 0x7E), 4, buffer[10], buffer[11], buffer[18], state[question] };
                            stream.Write(status, 0, status.Length);
                            break;
                    }
                }
                client.Close();
            });
        }

        private static void Accept(string ip, int port, Action<TcpClient> handle)
        {
            var listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() =>
                    {
                        try
                        {
                            handle(client);
                        }
                        catch (Exception ex)
                        {
                            Print("ERROR " + ip + ":" + port + " " + ex.Message);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Reads until the bytes form one whole JSON value.
        /// </summary>
        private static string ReadJson(Stream stream)
        {
            var bytes = new MemoryStream();
            byte[] buffer = new byte[65536];
            while (true)
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                bytes.Write(buffer, 0, n);
                string text = Encoding.UTF8.GetString(bytes.ToArray());
                try
                {
                    JToken.Parse(text);
                    return text;
                }
                catch (JsonReaderException)
                {
                    if (n == 0) return text;
                }
            }
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }
}
