using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalteTra.UI
{
    /// <summary>
    /// The window's saved-command list: each ReqMsg's Msg and Description.
    /// </summary>
    public class MainJsonDb
    {
        public List<ReqMsg> SendMsgList { get; set; } = new List<ReqMsg>();

        public static bool Save(QuaviVo2021MainVm mainVm, string filePath)
        {
            var jsonDb = new { SendMsgList = mainVm.SendMsgList.Select(m => new { m.Msg, m.Description }) };

            string configJsonData = JsonConvert.SerializeObject(jsonDb, Formatting.Indented);

            File.WriteAllText(filePath, configJsonData);

            return true;
        }

        /// <summary>
        /// If the file is missing, this returns false and the list stays as it is.
        /// </summary>
        public static bool Load(QuaviVo2021MainVm mainVm, string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            MainJsonDb jsonDb = JsonConvert.DeserializeObject<MainJsonDb>(File.ReadAllText(filePath));

            mainVm.SendMsgList.Clear();
            foreach (var reqMsg in jsonDb.SendMsgList)
                mainVm.SendMsgList.Add(reqMsg);

            return true;
        }
    }
}
