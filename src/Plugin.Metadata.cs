/*
 * Constant identity and version used by the plugin attribute and logs.
 */
namespace Armory;

public static class MyPluginInfo {
    public const string PLUGIN_GUID = "gg.example.VampireRising.Armory";
    public const string PLUGIN_NAME = "Armory";
    public const string PLUGIN_VERSION = "0.2.1";
}
