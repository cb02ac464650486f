/*
 * Static logger for the plugin. Main hands it the plugin's ManualLogSource in Init before anything else logs.
 */
using BepInEx.Logging;

namespace GroovyEquipment
{
    internal static class Log
    {
        private static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        internal static void Warning(object data) => _logSource.LogWarning(data);

        internal static void Error(object data) => _logSource.LogError(data);
    }
}
