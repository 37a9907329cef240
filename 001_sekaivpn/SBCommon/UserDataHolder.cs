using System;
using System.IO;
using System.Xml.Serialization;

namespace SBCommon
{
    /// <summary>
    /// The user's settings, kept between runs.
    /// </summary>
    public class UserData
    {
        public string RADUSER = "";
        /// <summary>The password, encoded by Util.pwdenc.</summary>
        public string RADPASS = "";
        public int SAVEINFO = 0;
        public int LOGIN = 0;
        /// <summary>1: the protocol is chosen automatically; 0: VPNSTRATEGY is used.</summary>
        public int VPNAUTOSET = 1;
        public int VPNSTRATEGY = 0;
        public string VPNSTRATEGYNAME = "";
        public int ISLASTSUCCESS = 0;
        public int LASTACCESSVPN = 0;
        /// <summary>The chosen region's index in Regions.RegionsNode.</summary>
        public int SELECTION = 0;
        public string SSHOST = "";
        public int SSPORT = 0;
        public int AUTOSTART = 0;
    }

    public static class UserDataHolder
    {
        public static UserData Data { get; set; } = new UserData();

        public static string CurrentSelectHost { get; set; } = "";
        public static int CurrentStatus { get; set; }
        public static bool IsConnection { get; set; }

        private static string FilePath => Config.AppSettingsPath + "userdata.xml";

        /// <summary>
        /// Reads the saved settings; a first run, or an unreadable file, gives the first-run values.
        /// </summary>
        public static void Load()
        {
            if (!File.Exists(FilePath))
            {
                Data = new UserData();
                return;
            }
            try
            {
                using (FileStream fs = File.OpenRead(FilePath))
                {
                    Data = (UserData)new XmlSerializer(typeof(UserData)).Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
                Data = new UserData();
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Config.AppSettingsPath);
                using (FileStream fs = File.Create(FilePath))
                {
                    new XmlSerializer(typeof(UserData)).Serialize(fs, Data);
                }
            }
            catch (Exception ex)
            {
                SystemLog.WriteLine(ex);
            }
        }
    }
}
