/*
 * Thin wrappers over the host log. The Full* methods write only when the FullLogging setting is
 * on, which is off by default, while the other methods always write. Callers pair ErrorLog with
 * FullErrorLog, so a short message is always logged and the whole exception only in verbose mode.
 */
using System;
using Get.Front.Logus.Properties;
using Resto.Front.Api;

namespace Get.Front.Logus.Handlers
{
    public static class LogHandler
    {
        public static void FullInfoLog(string message)
        {
            if (!Settings.Default.FullLogging)
                return;
            PluginContext.Log.Info(message);
        }

        public static void FullWarnLog(string message)
        {
            if (!Settings.Default.FullLogging)
                return;
            PluginContext.Log.Warn(message);
        }

        public static void FullErrorLog(string message)
        {
            if (!Settings.Default.FullLogging)
                return;
            PluginContext.Log.Error(message);
        }
        
        public static void FullErrorLog(string source, Exception ex)
        {
            if (!Settings.Default.FullLogging)
                return;
            PluginContext.Log.Error($"Got error in {source}.", ex);
        }

        public static void InfoLog(string message)
        {
            PluginContext.Log.Info(message);
        }
        
        public static void ErrorLog(string message)
        {
            PluginContext.Log.Error(message);
        }

        /// <summary>
        /// Logs only the exception message, with no stack trace or inner exceptions; the
        /// FullErrorLog overload above passes the whole exception object to the log.
        /// </summary>
        public static void ErrorLog(string source, Exception ex)
        {
            PluginContext.Log.Error($"Got error in {source}. {ex.Message}");
        }
        public static void WarnLog(string message)
        {
            PluginContext.Log.Warn(message);
        }
    }
}
