/*
 * Sets the global Log.Logger used by all later static Log calls; the rolling files get the date
 * inserted before the extension.
 */
using Serilog;

namespace Helper
{
    public static class SerilogHelper
    {
        // Debug-Log, eine Datei pro Tag unter Logs/
        public static void CreateLogger()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine("Logs", "ralnonoServer-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }
    }
}
