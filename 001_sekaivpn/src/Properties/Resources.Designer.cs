#nullable enable
namespace sekaivpn.Properties
{
    /// <summary>
    /// Typed access to Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static System.Resources.ResourceManager? _resourceManager;

        internal static System.Resources.ResourceManager ResourceManager =>
            _resourceManager ??= new System.Resources.ResourceManager("sekaivpn.Properties.Resources", typeof(Resources).Assembly);

        internal static string LOGIN_AUTH_FAILED => ResourceManager.GetString(nameof(LOGIN_AUTH_FAILED))!;
        internal static string MSG_TITLE => ResourceManager.GetString(nameof(MSG_TITLE))!;
        internal static string TroubleShootURL => ResourceManager.GetString(nameof(TroubleShootURL))!;

        internal static System.Drawing.Bitmap gray_light => (System.Drawing.Bitmap)ResourceManager.GetObject(nameof(gray_light))!;
        internal static System.Drawing.Bitmap green_light => (System.Drawing.Bitmap)ResourceManager.GetObject(nameof(green_light))!;
        internal static System.Drawing.Bitmap yellow_light => (System.Drawing.Bitmap)ResourceManager.GetObject(nameof(yellow_light))!;
        internal static System.Drawing.Bitmap orange_light => (System.Drawing.Bitmap)ResourceManager.GetObject(nameof(orange_light))!;

        internal static System.Drawing.Icon icon_green => (System.Drawing.Icon)ResourceManager.GetObject(nameof(icon_green))!;
        internal static System.Drawing.Icon icon_yellow => (System.Drawing.Icon)ResourceManager.GetObject(nameof(icon_yellow))!;
        internal static System.Drawing.Icon icon_red => (System.Drawing.Icon)ResourceManager.GetObject(nameof(icon_red))!;
        internal static System.Drawing.Icon app_ico => (System.Drawing.Icon)ResourceManager.GetObject(nameof(app_ico))!;
    }
}
