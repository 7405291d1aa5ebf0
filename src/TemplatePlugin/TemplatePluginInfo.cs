/*
 * Holds constant identifiers for the plugin: its GUID, its name and the target game.
 */
namespace TemplatePlugin;

internal static class TemplatePluginInfo
{
    public const string PLUGIN_GUID = "crashout_crew_skys_the_limit";
    public const string PLUGIN_NAME = "CrashoutCrew_SkysTheLimit";
    public const string GAME_NAME = "CrashoutCrew";
}
