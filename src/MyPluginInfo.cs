/*
 * Holds the plugin's GUID, display name and version string.
 */
namespace CasPrepared
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "CasPrepared";
        public const string PLUGIN_NAME = "CasPrepared - multiplayer spawn loadouts";
        public const string PLUGIN_VERSION = "1.4.0";
    }
}
