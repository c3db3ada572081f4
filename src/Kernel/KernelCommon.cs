using CMSWinService;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GigaTech.CMS.Kernel.Common
{
    /// <summary>
    /// A message to or from the phone app.
    /// </summary>
    public class TcpData
    {
        public enumAction action { get; set; }

        public string source { get; set; }

        public string target { get; set; }

        public Content4Result jsonContent { get; set; }
    }

    public class Content4Result
    {
        public string command { get; set; }

        public bool success { get; set; }

        public string note { get; set; }
    }

    /// <summary>
    /// A JSON datagram from a device; only its action is read.
    /// </summary>
    public class TCPMsg<T>
    {
        public string action { get; set; }
    }

    /// <summary>
    /// Serializes a device configuration, leaving out null members, so a part that is not set is
    /// not cleared on the device.
    /// </summary>
    public class MyJavaScriptSerializer
    {
        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }

    public class deviceConfig_System
    {
        public SystemWho Who { get; set; }

        public SystemWhere Where { get; set; }
    }

    /// <summary>
    /// The System configuration of single mode, whose rules carry suffixes.
    /// </summary>
    public class deviceConfig_System2
    {
        public SystemWho Who { get; set; }

        public SystemWhere2 Where { get; set; }
    }

    public class SystemWho
    {
        public string ID { get; set; }

        public string SubID { get; set; }
    }

    public class SystemWhere
    {
        public string Rule { get; set; }

        public List<string> UnitText { get; set; }
    }

    public class SystemWhere2 : SystemWhere
    {
        public List<string> SuffixUnitText { get; set; }
    }

    public class deviceConfig_Manager
    {
        public List<ManagerIPCamLink> IPCamLink { get; set; }
    }

    public class ManagerIPCamLink
    {
        public string Name { get; set; }

        public string ID { get; set; }

        public string SubID { get; set; }

        public string ModelID { get; set; }

        public string ModelSubID { get; set; }
    }

    public class Building
    {
        /// <summary>
        /// Each level of system_id_rule takes as many digits of the ID as its Format has and
        /// follows them with its Text: 0102 with levels "XX" Tower and "XX" Floor gives
        /// 01Tower02Floor.
        /// </summary>
        public static string ParseHouseID2DispName(string houseID)
        {
            string name = "";
            int position = 0;
            using (var dr = SqlTools.ExecuteReader("Select Format,Text From system_id_rule Order By Level"))
            {
                while (dr.Read() && position < houseID.Length)
                {
                    int length = System.Math.Min(dr["Format"].ToString().Length, houseID.Length - position);
                    name += houseID.Substring(position, length) + dr["Text"];
                    position += length;
                }
            }
            return name;
        }
    }
}
