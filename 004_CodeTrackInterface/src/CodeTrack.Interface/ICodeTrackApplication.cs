/*
 * Declares how a plugin reads, ensures and writes settings keyed by plugin and title.
 */
namespace CodeTrack.Interface
{
    public interface ICodeTrackApplication
    {
        T GetPluginSetting<T>(IPlugin plugin, string title);

        void EnsureSetting(IPlugin plugin, string title, string description, object value);

        void SetPluginSetting(IPlugin plugin, string title, object value);
    }
}
