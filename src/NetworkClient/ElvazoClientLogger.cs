/*
 * Hands out loggers that wrap a log4net ILog behind IElvazoClientLog: the Debug methods write at
 * Debug level and the Client methods at Info level. Each GetLogger call creates a new wrapper
 * around the log4net logger for the given type.
 */
using System;
using log4net;

namespace ELVAZO.NetworkClient
{
    /// <summary>
    /// Protokoll des Clients: Debug* für Entwickler, Client* für das, was der Anwender sehen soll.
    /// </summary>
    public interface IElvazoClientLog
    {
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void DebugException(Exception ex, string message);
        void DebugFormatException(Exception ex, string format, params object[] args);
        void Client(string message);
        void ClientFormat(string format, params object[] args);
    }

    public static class ElvazoClientLogger
    {
        public static IElvazoClientLog GetLogger(Type type)
        {
            return new Log4NetClientLog(LogManager.GetLogger(type));
        }

        /// <summary>
        /// Private, so callers reach it only through IElvazoClientLog and never touch log4net
        /// directly.
        /// </summary>
        private class Log4NetClientLog : IElvazoClientLog
        {
            private readonly ILog log;

            public Log4NetClientLog(ILog log)
            {
                this.log = log;
            }

            public void Debug(string message)
            {
                log.Debug(message);
            }

            public void DebugFormat(string format, params object[] args)
            {
                log.DebugFormat(format, args);
            }

            public void DebugException(Exception ex, string message)
            {
                log.Debug(message, ex);
            }

            public void DebugFormatException(Exception ex, string format, params object[] args)
            {
                // Formats with String.Format here, because log4net's exception-taking Debug
                // overload accepts only a finished message.
                log.Debug(String.Format(format, args), ex);
            }

            public void Client(string message)
            {
                // Client messages go out at Info level, so they appear whenever Info is enabled,
                // even with Debug off.
                log.Info(message);
            }

            public void ClientFormat(string format, params object[] args)
            {
                log.InfoFormat(format, args);
            }
        }
    }
}
