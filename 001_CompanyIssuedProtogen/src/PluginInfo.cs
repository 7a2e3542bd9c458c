/*
 * Constant identity strings for the plugin: GUID, name and version.
 */
namespace CompanyIssuedProtogen;

public static class PluginInfo
{
    public const string PLUGIN_GUID = "Updatedprotogen";
    public const string PLUGIN_NAME = "Updatedprotogen";
    public const string PLUGIN_VERSION = "1.1.10";
}
