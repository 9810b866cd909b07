/*
 * Supplies one lazily created, process-wide NLog logger. It also offers a factory that adds a rule
 * for a named target to the current NLog configuration, with the minimum level read from settings.
 */
using NLog;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class LogHelper
    {
        private static readonly object lockObj = new object();
        private static Logger logger;
        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the logger exists, and the
        /// inner check stops two threads that both saw null from each creating one.
        /// </summary>
        public static Logger Logger
        {
            get
            {
                if (logger is null)
                {
                    lock(lockObj)
                    {
                        if (logger is null)
                        {
                            logger = GetLogger();
                        }
                    }
                }
                return logger;
            }
        }

        /// <summary>
        /// Adds a rule from the configured minimum level up to Fatal for the named target. If that
        /// fails, it falls back to the general logger, or warns the user when the target itself is
        /// missing and returns a logger that writes nowhere.
        /// </summary>
        public static Logger GetLogger(LoggerEnum targetEnum = LoggerEnum.MFOGeneral)
        {
            // The enum name serves as both the target name and the logger name, e.g. MFOGeneral
            // for the default.
            string target = targetEnum.ToString();
            Logger log = null;
            var logTarget = NLog.LogManager.Configuration.FindTargetByName(target);
            // The setting is truncated to an NLog ordinal, where 0 is Trace through 5 for Fatal.
            // For example, 2.0 gives Info, so the rule covers Info to Fatal.
            double logLevelOrdinal = Properties.Settings.Default.LogLevel;

            try
            {
                // The rule is marked final, so later rules matching this logger name do not also
                // receive its messages. ReconfigExistingLoggers applies the rule to loggers
                // already handed out.
                NLog.LogManager.Configuration.AddRule(
                        LogLevel.FromOrdinal((int)logLevelOrdinal), LogLevel.Fatal, logTarget, target, true);
                LogManager.ReconfigExistingLoggers();
                log = LogManager.GetLogger(target);
                log.Debug("{Target}.log: Logged and loaded.", target);
            }
            catch
            {
                if (logTarget != null)
                {
                    string defaultLoggerName = LoggerEnum.MFOGeneral.ToString();
                    // On the first call made through the Logger property the shared field is still
                    // null, so this early return is not taken then; later failures reuse the
                    // shared logger.
                    if (!(logger is null))
                    {
                        logger.Warn("Failed to create {Target} logger, falling back to {Default}.", target, defaultLoggerName);
                        return logger;
                    }

                    // The fallback routes the same target under the general logger name at Info
                    // and above.
                    NLog.LogManager.Configuration.AddRule(LogLevel.Info, LogLevel.Fatal, logTarget, defaultLoggerName, true);
                    LogManager.ReconfigExistingLoggers();
                    log = LogManager.GetLogger(defaultLoggerName);
                    log.Warn("Failed to create {Target} logger, falling back to {Default}.", target, defaultLoggerName);
                }
                else
                {
                    // When the target does not exist, the user gets a warning box built from
                    // resource strings, and the logger for the target name is still returned.
                    MessageBox.Show(Resources.IxreDex.LoggerInitFailed, Resources.IxreDex.MFiles,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    log = LogManager.GetLogger(target);
                }
            }

            return log;
        }
    }
}
