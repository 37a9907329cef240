using System.Xml;

namespace SBCommon
{
    /// <summary>
    /// The provider's server list. Its format:
    /// <code>
    /// &lt;ServerList&gt;
    ///   &lt;Regions&gt;&lt;Region No="1" Region="日本"/&gt;...&lt;/Regions&gt;
    ///   &lt;Servers&gt;&lt;Server Server="host" Region="1,2" Status="1"/&gt;...&lt;/Servers&gt;
    ///   &lt;OCServers&gt;&lt;Server Server="host" Region="1" Status="1"/&gt;...&lt;/OCServers&gt;
    /// &lt;/ServerList&gt;
    /// </code>
    /// Region holds region numbers (No); Status is 0 off, 1 normal, 2 check, 3 stop.
    /// OCServers are the OpenConnect servers.
    /// </summary>
    public static class ServerList
    {
        private static XmlDocument _document = new XmlDocument();

        public static XmlNodeList ServerNode => _document.SelectNodes("/ServerList/Servers/Server");

        public static XmlNodeList OCServerNode => _document.SelectNodes("/ServerList/OCServers/Server");

        internal static XmlNodeList RegionsNode => _document.SelectNodes("/ServerList/Regions/Region");

        /// <summary>
        /// Reads the server list from an https or file URL.
        /// </summary>
        public static void Load(string url)
        {
            var document = new XmlDocument();
            document.Load(url);
            _document = document;
        }
    }

    /// <summary>
    /// The regions of the server list, in list order.
    /// </summary>
    public static class Regions
    {
        public static XmlNodeList RegionsNode => ServerList.RegionsNode;

        /// <summary>The name of the region at this index of RegionsNode, or "".</summary>
        public static string GetRegionByIndex(int index) =>
            RegionsNode[index]?.Attributes["Region"]?.Value ?? "";

        /// <summary>The number, as servers' Region attribute names it, of the region at this index, or -1.</summary>
        public static int GetRegionNoByIndex(int index) =>
            int.TryParse(RegionsNode[index]?.Attributes["No"]?.Value, out int no) ? no : -1;

        /// <summary>The name of the region with this number, or "".</summary>
        public static string GetRegionName(int no)
        {
            foreach (XmlNode node in RegionsNode)
            {
                if (node.Attributes["No"]?.Value == no.ToString())
                {
                    return node.Attributes["Region"]?.Value ?? "";
                }
            }
            return "";
        }
    }
}
