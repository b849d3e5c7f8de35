/*
 * Static facade over a single log4net logger, offering DEBUG, INFO, WARN, ERROR and FATAL in three
 * shapes each: a plain message, a message with an exception, and a format string with arguments.
 * The static constructor runs on first use. It names the logger after the entry assembly's file
 * name and configures log4net from a file, so every call in the process writes through the same
 * logger.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Pridavan.Base.Logging
{
    public class LOG
    {
        // Members
        static ILog logger;

        // Constructor
        static LOG()
        {
            // The entry assembly's file name without its extension (Server for Server.exe) becomes
            // both the LogName global property, which the log4net configuration can reference, and
            // the logger name.
            string strLocation = Assembly.GetEntryAssembly().Location;
            string strName = Path.GetFileNameWithoutExtension(strLocation);
            log4net.GlobalContext.Properties["LogName"] = strName;
            logger = LogManager.GetLogger(strName);

            // log.config is resolved against the current working directory, not the executable's
            // folder.
            var configFile = new FileInfo("log.config");
            XmlConfigurator.Configure(configFile);
        }

        public static void DEBUG(string msg)
        {
            logger.Debug(msg);
        }

        public static void DEBUG(string msg, Exception ex)
        {
            logger.Debug(msg, ex);
        }

        /// <summary>
        /// Formatting follows string.Format rules through log4net's Format methods. A call with
        /// only a string binds to the plain-message overload, and a string plus an Exception binds
        /// to the exception overload, not this one.
        /// </summary>
        public static void DEBUG(string format, params object[] args)
        {
            logger.DebugFormat(format, args);
        }

        public static void INFO(string msg)
        {
            logger.Info(msg);
        }

        public static void INFO(string msg, Exception ex)
        {
            logger.Info(msg, ex);
        }

        public static void INFO(string format, params object[] args)
        {
            logger.InfoFormat(format, args);
        }

        public static void WARN(string msg)
        {
            logger.Warn(msg);
        }

        public static void WARN(string msg, Exception ex)
        {
            logger.Warn(msg, ex);
        }

        public static void WARN(string format, params object[] args)
        {
            logger.WarnFormat(format, args);
        }

        public static void ERROR(string msg)
        {
            logger.Error(msg);
        }

        public static void ERROR(string msg, Exception ex)
        {
            logger.Error(msg, ex);
        }

        public static void ERROR(string format, params object[] args)
        {
            logger.ErrorFormat(format, args);
        }

        public static void FATAL(string msg)
        {
            logger.Fatal(msg);
        }

        public static void FATAL(string msg, Exception ex)
        {
            logger.Fatal(msg, ex);
        }

        public static void FATAL(string format, params object[] args)
        {
            logger.FatalFormat(format, args);
        }
    }
}
