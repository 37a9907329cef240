/*
 * xUnit tests of the shared library cover the server list and region lookups, the update check,
 * and saving and loading user settings with the password encoding. Temp writes each fixture into a
 * new folder and returns a file URL, which the Load methods read as they read served URLs.
 * ServerList, UpdateUri and UserDataHolder are static, so each test loads its own data before
 * checking.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using SBCommon;
using Xunit;

namespace SBCommon.Tests
{
    static class Temp
    {
        public static string File(string name, string text)
        {
            // A GUID-named folder keeps tests and runs from sharing fixture files.
            string dir = Path.Combine(Path.GetTempPath(), "sbcommon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, text);
            return new Uri(path).AbsoluteUri;
        }
    }

    public class ServerListTests
    {
        [Fact]
        public void ServerListLoadsServersOpenConnectServersAndRegions()
        {
            // Regions are listed as No 3 then No 1, so a list index and a region number point to
            // different regions.
            ServerList.Load(Temp.File("serverlist.xml",
                "<ServerList><Regions><Region No=\"3\" Region=\"日本\"/><Region No=\"1\" Region=\"韓国\"/></Regions>" +
                "<Servers><Server Server=\"a.example\" Region=\"3,1\" Status=\"1\"/><Server Server=\"b.example\" Region=\"1\" Status=\"0\"/></Servers>" +
                "<OCServers><Server Server=\"oc.example\" Region=\"3\" Status=\"2\"/></OCServers></ServerList>"));

            Assert.Equal(new[] { "a.example", "b.example" }, ServerList.ServerNode.Cast<XmlNode>().Select(n => n.Attributes["Server"].Value));
            Assert.Equal("oc.example", Assert.Single(ServerList.OCServerNode.Cast<XmlNode>()).Attributes["Server"].Value);
            Assert.Equal(new[] { "日本", "韓国" }, Regions.RegionsNode.Cast<XmlNode>().Select(n => n.Attributes["Region"].Value));
            // The list index (SELECTION) and the region number that servers name differ.
            Assert.Equal("韓国", Regions.GetRegionByIndex(1));
            Assert.Equal(1, Regions.GetRegionNoByIndex(1));
            // Index 0 gives No 3, and GetRegionName(3) finds 日本 again.
            Assert.Equal("日本", Regions.GetRegionName(Regions.GetRegionNoByIndex(0)));
            // The indexer yields null past the end, and the null-conditional chain turns that into
            // "".
            Assert.Equal("", Regions.GetRegionByIndex(5));
        }
    }

    public class UpdateUriTests
    {
        [Fact]
        public void IsNeedUpdateOnlyForANewerVersion()
        {
            Version running = Assembly.GetEntryAssembly().GetName().Version;
            string Doc(Version v) => Temp.File("app_update.xml",
                $"<Update Version=\"{v.ToString(3)}\" DownloadUrl=\"https://download.example/\" Message=\"\" MessageUrl=\"\"/>");

            // One build above the running version must count as newer.
            UpdateUri.Load(Doc(new Version(running.Major, running.Minor, running.Build + 1)));
            Assert.True(UpdateUri.IsNeedUpdate);
            Assert.Equal("https://download.example/", UpdateUri.downloadurl);
            Assert.Equal("", UpdateUri.message);

            // The same three parts must not count as newer: the loaded version has no revision to
            // outrank the running one.
            UpdateUri.Load(Doc(running));
            Assert.False(UpdateUri.IsNeedUpdate);
        }
    }

    public class UserDataTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and AppSettingsPath is computed on every
        /// access, so each test starts from an empty folder.
        /// </summary>
        public UserDataTests()
        {
            // Config.AppSettingsPath lies in the application-data folder, which XDG_CONFIG_HOME sets here.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "sbcommon-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void SavedSettingsComeBackOnLoad()
        {
            // The folder is empty here, so this gives the first-run values.
            UserDataHolder.Load();
            UserDataHolder.Data.RADUSER = "sk123456";
            UserDataHolder.Data.RADPASS = Util.pwdenc("パス word");
            UserDataHolder.Data.VPNAUTOSET = 0;
            UserDataHolder.Data.VPNSTRATEGY = -2;
            UserDataHolder.Data.VPNSTRATEGYNAME = "OpenConnect";
            UserDataHolder.Data.SELECTION = 4;
            UserDataHolder.Save();
            // Replacing the in-memory data means the assertions can pass only through the saved
            // file.
            UserDataHolder.Data = new UserData();

            UserDataHolder.Load();
            Assert.Equal("sk123456", UserDataHolder.Data.RADUSER);
            Assert.Equal("パス word", Util.pwddec(UserDataHolder.Data.RADPASS));
            Assert.Equal(0, UserDataHolder.Data.VPNAUTOSET);
            Assert.Equal(-2, UserDataHolder.Data.VPNSTRATEGY);
            Assert.Equal("OpenConnect", UserDataHolder.Data.VPNSTRATEGYNAME);
            Assert.Equal(4, UserDataHolder.Data.SELECTION);
        }

        [Fact]
        public void AFirstRunChoosesTheProtocolAutomatically()
        {
            // A non-default value set beforehand shows that Load replaced Data when no file
            // exists.
            UserDataHolder.Data.VPNAUTOSET = 0;
            UserDataHolder.Load();
            Assert.Equal(1, UserDataHolder.Data.VPNAUTOSET);
            Assert.Equal("", UserDataHolder.Data.RADUSER);
        }

        [Fact]
        public void PasswordEncodingIsReversible()
        {
            Assert.Equal("p@ss 語", Util.pwddec(Util.pwdenc("p@ss 語")));
            // Null and empty input both return "" before any Base64 decoding.
            Assert.Equal("", Util.pwddec(null));
            Assert.Equal("", Util.pwddec(""));
        }
    }
}
